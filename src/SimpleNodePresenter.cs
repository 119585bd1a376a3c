/*
 * Wraps a SimpleNode so a GraphPresenter can show it and lets the user merge nodes by drag and
 * drop. A left-button drag without left Ctrl carries this presenter under the "SimpleNode" format.
 * DragOver refuses any other data except a SimpleNode under "GroupNodeChild". Drop then builds a
 * new GroupNode from the dropped node and this one, placed at this node's position. Every Pos
 * change of the node makes the graph presenter measure again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GraphVizNet;

namespace Vis2NodeTrix
{
    /// <summary>
    /// A wrapper to SimpleNode to use it in a GraphPresenter.
    /// </summary>
    public class SimpleNodePresenter : BaseNodePresenter
    {
        /// <summary>
        /// Underlying SimpleNode
        /// </summary>
        public SimpleNode Node
        {
            get
            {
                return (SimpleNode)GetValue(NodeProperty);
            }

            set
            {
                SetValue(NodeProperty, value);
            }
        }

        /// <summary>
        /// Underlying SimpleNode
        /// </summary>
        public override BaseNode Data
        {
            get { return Node; }
        }

        /// <summary>
        /// Dependency property to binding Node
        /// </summary>
        public static readonly DependencyProperty NodeProperty =
            DependencyProperty.Register("Node", typeof(SimpleNode), typeof(SimpleNodePresenter));

        /// <summary>
        /// Static constructor
        /// </summary>
        static SimpleNodePresenter()
        {
            // Makes WPF look up a default style keyed by this type instead of the base class's
            // style.
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(SimpleNodePresenter), new FrameworkPropertyMetadata(typeof(SimpleNodePresenter)));
        }

        /// <summary>
        /// SimpleNodePresenter constructor.
        /// </summary>
        /// <param name="_node">Underlying node</param>
        /// <param name="_gp">Graph Presenter</param>
        public SimpleNodePresenter(SimpleNode _node, GraphPresenter _gp)
            : base(_gp)
        {
            Node = _node;
            // Pos changes reach Node_PropertyChanged, which invalidates the graph presenter's
            // layout.
            Node.PropertyChanged += Node_PropertyChanged;
            this.SnapsToDevicePixels = true;
            this.PreviewMouseMove += SimpleNodePresenter_PreviewMouseMove;
            this.DragOver += SimpleNodePresenter_DragOver;
            this.Drop += SimpleNodePresenter_Drop;
            initialiseHandler();
        }

        /// <summary>
        /// initialise the offset between the mouse position and the centre
        /// of the node.
        /// </summary>
        public Point dragPoint;

        /// <summary>
        /// Drag begins. We store data in this node because it's drop target.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SimpleNodePresenter_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && !Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                Point p = e.GetPosition(this);
                // Offset of the mouse from the node's centre, e.g. DesiredSize 40x20 clicked at
                // (30,5) gives (10,-5).
                dragPoint = new Point(p.X - DesiredSize.Width / 2, p.Y - DesiredSize.Height / 2);
                DataObject data = new DataObject("SimpleNode", this);

                gp.BringToBottom(this);

                // DoDragDrop blocks until the drag ends, so the drop handlers have run by the time
                // it returns.
                DragDrop.DoDragDrop(this, data, DragDropEffects.Move);

            }
            // The mouse move is marked handled whether or not a drag started.
            e.Handled = true;
        }

        /// <summary>
        /// Drop event : merge, union actions.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SimpleNodePresenter_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetData("SimpleNode") is SimpleNodePresenter)
            {
                // A node dropped on itself is left unhandled, so no group is built.
                if ((e.Data.GetData("SimpleNode") as SimpleNodePresenter).Node == this.Node)
                {
                    e.Handled = false;
                    return;
                }
                SimpleNode inner = (e.Data.GetData("SimpleNode") as SimpleNodePresenter).Node;

                // Both nodes leave the graph before joining the group, and the group is added
                // last, at this node's position.
                GroupNode group = new GroupNode();
                group.Pos = Node.Pos;
                gp.Nodes.Remove(inner);
                gp.Nodes.Remove(Node);
                group.AddNode(inner);
                group.AddNode(Node);
                gp.Nodes.Add(group);

                e.Handled = true;
            }

            // A label dragged out of a group matrix carries its SimpleNode under "GroupNodeChild".
            if (e.Data.GetData("GroupNodeChild") is SimpleNode)
            {
                SimpleNode child = e.Data.GetData("GroupNodeChild") as SimpleNode;


                GroupNode parent = child.ParentNode;

                // The child leaves its old group first. An empty group is removed from the graph,
                // and a group left with one member is dissolved.
                parent.RemoveNode(child);
                if (parent.Nodes.Count == 0)
                {
                    gp.Nodes.Remove(parent);
                }
                if (parent.Nodes.Count == 1)
                {
                    SimpleNode lastChild = parent.Nodes.First();

                    parent.RemoveNode(lastChild);
                    // The last member takes the dissolved group's position, so it stays where the
                    // group was drawn.
                    lastChild.Pos = parent.Pos;

                    gp.Nodes.Remove(parent);
                    gp.Nodes.Add(lastChild);
                }

                // The child and this node now form a fresh group. Its Pos is set only after both
                // nodes have been added.
                GroupNode newGroup = new GroupNode();
                newGroup.AddNode(child);
                newGroup.AddNode(Node);

                gp.Nodes.Remove(child);
                gp.Nodes.Remove(Node);

                newGroup.Pos = Node.Pos;
                gp.Nodes.Add(newGroup);


                e.Handled = true;
            }
        }

        /// <summary>
        /// Cancel drop of an unsupported node
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SimpleNodePresenter_DragOver(object sender, DragEventArgs e)
        {

            // Only a SimpleNodePresenter or a group child may be dropped here. Anything else gets
            // no drop effect and stays unhandled.
            if (!(e.Data.GetData("SimpleNode") is SimpleNodePresenter) &&
              !(e.Data.GetData("GroupNodeChild") is SimpleNode))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = false;
            }

        }



        /// <summary>
        /// property changed => invalidate measure
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Node_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only Pos changes affect the graph layout. Other property names are ignored.
            if (e.PropertyName.Equals("Pos"))
            {
                gp.InvalidateMeasure();
            }
        }
    }
}
