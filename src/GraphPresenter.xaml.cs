/*
 * Draws a bound collection of BaseNode objects and their edges as this control's own visual
 * children. Replacing Nodes or changing its items makes CreateVisuals rebuild every node and edge
 * presenter from scratch. MeasureOverride sizes the area and stores in addX/addY how far nodes
 * reach left of or above zero. ArrangeOverride then places the presenters, shifts node positions
 * and edge points by that offset once, and resets it, so each arrange depends on the measure pass
 * before it. Zoom and Translation only set a RenderTransform. LayoutGraph runs a dot layout in
 * which grouped nodes are replaced by their group and copies the edge routes back.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using GraphVizNet;
using System.Linq;
using System.Windows.Input;

namespace Vis2NodeTrix
{
    public partial class GraphPresenter : UserControl
    {
        /// <summary>
        /// Node presenters come first and edge presenters after them, in the order CreateVisuals
        /// adds them; VisualChildrenCount and GetVisualChild give WPF exactly this list.
        /// </summary>
        private VisualCollection Visuals;
        private ObservableCollection<BaseNodePresenter> nodePresenters;
        private ObservableCollection<EdgePresenter> edgePresenters;

        public GraphPresenter()
        {
            InitializeComponent();
            Visuals = new VisualCollection(this);
            nodePresenters = new ObservableCollection<BaseNodePresenter>();
            edgePresenters = new ObservableCollection<EdgePresenter>();
            // Setting the fields rather than the properties runs no UpdateVisuals before any Nodes
            // are bound.
            showLabels = true;
            showTitles = true;
            // The Zoom and Translation setters each call UpdateTransformation, so the control
            // starts with a scale of 1 and no shift.
            Zoom = 1;
            Translation = new Point(0,0);
        }

        public ObservableCollection<BaseNode> Nodes
        {
            get { return (ObservableCollection<BaseNode>)GetValue(NodesProperty); }
            set { SetValue(NodesProperty, value); }
        }

        bool showLabels;
        bool showTitles;

        /// <summary>
        ///  Determines if to show labels
        /// </summary>
        public bool ShowLabels
        {
            get
            {
                return showLabels;
            }
            set
            {
                // No comparison with the old value is made, so assigning the same value still
                // rebuilds every presenter.
                showLabels = value;
                UpdateVisuals();
            }
        }
        
        /// <summary>
        /// Determines if to show titles
        /// </summary>
        public bool ShowTitles
        {
            get
            {
                return showTitles;
            }
            set
            {
                showTitles = value;
                UpdateVisuals();
            }
        }
        
        /// <summary>
        /// The callback runs only when the whole collection is replaced; adding or removing items
        /// is handled through the CollectionChanged subscription it moves.
        /// </summary>
        public static readonly DependencyProperty NodesProperty =
            DependencyProperty.Register("Nodes",
            typeof(ObservableCollection<BaseNode>),
            typeof(GraphPresenter),
            new FrameworkPropertyMetadata
            {
                BindsTwoWayByDefault = false,
                AffectsRender = true,
                AffectsArrange = true,
                AffectsMeasure = true,
                PropertyChangedCallback = OnNodesChanged
            });

        Point translation;

        /// <summary>
        /// Translation of the whole picture (for the virtual camera, resp).
        /// </summary>
        public Point Translation
        {
            get
            {
                return translation;
            }
            set
            {
                translation = value;
                UpdateTransformation();
            }
        }

        double zoom;

        /// <summary>
        /// Zoom value to scale the whole picture (for the virtual camera, rsp).
        /// </summary>
        public double Zoom
        {
            get
            {
                return zoom;
            }
            set
            {
                zoom = value;
                UpdateTransformation();
            }
        }

        /// <summary>
        /// Offset that shifts all nodes and edges into the visible area
        /// </summary>
        double addX;
        /// <summary>
        /// Set in MeasureOverride and consumed, then zeroed, at the end of ArrangeOverride.
        /// </summary>
        double addY;

        /// <summary>
        /// Updates the translation and the zoom post-production
        /// </summary>
        private void UpdateTransformation()
        {
            // Scaling is applied before translating, so the translation is not scaled: with Zoom 2
            // and Translation (10,0), the point (5,5) becomes (10,10) and then (20,10).
            TransformGroup transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform(Zoom, Zoom));
            transform.Children.Add(new TranslateTransform(Translation.X, Translation.Y));
            RenderTransform = transform;
        }

        private static void OnNodesChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is GraphPresenter)
            {
                GraphPresenter graphPresenter = o as GraphPresenter;
                // The old collection is unsubscribed so that its later changes no longer rebuild
                // this control.
                if (e.OldValue != null)
                {
                    (e.OldValue as ObservableCollection<BaseNode>).CollectionChanged -= graphPresenter.Nodes_CollectionChanged;
                }

                if (e.NewValue != null)
                {
                    (e.NewValue as ObservableCollection<BaseNode>).CollectionChanged += graphPresenter.Nodes_CollectionChanged;
                }

                graphPresenter.OnNodesChanged();
            }
        }

        /// <summary>
        /// Any change, whether add, remove, move or reset, rebuilds all presenters rather than just
        /// the affected ones.
        /// </summary>
        private void Nodes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            OnNodesChanged();
        }

        /// <summary>
        /// If the nodes have been changed, the views have to be updated
        /// </summary>
        public void OnNodesChanged()
        {
            CreateVisuals();
        }


        /// <summary>
        /// Updates the visuals of each node
        /// </summary>
        public void UpdateVisuals()
        {
            CreateVisuals();
            InvalidateMeasure();
        }

        /// <summary>
        /// Specifies the visual variant of each node by looking at the type of the node,
        /// and updates the view of the edges
        /// </summary>
        private void CreateVisuals()
        {
            Visuals.Clear();
            nodePresenters.Clear();

            // RemoveMyHandler is called on each old edge presenter before the list is dropped.
            foreach (EdgePresenter presenter in edgePresenters)
            {
                presenter.RemoveMyHandler();
            }
            edgePresenters.Clear();

            BaseNodePresenter presenterVisual;
            // Without Nodes the presenter stays empty. Every node must be a SimpleNode or a
            // GroupNode. Any other type adds a null visual.
            if (Nodes == null)
            {
                return;
            }

            foreach (BaseNode node in Nodes)
            {
                presenterVisual = null;

                if (node is SimpleNode)
                {
                    presenterVisual = new SimpleNodePresenter(node as SimpleNode, this);
                }
                else if (node is GroupNode)
                {
                    presenterVisual = new GroupNodePresenter(node as GroupNode, this);
                }

                // Nodes are added before any edge, and WPF draws later visual children on top, so
                // edges are drawn above the nodes.
                Visuals.Add(presenterVisual);
                nodePresenters.Add(presenterVisual);
            }

            foreach (BaseNode node in Nodes)
            {
                foreach (VizEdge edge in node.Connections)
                {
                    // An edge is admitted only by its head node or by the group that holds the
                    // head, so an edge listed by both of its endpoints gets a single presenter.
                    // The head is treated as a SimpleNode here.
                    if (edge.Head == node || ((edge.Head as SimpleNode).IsGrouped && (edge.Head as SimpleNode).ParentNode == node))
                    {
                        EdgePresenter edgePresenter = new EdgePresenter(edge);
                        // The length and the line are computed before the presenter is added, with
                        // the node that admitted the edge as the reference.
                        edgePresenter.UpdateCurrentLength();
                        edgePresenter.UpdateLine(node);
                        Visuals.Add(edgePresenter);
                        edgePresenters.Add(edgePresenter);
                    }
                }
            }

            InvalidateMeasure();
        }

        /// <summary>
        /// Distance to the border of the visualization frame picture
        /// </summary>
        public static double Border 
        { 
          // Half of this, 50, becomes the margin on each side of the picture.
          get { return 100; } 
        }

        /// <summary>
        /// Minimal value of the coords of all nodes (for shifting them on the picture)
        /// </summary>
        public Point minCoords { get; set; }

        /// <summary>
        /// Causes all the nodes and edges to layout
        /// </summary>
        /// <returns>Size of the visualization area</returns>
        protected override Size MeasureOverride(Size availableSize)
        {
            double maxWidth = 0;
            double maxHeight = 0;

            // Starting at 0 means that only nodes reaching left of or above zero lower these
            // minima.
            double min_x = 0;
            double min_y = 0;

            foreach (BaseNodePresenter presenter in nodePresenters)
            {
                presenter.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                // The measured size is written back to the model, so code that reads the node's
                // Size, such as GroupNode.PointOnBox, sees the rendered size.
                presenter.Data.Size = presenter.DesiredSize;

                double x = presenter.DesiredSize.Width + presenter.Data.Pos.X;
                double y = presenter.DesiredSize.Height + presenter.Data.Pos.Y;

                maxWidth = Math.Max(maxWidth, x);
                maxHeight = Math.Max(maxHeight, y);

                // Node positions are centres. A node at X 10 with width 80 reaches X -30.
                min_x = Math.Min(min_x, presenter.Data.Pos.X - presenter.DesiredSize.Width/2);
                min_y = Math.Min(min_y, presenter.Data.Pos.Y - presenter.DesiredSize.Height/2);
            }

            foreach (EdgePresenter presenter in edgePresenters)
            {
                presenter.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
                
                maxWidth = Math.Max(maxWidth, presenter.DesiredSize.Width);
                maxHeight = Math.Max(maxHeight, presenter.DesiredSize.Height);
            }
            
            if (min_x < Border / 2d)
            {
                // Because min_x never rises above 0, addX becomes the leftward overhang: 30 in the
                // example above, or 0 if nothing reaches left of zero.
                addX = Math.Abs(min_x);
            }

            if (min_y < Border / 2d)
            {
                addY = Math.Abs(min_y);
            }

            // The result holds the largest extent, the full border and the offset, e.g. 300 + 100
            // + 30 = 430 wide.
            return new Size(maxWidth + Border + addX, maxHeight + Border + addY);
        }

        /// <summary>
        /// Override for arranging the visual. Sets the node position and edge coordinates to default.
        /// </summary>
        /// <param name="finalSize">Size of the visualization area</param>
        protected override Size ArrangeOverride(Size finalSize)
        {
            double maxHeight = 0;
            double maxWidth = 0;

            double min_x = double.PositiveInfinity;
            double min_y = double.PositiveInfinity;

            foreach (BaseNodePresenter presenter in nodePresenters)
            {
                Rect rect = new Rect();
                rect.Size = presenter.DesiredSize;

                // This converts the centre to a top-left corner and adds the margin and offset: 10
                // - 40 + 50 + 30 = 50, so the leftmost node sits on the margin.
                rect.X = presenter.Data.Pos.X - rect.Size.Width / 2 + Border / 2 + addX;
                rect.Y = presenter.Data.Pos.Y - rect.Size.Height / 2 + Border / 2 + addY;

                maxHeight = Math.Max(maxHeight, rect.Y + rect.Height);
                maxWidth = Math.Max(maxWidth, rect.X + rect.Width);

                min_x = Math.Min(min_x, rect.X);
                min_y = Math.Min(min_y, rect.Y);

                if (addX != 0 || addY != 0)
                {
                    // PosNoEvent raises no PropertyChanged, so the shift does not trigger a
                    // rebuild. The rect above already used the old position. Shifted to 40, the
                    // node lands in the same place on later passes with a zero offset: 40 - 40 +
                    // 50 = 50.
                    presenter.Data.PosNoEvent = new Point(presenter.Data.Pos.X + addX, presenter.Data.Pos.Y + addY);
                }

                presenter.Arrange(rect);
            }

            foreach (EdgePresenter presenter in edgePresenters)
            {
                if (addX != 0 || addY != 0)
                {
                    // Edge points are shifted by the same amount so the edges stay attached to the
                    // moved nodes, and MakeGeometry rebuilds the line from them.
                    for (int i = 0; i < presenter.Edge.Points.Count; i++)
                    {
                        presenter.Edge.Points[i] = new Point(presenter.Edge.Points[i].X + addX, presenter.Edge.Points[i].Y + addY);
                    }
                    presenter.MakeGeometry();
                }

                // Every edge gets the whole measured area, offset by the margin, and its bounding
                // box is then corrected.
                presenter.Arrange(new Rect(new Point(Border / 2, Border / 2), new Point(DesiredSize.Width + Border / 2, DesiredSize.Height + Border / 2)));
                presenter.DoBoundingBoxCorrection();
                if (DesiredSize.Height + Border / 2 > maxHeight)
                {
                    maxHeight = (DesiredSize.Height + Border / 2);
                }

                if (DesiredSize.Width + Border / 2 > maxWidth)
                {
                    maxWidth = (DesiredSize.Width + Border / 2);
                }
            }

            // Zeroing the offset keeps a later arrange without a new measure from shifting
            // positions a second time.
            addX = addY = 0;
            // The top-left corner of the arranged node rects; it stays at positive infinity when
            // there are no nodes.
            minCoords = new Point(min_x, min_y);

            return new Size(Math.Max(finalSize.Width, maxWidth), Math.Max(finalSize.Height, maxHeight));
        }

        protected override int VisualChildrenCount
        {
            get { return Visuals.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return Visuals[index];
        }

        /// <summary>
        /// Does the layout of the given nodes and its positions
        /// </summary>
        public void LayoutGraph(IEnumerable<BaseNode> _nodes)
        {
            VizGraph graph = new VizGraph();
            graph.Type = VizGraphType.UGraph;
            int id = 0;
            foreach (BaseNode node in _nodes)
            {
                if (node is GroupNode)
                {
                    // Each group name gets a counter prefix padded to six characters for the
                    // layout, e.g. "3     " followed by the name; Substring(6) below removes it
                    // again.
                    node.Name = id.ToString().PadRight(6) + node.Name;
                    id++;
                }

                // The position is reset through Pos, which raises PropertyChanged.
                node.Pos = new Point(0,0);

                // The BaseNode objects themselves go into the layout graph, and nothing below
                // copies node positions back.
                graph.Nodes.Add(node);
            }

            Dictionary<VizEdge, VizEdge> EdgeDict = new Dictionary<VizEdge, VizEdge>();

            foreach (BaseNode node in _nodes)
            {
                foreach (VizEdge edge in node.Connections)
                {
                    var head = edge.Head as SimpleNode;
                    var tail = edge.Tail as SimpleNode;

                    // Grouped nodes are replaced by their group, so the layout sees one node per
                    // group.
                    BaseNode nodeInGraphHead = head;
                    if (head.IsGrouped)
                        nodeInGraphHead = head.ParentNode;

                    BaseNode nodeInGraphTail = tail;
                    if (tail.IsGrouped)
                        nodeInGraphTail = tail.ParentNode;

                    // Edges are matched in either direction, so two original edges between the
                    // same pair of layout nodes share one layout edge. An original edge listed by
                    // both endpoints is added to EdgeDict only once, which avoids a duplicate key.
                    VizEdge inGraph = graph.Edges.FirstOrDefault(p =>
                    (p.Head == nodeInGraphHead && p.Tail == nodeInGraphTail) ||
                    (p.Head == nodeInGraphTail && p.Tail == nodeInGraphHead));

                    if (inGraph == null)
                    {
                        // Head and tail are swapped relative to the original edge.
                        VizEdge e = new VizEdge();
                        e.Head = nodeInGraphTail;
                        e.Tail = nodeInGraphHead;
                        graph.Edges.Add(e);
                        EdgeDict.Add(edge, e);
                    }
                }
            }
            new GraphEngine().DotLayout(graph);

            graph.ConvertToLeftUpperCorner();

            foreach (BaseNode node in _nodes)
            {
                if (node is GroupNode)
                {
                    node.Name = node.Name.Substring(6);
                }
            }

            foreach (var kvp in EdgeDict) 
            {
                // Only the first original edge for each layout pair is in EdgeDict and gets the
                // computed route; its old points are discarded first.
                kvp.Key.Points.Clear();

                foreach (Point p in kvp.Value.Points)
                {
                    kvp.Key.Points.Add(p);
                }
            }
        }


        public void BringToBottom(BaseNodePresenter _presenter)
        {
            // Moving the presenter to index 0 makes it the first child drawn, beneath everything
            // else. An empty list, or a presenter already at the bottom, leaves the order
            // unchanged.
            if (Visuals.Count > 0 && Visuals[0] != _presenter)
            {
                Visuals.Remove(_presenter);
                Visuals.Insert(0, _presenter);
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Event when the user clicks on the title of a group node, to be able to change the title
        /// </summary>
        void Title_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                // The sender must be a TextBlock whose Tag holds the GroupNode.
                GroupNode node = (sender as TextBlock).Tag as GroupNode;
                string title = InputBox.ShowDialog("Edit Title", "Title:", node.Title);

                // An empty answer leaves the title as it was, so the dialog cannot clear a title.
                if (title != string.Empty)
                {
                    node.Title = title;
                }
            }
        }
    }
}
