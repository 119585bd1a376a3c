// Stand-in for the GraphVizNet library, which no package registry serves: only the members that
// Vis2NodeTrix calls. The layout itself is handed to Graphviz's dot program, which must be on PATH.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace GraphVizNet
{
    public class VizNode
    {
        public string Name { get; set; }

        /// <summary>
        /// Centre of the node
        /// </summary>
        public Point Pos { get; set; }

        public Size Size { get; set; }
    }

    public class VizEdge
    {
        public VizNode Head { get; set; }
        public VizNode Tail { get; set; }

        /// <summary>
        /// Spline control points from tail to head: a start point, then threes
        /// </summary>
        public List<Point> Points { get; } = new List<Point>();
    }

    public enum VizGraphType
    {
        UGraph
    }

    public class VizGraph
    {
        public VizGraphType Type { get; set; }
        public List<VizNode> Nodes { get; } = new List<VizNode>();
        public List<VizEdge> Edges { get; } = new List<VizEdge>();

        /// <summary>
        /// Height of the last layout, in points
        /// </summary>
        internal double Height;

        /// <summary>
        /// Turns dot's y-up coordinates into y-down ones with the origin at the top left
        /// </summary>
        public void ConvertToLeftUpperCorner()
        {
            foreach (VizNode node in Nodes)
                node.Pos = new Point(node.Pos.X, Height - node.Pos.Y);
            foreach (VizEdge edge in Edges)
                for (int i = 0; i < edge.Points.Count; i++)
                    edge.Points[i] = new Point(edge.Points[i].X, Height - edge.Points[i].Y);
        }
    }

    public class GraphEngine
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Lays the graph out with dot: node centres and edge points, in points (1/72 inch)
        /// </summary>
        public void DotLayout(VizGraph graph)
        {
            if (graph.Nodes.Count == 0)
                return;

            StringBuilder dot = new StringBuilder("graph {\nnode [shape=box, fixedsize=true];\n");
            foreach (VizNode node in graph.Nodes)
                dot.AppendFormat(Inv, "{0} [width={1}, height={2}];\n", Quote(node.Name), node.Size.Width / 72, node.Size.Height / 72);
            foreach (VizEdge edge in graph.Edges)
                dot.AppendFormat("{0} -- {1};\n", Quote(edge.Tail.Name), Quote(edge.Head.Name));
            dot.Append("}\n");

            ProcessStartInfo info = new ProcessStartInfo("dot", "-Tplain");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
            info.StandardOutputEncoding = info.StandardErrorEncoding = new UTF8Encoding(false);

            string output, error;
            using (Process process = Process.Start(info))
            {
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                using (StreamWriter input = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)))
                    input.Write(dot.ToString());
                output = outputTask.Result;
                error = errorTask.Result;
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("dot failed: " + error);
            }

            List<VizEdge> unmatched = new List<VizEdge>(graph.Edges);
            foreach (string line in output.Split('\n'))
            {
                List<string> t = Tokens(line);
                if (t.Count == 0)
                    continue;
                if (t[0] == "graph")
                {
                    graph.Height = Number(t[3]);
                }
                else if (t[0] == "node")
                {
                    Point pos = new Point(Number(t[2]), Number(t[3]));
                    foreach (VizNode node in graph.Nodes.Where(n => n.Name == t[1]))
                        node.Pos = pos;
                }
                else if (t[0] == "edge")
                {
                    List<Point> points = new List<Point>();
                    int n = int.Parse(t[3], Inv);
                    for (int i = 0; i < n; i++)
                        points.Add(new Point(Number(t[4 + 2 * i]), Number(t[5 + 2 * i])));

                    VizEdge edge = unmatched.FirstOrDefault(e => e.Tail.Name == t[1] && e.Head.Name == t[2]);
                    if (edge == null)
                    {
                        edge = unmatched.FirstOrDefault(e => e.Tail.Name == t[2] && e.Head.Name == t[1]);
                        points.Reverse();
                    }
                    if (edge != null)
                    {
                        unmatched.Remove(edge);
                        edge.Points.Clear();
                        edge.Points.AddRange(points);
                    }
                }
            }
        }

        /// <summary>
        /// dot's answer is in inches
        /// </summary>
        private static double Number(string s)
        {
            return double.Parse(s, Inv) * 72;
        }

        private static string Quote(string name)
        {
            return "\"" + name.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Splits a line of dot's plain output, where a name may be quoted with \" inside
        /// </summary>
        private static List<string> Tokens(string line)
        {
            List<string> tokens = new List<string>();
            int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i]))
                {
                    i++;
                    continue;
                }
                StringBuilder token = new StringBuilder();
                if (line[i] == '"')
                {
                    for (i++; i < line.Length && line[i] != '"'; i++)
                    {
                        if (line[i] == '\\' && i + 1 < line.Length && line[i + 1] == '"')
                            i++;
                        token.Append(line[i]);
                    }
                    i++;
                }
                else
                {
                    for (; i < line.Length && !char.IsWhiteSpace(line[i]); i++)
                        token.Append(line[i]);
                }
                tokens.Add(token.ToString());
            }
            return tokens;
        }
    }
}
