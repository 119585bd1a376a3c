using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows;
using GraphVizNet;

namespace Vis2NodeTrix
{
    /// <summary>
    /// Implements a group node that contains of a collection of SimpleNodes
    /// </summary>
    public class GroupNode : BaseNode
    {
        /// <summary>
        /// Collection of contained nodes
        /// </summary>
        ObservableCollection<SimpleNode> nodes;

        /// <summary>
        /// Connection to nodes ouside of a group
        /// </summary>
        List<VizEdge> connections;

        /// <summary>
        /// Connections between it's nodes
        /// </summary>
        List<VizEdge> innerConnections;

        /// <summary>
        /// Title of the group (can be modified, in contrary to its name)
        /// </summary>
        private string title;

        /// <summary>
        /// Getter and setter for the title
        /// </summary>
        public string Title
        {
            get { return title; }
            set
            {
                title = value;
                OnPropertyChanged("Title");
            }
        }

        /// <summary>
        /// Saves the position of each inner node for the analysis
        /// </summary>
        public ObservableCollection<Point> NodesPosition { get; set; }

        /// <summary>
        /// Constructor 
        /// </summary>
        public GroupNode()
            : base()
        {
            nodes = new ObservableCollection<SimpleNode>();
            connections = new List<VizEdge>();
            innerConnections = new List<VizEdge>();
            NodesPosition = new ObservableCollection<Point>();
            Size = new Size(100,100);
            Title = "";
            this.Name = "GroupNode";
        }

        /// <summary>
        /// Getter of the external connections
        /// </summary>
        public override List<VizEdge> Connections
        {
            get { return connections; }
        }

        /// <summary>
        /// Getter of the inner nodes
        /// </summary>
        public ObservableCollection<SimpleNode> Nodes
        {
            get { return nodes; }
        }

        /// <summary>
        /// Getter of the inner connections
        /// </summary>
        public List<VizEdge> InnerConnections
        {
            get { return innerConnections; }
        }

        /// <summary>
        /// Adds a inner node
        /// </summary>
        public void AddNode(SimpleNode _node)
        {
            // An empty title is filled from the first added node, for example "A et al.". Once
            // set, later additions keep it.
            if(Title == "")
                Title = _node.Name + " et al.";
            _node.ParentNode = this;
            nodes.Add(_node);
            UpdateConnections();
        }

        /// <summary>
        /// Removes a inner node
        /// </summary>
        public void RemoveNode(SimpleNode _node)
        {
            // Clears the parent link before removing the node, so the node is no longer treated as
            // grouped when connections are rebuilt.
            _node.ParentNode = null;
            nodes.Remove(_node);
            UpdateConnections();
        }


        /// <summary>
        /// Updates all connections for the node group
        /// </summary>
        private void UpdateConnections()
        {
            connections.Clear();
            innerConnections.Clear();

            foreach (var node in nodes) // Iterates on all inner nodes
            {
                foreach (var connection in node.Connections) // On all connections of a inner node
                {
                    // Picks the far end of the connection, whichever end is not the current inner
                    // node.
                    SimpleNode outer = connection.Tail as SimpleNode;
                    if (outer == node)
                        outer = connection.Head as SimpleNode;

                    if (nodes.Contains(outer)) // If the other to node is in this group, this is an inner connection...
                    {
                        // Both ends of an inner edge are in the group, so the edge is met twice.
                        // Keeping it only when its head is the current node adds it once.
                        if (connection.Head == node) // and has only to be added once
                        {
                            innerConnections.Add(connection);
                        }
                    }
                    else // otherwise it is an outer connection
                    {
                        // An outer edge is added once for each end inside the group. With a single
                        // inner end, each edge appears once.
                        connections.Add(connection);
                    }
                }
            }
        }

        /// <summary>
        /// Calculates the point on the boundingbox collapsed to a rectangle of the group node for the connecting edge
        /// </summary>
        public override Point PointOnBox(VizEdge _edge)
        {
            // Without stored inner positions, the edge attaches at the group center.
            if (NodesPosition.Count != 0)
            {
                BaseNode head = _edge.Head as BaseNode;
                if ((_edge.Head as SimpleNode).IsGrouped)
                    head = (_edge.Head as SimpleNode).ParentNode;

                BaseNode tail = _edge.Tail as BaseNode;
                if ((_edge.Tail as SimpleNode).IsGrouped)
                    tail = (_edge.Tail as SimpleNode).ParentNode;

                Vector v;
                int i = 0;

                // v points from the other endpoint toward this group, and i is the index of the
                // endpoint that lies inside this group.
                if (tail == this)
                {
                    v = tail.Pos - head.Pos;
                    i = Nodes.IndexOf(_edge.Tail as SimpleNode);
                }
                else
                {
                    v = head.Pos - tail.Pos;
                    i = Nodes.IndexOf(_edge.Head as SimpleNode);
                }

                if (i != -1)
                {
                    if (v.X != 0 || v.Y != 0)
                    {
                        v.Normalize();
                        // A mostly horizontal direction attaches the edge on the left or right
                        // side, at the height of the inner node. Otherwise it attaches on the top
                        // or bottom, at the inner node's x position. For example, v = (1,0) gives
                        // the left side, x = Pos.X - Width/2.
                        if (System.Math.Abs(v.X) > System.Math.Abs(v.Y))
                        {
                            return Pos + new Vector(System.Math.Sign(-v.X) * Size.Width / 2, NodesPosition[i].Y - Size.Height / 2);
                        }
                        return Pos + new Vector(NodesPosition[i].X - Size.Width / 2, System.Math.Sign(-v.Y) * Size.Height / 2);
                    }
                }
                // Returns the center when both endpoints share a position, since the direction
                // cannot be normalized, or when the inner node is not found.
                return Pos;
            }
            return Pos;
        }
    }
}
