/*
 * Tests check the node classes. They cover how AddOriginalNode links two SimpleNodes through one
 * shared VizEdge, how a GroupNode sorts edges into inner and outer ones as members join and leave,
 * and where PointOnBox puts an edge's end on a box. They also check which PropertyChanged and
 * AnimationEvent notifications fire. Edge points and group positions are set by hand, so no layout
 * runs.
 */
using System.Collections.Generic;
using System.Windows;
using GraphVizNet;
using Xunit;

namespace Vis2NodeTrix.Tests
{
    public class NodeTests
    {
        /// <summary>
        /// Position defaults to the origin for tests where geometry doesn't matter.
        /// </summary>
        private static SimpleNode Node(string name, double x = 0, double y = 0)
        {
            SimpleNode node = new SimpleNode();
            node.Name = name;
            node.Pos = new Point(x, y);
            return node;
        }

        [Fact]
        public void AddOriginalNodeSharesOneEdgeHeadedByTheCaller()
        {
            SimpleNode a = Node("a"), b = Node("b");
            a.AddOriginalNode(b);

            // One edge object, not one per node, sits in both nodes' Connections.
            VizEdge edge = Assert.Single(a.Connections);
            Assert.Same(edge, Assert.Single(b.Connections));
            Assert.Same(a, edge.Head);
            Assert.Same(b, edge.Tail);
        }

        [Fact]
        public void GroupSortsEdgesIntoInnerAndOuterAndRemoveNodeReleasesTheNode()
        {
            SimpleNode a = Node("a"), b = Node("b"), c = Node("c");
            a.AddOriginalNode(b);
            b.AddOriginalNode(c);
            VizEdge ab = a.Connections[0], bc = c.Connections[0];

            GroupNode group = new GroupNode();
            group.AddNode(a);
            group.AddNode(b);
            Assert.Equal("a et al.", group.Title);
            Assert.Same(group, a.ParentNode);
            // ab joins two members, so it is inner; bc has only b inside, so it stays outer.
            Assert.Same(ab, Assert.Single(group.InnerConnections));
            Assert.Same(bc, Assert.Single(group.Connections));

            group.RemoveNode(a);
            Assert.False(a.IsGrouped);
            Assert.Equal(new[] { b }, group.Nodes);
            Assert.Empty(group.InnerConnections);
            // Once a leaves, ab crosses the group's boundary and is an outer connection again.
            Assert.Equal(new[] { ab, bc }, group.Connections);
            // The title keeps the first member's name after that member leaves.
            Assert.Equal("a et al.", group.Title);
        }

        [Fact]
        public void SimpleNodePointOnBoxLeavesTheBoxToTheOtherEnd()
        {
            SimpleNode a = Node("a", 100, 100), b = Node("b", 200, 100);
            a.AddOriginalNode(b);
            VizEdge edge = a.Connections[0];
            // A straight run from a to b: a start point, then one triple of spline points.
            edge.Points.AddRange(new[] { new Point(100, 100), new Point(133, 100), new Point(166, 100), new Point(200, 100) });

            // Head side: the edge comes straight from the right.
            Assert.Equal(new Point(145, 100), a.PointOnBox(edge));
            // Tail side: its neighbouring point lies on the line between the ends too.
            Assert.Equal(new Point(155, 100), b.PointOnBox(edge));
        }

        [Fact]
        public void GroupPointOnBoxAttachesAtTheInnerNodesRowOrColumn()
        {
            SimpleNode a = Node("a"), c = Node("c"), outside = Node("outside", 300, 110);
            c.AddOriginalNode(outside);
            VizEdge edge = c.Connections[0];
            GroupNode group = new GroupNode();
            group.AddNode(a);
            group.AddNode(c);
            group.Pos = new Point(100, 100);
            group.Size = new Size(60, 60);
            // With NodesPosition empty, the group returns its own Pos.
            Assert.Equal(group.Pos, group.PointOnBox(edge));

            group.NodesPosition.Add(new Point(10, 10));
            group.NodesPosition.Add(new Point(20, 40));
            // x 130 is Pos.X plus half the 60-wide box, the right edge, on the side of the outside
            // node at x 300.
            Assert.Equal(new Point(130, 110), group.PointOnBox(edge));

            outside.Pos = new Point(110, 300);
            // With the outside node now below, y 130 is Pos.Y plus half the height, the bottom
            // edge.
            Assert.Equal(new Point(90, 130), group.PointOnBox(edge));
        }

        [Fact]
        public void NodesRaiseTheirEvents()
        {
            SimpleNode node = Node("a");
            List<string> changed = new List<string>();
            node.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            AnimationEventArgs animation = null;
            node.AnimationEvent += (s, e) => animation = e;

            // PosNoEvent raises nothing, so the first expected name comes from the Pos setter.
            node.PosNoEvent = new Point(1, 2);
            node.Pos = new Point(3, 4);
            node.ParentNode = new GroupNode();
            // ParentNode announces BeforeParentNode before ParentNode.
            Assert.Equal(new[] { "Pos", "BeforeParentNode", "ParentNode" }, changed);
            Assert.Equal(new Point(3, 4), node.PosNoEvent);

            double[] values = { 5, 6 };
            GroupNode data = new GroupNode();
            node.OnAnimation(AnimationType.TRANSLATE_TO_MATRIX, values, data);
            Assert.Equal(AnimationType.TRANSLATE_TO_MATRIX, animation.Type);
            // The event args hold the same array and data object that were passed in, not copies.
            Assert.Same(values, animation.Values);
            Assert.Same(data, animation.Data);
        }
    }
}
