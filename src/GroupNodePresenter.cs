using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GraphVizNet;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Runtime.InteropServices;
using System.Collections.Specialized;

namespace Vis2NodeTrix
{
  internal class GroupNodePresenter : BaseNodePresenter
  {
    //**************************** PUBLIC *******************************//

    #region public members

    /// <summary>
    /// Underlying group node
    /// </summary>
    public GroupNode Node
    {
      get
      {
        return (GroupNode)GetValue(NodeProperty);
      }
      set
      {
        SetValue(NodeProperty, value);
      }
    }

    /// <summary>
    ///  Underlying group node
    /// </summary>
    public override BaseNode Data
    {
      get { return Node; }
    }

    /// <summary>
    /// Matrix which represent a group node. It's call by data binding.
    /// </summary>
    public Grid Matrix
    {
      get
      {
        return (Grid)GetValue(MatrixProperty);
      }
      set
      {
        SetValue(MatrixProperty, value);
      }
    }

    /// <summary>
    /// Dependency property to bind Node
    /// </summary>
    public static readonly DependencyProperty NodeProperty =
        DependencyProperty.Register("Node", typeof(GroupNode), typeof(GroupNodePresenter));

    /// <summary>
    /// Dependency property to bind Matrix
    /// </summary>
    public static readonly DependencyProperty MatrixProperty =
        DependencyProperty.Register("Matrix", typeof(Grid), typeof(GroupNodePresenter));
    
    /// <summary>
    /// Static constructor
    /// </summary>
    static GroupNodePresenter()
    {
      FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(GroupNodePresenter), new FrameworkPropertyMetadata(typeof(GroupNodePresenter)));
    }

    /// <summary>
    /// GroupNodePresenter constructor.
    /// We define events response and properties like ShowLabels.
    /// </summary>
    /// <param name="_node">Underlying node</param>
    /// <param name="_gp">Graph presenter</param>
    public GroupNodePresenter(GroupNode _node, GraphPresenter _gp)
      : base(_gp)
    {
      Node = _node;
      verticalBlocks = new List<TextBlock>();
      horizontalBlocks = new List<TextBlock>();
      Node.PropertyChanged += Node_PropertyChanged;
      _node.Nodes.CollectionChanged += Nodes_CollectionChanged;
      Matrix = new Grid();
      Matrix.ShowGridLines = true;
      Matrix.SnapsToDevicePixels = true;
      CreateMatrix();
      this.SnapsToDevicePixels = true;
      this.PreviewMouseMove += GroupNodePresenter_PreviewMouseMove;
      this.Drop += GroupNodePresenter_Drop;
      this.PreviewMouseRightButtonDown += GroupNodePresenter_PreviewMouseRightButtonDown;
      this.PreviewMouseRightButtonUp += GroupNodePresenter_PreviewMouseRightButtonUp;
      initialiseHandler();
    }

    #endregion

    #region public variables
    /// <summary>
    /// Mouse position where group node has been clicked. It's determine offset
    /// between the centre of group node and the mouse.
    /// </summary>
    public Point dragPoint;

    /// <summary>
    /// Class to use PInvoke.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Pt { public int X; public int Y; }

    /// <summary>
    /// PInvoke to get cursor position
    /// </summary>
    /// <param name="pt">mouse position</param>
    /// <returns>true</returns>
    [DllImport("user32.dll")]
    static extern bool GetCursorPos(out Pt pt);

    /// <summary>
    /// Window to copy the style of dragged node
    /// </summary>
    public Window draggedObjWindow;

    /// <summary>
    /// Mouse position when right click on the group node
    /// </summary>
    public Point rightBtnDown;
    #endregion
    //**************************** PRIVATE *******************************//

    #region private members

    /// <summary>
    /// A list of textual nodes below the matrix
    /// </summary>
    private List<TextBlock> verticalBlocks;

    /// <summary>
    /// A list of textual nodes besides the matrix
    /// </summary>
    private List<TextBlock> horizontalBlocks;
    #endregion


    /// <summary>
    /// Explode the group node into nodes
    /// </summary>
    /// <param name="sender">Rightbutton up on group node contour</param>
    /// <param name="e">mouse up</param>
    private void GroupNodePresenter_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
      // Explosion runs only for a click, not a drag: the release point must equal the exact point
      // stored on right button down, so any mouse movement in between leaves the group intact.
      if (e.GetPosition(this) == rightBtnDown)
      {
        double px, py;
        List<SimpleNode> list = new List<SimpleNode>();
        SimpleNode simpleNode;
        // Always removes index 0 until empty, because removing from the collection being walked
        // would skip items with a forward index. Each removal fires CollectionChanged and rebuilds
        // the matrix.
        while (Node.Nodes.Count > 0)
        {
          simpleNode = Node.Nodes.ElementAt(0);
          Node.RemoveNode(simpleNode);
          gp.Nodes.Add(simpleNode);
          // Every freed node starts on the group's position, so the neighbour vectors below and
          // the translate animation are both measured from that one point.
          simpleNode.Pos = Node.Pos;
          list.Add(simpleNode);
        }
        // The group is removed only after all children are back in the graph, so the graph never
        // holds a node twice or loses one.
        gp.Nodes.Remove(Node);
        List<Vector> directionList = new List<Vector>();
        List<Vector> connExistList = new List<Vector>();
        // on construit une liste de vecteur pour simuler un cercle a partir des noeuds virtuels.
        for (int i = 0; i < list.Count; i++)
        {
          // (px,py) virtuels
          px = (10 + 15 * list.Count) * Math.Sin((i + 1) * 2 * Math.PI / list.Count);
          // Places list.Count virtual slots evenly on a circle whose radius grows by 15 per node.
          // With 4 nodes the radius is 70 and slot i sits at angle (i+1)*90 degrees, so the first
          // slot is (70, 0) and the last is (0, 70).
          py = (10 + 15 * list.Count) * Math.Cos((i + 1) * 2 * Math.PI / list.Count);
          Vector direction = new Vector(px, py);
          directionList.Add(direction);

          // pour chaque noeuds reels, on fait la somme des vecteurs de ses liens.
          connExistList.Add(getMeanVecToNeighbours(list.ElementAt(i)));


        }
        // pour chaque vecteur virtuels, on cherche le noeud le plus approprie
        for (int i = 0; i < directionList.Count; i++)
        {
          // Slots are handed out greedily in circle order. Each slot takes the remaining node
          // whose neighbour direction fits it best, so early slots get the best pick.
          Vector accordingVecPosition = directionList.ElementAt(i);
          double[] values = { accordingVecPosition.X, accordingVecPosition.Y };

          // on retourne en index le noeud le plus approprie par rapport au vecteur virtuels
          int foundVecIndex = getBestNodeIndex(accordingVecPosition, connExistList);
          SimpleNode nodeToMove = list.ElementAt(foundVecIndex);
          // The slot offset is passed as the animation values, X then Y.
          nodeToMove.OnAnimation(AnimationType.TRANSLATE_FROM_MATRIX, values, null);

          // on supprime la liste des reels trouves ainsi que la liste des vecteurs
          list.RemoveAt(foundVecIndex);
          connExistList.RemoveAt(foundVecIndex);
        }
      }
    }

    /// <summary>
    /// Get the SimpleNode index where its vector is the most matching with direction.
    /// </summary>
    /// <param name="direction"></param>
    /// <param name="meanVecToNeighbours"></param>
    /// <returns></returns>
    private int getBestNodeIndex(Vector direction, List<Vector> meanVecToNeighbours)
    {
      // Starting at MinValue means the first candidate always wins, and index 0 is returned even
      // when every score is equal.
      double bestValue = Double.MinValue;
      int bestIndex = 0;

      // Only the direction is normalised, so each score is the cosine times the candidate's
      // length. A node with no links has a zero vector and scores 0.
      direction.Normalize();
      for (int i = 0; i < meanVecToNeighbours.Count; i++)
      {
        // Vector.Multiply of two vectors is their dot product.
        double value = Vector.Multiply(direction, meanVecToNeighbours.ElementAt(i));
        // if value is superior, we take this inter-product and we save the indice
        if (value > bestValue)
        {
            bestValue = value;
          bestIndex = i;
        }
      }

      return bestIndex;
    }

    /// <summary>
    /// For a simpleNode, its sum his force vector to all his neighbours.
    /// </summary>
    /// <param name="simpleNode"></param>
    /// <returns></returns>
    private Vector getMeanVecToNeighbours(SimpleNode simpleNode)
    {
      // we determinate the most matching direction to display the simpleNode
      Vector forceTotal = new Vector(0, 0);
      // Connections may hold an edge whose Head or Tail is this node, so the far end is taken
      // whichever side it is on.
      foreach (VizEdge edge in simpleNode.Connections)
      {
        Point p;

        // we take the other simpleNode
        if (edge.Head == simpleNode)
        {
          p = edge.Tail.Pos;
        }
        else
        {
          p = edge.Head.Pos;
        }

        // vector between neighbour and base node
        Vector v = new Vector(p.X - simpleNode.Pos.X, p.Y - simpleNode.Pos.Y);

        // A neighbour sharing the exact position gives a zero vector. Normalising it would yield
        // NaN and poison the sum, so it is skipped. This includes nodes freed from the same group,
        // which all sit at the group's position.
        if (v.Length != 0)
        {
          v.Normalize();

          // force sum
          forceTotal += v;
          // The sum is renormalised after every edge, so earlier edges weigh less than later ones.
          // Result length is 1, or 0 when no usable edge exists or the directions cancel, which
          // is not normalised since that would give NaN.
          if (forceTotal.Length != 0)
          {
            forceTotal.Normalize();
          }
        }
      }
      return forceTotal;
    }

    /// <summary>
    /// Mouse position when group node is clicked right button
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void GroupNodePresenter_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
      rightBtnDown = e.GetPosition(this);
    }
    /// <summary>
    /// Drag of a row or a column
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void RowColumn_PreviewMouseMove(object sender, MouseEventArgs e)
    {
      // Holding left Ctrl suppresses the drag start.
      if (e.LeftButton == MouseButtonState.Pressed
        && !Keyboard.IsKeyDown(Key.LeftCtrl))
      {
        // The payload is the SimpleNode stored in the label's Tag. It is read back under the same
        // "GroupNodeChild" format.
        DataObject data = new DataObject("GroupNodeChild", ((FrameworkElement)sender).Tag);

        GiveFeedbackEventHandler f = new GiveFeedbackEventHandler(Drag_GiveFeedback);
        // Handlers are attached only for the duration of this drag and detached after DoDragDrop
        // returns, so they never pile up across drags.
        this.GiveFeedback += f;

        QueryContinueDragEventHandler feq = new QueryContinueDragEventHandler(Drag_Query);
        this.QueryContinueDrag += feq;

        draggedObjWindow = createDraggedObjWindow((FrameworkElement)sender);
        // si l'element glisse la souris en dehors de la fenetre
        draggedObjWindow.Show();

        // DoDragDrop blocks until the drop ends. The preview window is therefore closed and
        // cleared only after the whole drag.
        DragDrop.DoDragDrop(this, data, DragDropEffects.Move);

        draggedObjWindow.Close();
        draggedObjWindow = null;


        this.QueryContinueDrag -= feq;
        this.GiveFeedback -= f;

        // Marked handled so the group's own PreviewMouseMove does not start a second drag of the
        // whole group.
        e.Handled = true;
      }
    }

    /// <summary>
    /// Create the window which is coppied on dragged node
    /// </summary>
    /// <param name="e"></param>
    /// <returns></returns>
    private Window createDraggedObjWindow(FrameworkElement e)
    {
      DragObjectWindow w = new DragObjectWindow();
      w.WindowStyle = WindowStyle.None;
      w.AllowsTransparency = true;
      // The preview window must not take drops or hit tests, because it sits under the cursor
      // above every drop target.
      w.AllowDrop = false;
      w.Background = null;
      w.IsHitTestVisible = false;
      w.SizeToContent = SizeToContent.WidthAndHeight;
      w.Topmost = true;
      w.ShowInTaskbar = false;
      // permet de garder les mêmes styles (noeud simple)
      w.Content = new SimpleNodePresenter((SimpleNode)e.Tag, gp);

      // associer position de la zone glissante au curseur
      updatePos(w);

      return w;
    }

    /// <summary>
    /// To change the position of the window according to the cursor position
    /// </summary>
    /// <param name="w"></param>
    private void updatePos(Window w)
    {
      Pt pt = new Pt();
      if (GetCursorPos(out pt))
      {
        // GetCursorPos gives screen pixels, which are turned into the window's device-independent
        // units.
        Point p = PresentationSource.FromVisual(this).CompositionTarget.TransformFromDevice.Transform(new Point(pt.X, pt.Y));
        w.Left = p.X;
        w.Top = p.Y;
      }
    }

    /// <summary>
    ///  change the position of the window according to the cursor position
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Drag_Query(object sender, QueryContinueDragEventArgs e)
    {
      // QueryContinueDrag fires repeatedly during the drag. The null test covers calls after the
      // window is closed.
      if (draggedObjWindow != null)
      {
        updatePos(draggedObjWindow);
      }
    }

    /// <summary>
    /// Give effect feedback to drag event
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Drag_GiveFeedback(object sender, GiveFeedbackEventArgs e)
    {
      // Default drag cursors are replaced by a plain arrow, since the floating window already
      // shows what is being dragged.
      Mouse.SetCursor(Cursors.Arrow);
      e.UseDefaultCursors = false;
      e.Handled = true;
    }

    /// <summary>
    /// Row or Column is dropped
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void RowColumn_Drop(object sender, DragEventArgs e)
    {
      if (e.Data.GetDataPresent("GroupNodeChild"))
      {
        FrameworkElement s = sender as FrameworkElement;
        SimpleNode sn = e.Data.GetData("GroupNodeChild") as SimpleNode;
        SimpleNode psn = s.Tag as SimpleNode;
        // Only a node of this same group can be reordered, and dropping a label on itself changes
        // nothing.
        if (Node.Nodes.Contains(sn) && sn != psn)
        {
          int i = Node.Nodes.IndexOf(psn);
          Point p = e.GetPosition(s);

          bool posHeadElement = true;

          // A wide label is a row header, so the vertical half decides the place. A tall rotated
          // label is a column header, so the horizontal half decides.
          if (s.ActualWidth > s.ActualHeight)
          {
            if (s.ActualHeight / 2 < p.Y)
            {
              posHeadElement = false;
            }

          }
          else
          {
            if (s.ActualWidth / 2 < p.X)
            {
              posHeadElement = false;
            }
          }

          // l'element deplacer doit venir en premiere position
          if (!posHeadElement)
          {
            i++;
          }
          // un l'element est place avant un autre, on doit decrementer l'index.
          if (i > Node.Nodes.IndexOf(sn))
          {
            i--;
          }

          Node.Nodes.Remove(sn);
          // Remove and Insert each raise CollectionChanged, so the matrix is rebuilt twice.
          Node.Nodes.Insert(i, sn);


          e.Handled = true;
        }
      }
    }



    /// <summary>
    /// The group node is drag
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void GroupNodePresenter_PreviewMouseMove(object sender, MouseEventArgs e)
    {
      // TextBlock sources are labels, which start their own row or column drag instead of a group
      // drag.
      if (!(e.OriginalSource is TextBlock)
        && e.LeftButton == MouseButtonState.Pressed
        && !Keyboard.IsKeyDown(Key.LeftCtrl))
      {
        Point p = e.GetPosition(this);
        // dragPoint holds the offset of the mouse from the presenter's centre, not its corner.
        dragPoint = new Point(p.X - DesiredSize.Width / 2, p.Y - DesiredSize.Height / 2);
        DataObject data = new DataObject("GroupNode", this);
        gp.BringToBottom(this);
        DragDrop.DoDragDrop(this, data, DragDropEffects.Move);

      }
    }

    /// <summary>
    /// Another node is drop on the group node (union or fusion)
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void GroupNodePresenter_Drop(object sender, DragEventArgs e)
    {
      if (e.Data.GetData("SimpleNode") is SimpleNodePresenter)
      {
        SimpleNode inner = (e.Data.GetData("SimpleNode") as SimpleNodePresenter).Node;

        Node.AddNode(inner);
        gp.Nodes.Remove(inner);


        e.Handled = true;
      }
      if (e.Data.GetData("GroupNode") is GroupNodePresenter)
      {
        // A group dropped on itself is ignored.
        if ((e.Data.GetData("GroupNode") as GroupNodePresenter) == this)
          return;

        GroupNode nodeToMove = (e.Data.GetData("GroupNode") as GroupNodePresenter).Node;

        // Each AddNode runs while nodeToMove.Nodes is being enumerated.
        foreach (SimpleNode simpleNode in nodeToMove.Nodes)
        {
          Node.AddNode(simpleNode);
        }

        gp.Nodes.Remove(nodeToMove);

        e.Handled = true;
      }
    }

    /// <summary>
    /// Create matrix in accord with group node
    /// </summary>
    private void CreateMatrix()
    {
      // Rebuilding drops every child. Detaching the handler here releases the labels from this
      // presenter.
      foreach (UIElement e in Matrix.Children)
      {
        e.PreviewMouseMove -= RowColumn_PreviewMouseMove;
      }

      Matrix.RowDefinitions.Clear();
      Matrix.ColumnDefinitions.Clear();
      Matrix.Children.Clear();
      horizontalBlocks.Clear();
      verticalBlocks.Clear();

      // Count + 2 rows and columns: one header line on each side around the Count by Count cells.
      for (int i = 0; i <= Node.Nodes.Count + 1; i++)
      {
        RowDefinition r = new RowDefinition();
        r.Height = GridLength.Auto;
        Matrix.RowDefinitions.Add(r);

        ColumnDefinition c = new ColumnDefinition();
        c.Width = GridLength.Auto;
        Matrix.ColumnDefinitions.Add(c);
      }

      // Left and top labels are also tracked in the lists, but right and bottom ones are not.
      // NodesPosition is built from the tracked ones.
      for (int i = 0; i < Node.Nodes.Count; i++)
      {
        TextBlock leftTextBlock = new TextBlock();
        leftTextBlock.Tag = Node.Nodes[i];
        leftTextBlock.IsHitTestVisible = gp.ShowLabels;
        leftTextBlock.PreviewMouseMove += RowColumn_PreviewMouseMove;
        leftTextBlock.Drop += RowColumn_Drop;
        if (gp.ShowLabels)
        {
          leftTextBlock.Text = Node.Nodes[i].Name;
        }
        leftTextBlock.SnapsToDevicePixels = true;
        leftTextBlock.Padding = new Thickness(5, 1, 5, 1);
        leftTextBlock.SetValue(Grid.ColumnProperty, 0);
        leftTextBlock.SetValue(Grid.RowProperty, i + 1);

        Matrix.Children.Add(leftTextBlock);
        horizontalBlocks.Add(leftTextBlock);

        TextBlock rightTextBlock = new TextBlock();
        rightTextBlock.Tag = Node.Nodes[i];
        rightTextBlock.IsHitTestVisible = gp.ShowLabels;
        rightTextBlock.PreviewMouseMove += RowColumn_PreviewMouseMove;
        rightTextBlock.Drop += RowColumn_Drop;
        if (gp.ShowLabels)
        {
          rightTextBlock.Text = Node.Nodes[i].Name;
        }
        rightTextBlock.SnapsToDevicePixels = true;
        rightTextBlock.Padding = new Thickness(5, 1, 5, 1);
        rightTextBlock.SetValue(Grid.ColumnProperty, Node.Nodes.Count + 1);
        rightTextBlock.SetValue(Grid.RowProperty, i + 1);

        Matrix.Children.Add(rightTextBlock);

        TextBlock topTextBlock = new TextBlock();
        topTextBlock.Tag = Node.Nodes[i];
        topTextBlock.IsHitTestVisible = gp.ShowLabels;
        topTextBlock.PreviewMouseMove += RowColumn_PreviewMouseMove;
        topTextBlock.Drop += RowColumn_Drop;
        topTextBlock.SnapsToDevicePixels = true;
        if (gp.ShowLabels)
        {
          topTextBlock.Text = Node.Nodes[i].Name;
        }
        // Column labels are rotated through LayoutTransform, so the grid measures them at their
        // rotated size.
        topTextBlock.LayoutTransform = new RotateTransform(-90);
        topTextBlock.Padding = new Thickness(5, 1, 5, 1);
        topTextBlock.SetValue(Grid.ColumnProperty, i + 1);
        topTextBlock.SetValue(Grid.RowProperty, 0);

        Matrix.Children.Add(topTextBlock);
        verticalBlocks.Add(topTextBlock);

        TextBlock botTextBlock = new TextBlock();
        botTextBlock.Tag = Node.Nodes[i];
        botTextBlock.IsHitTestVisible = gp.ShowLabels;
        botTextBlock.PreviewMouseMove += RowColumn_PreviewMouseMove;
        botTextBlock.Drop += RowColumn_Drop;
        botTextBlock.SnapsToDevicePixels = true;
        if (gp.ShowLabels)
        {
          botTextBlock.Text = Node.Nodes[i].Name;
        }
        botTextBlock.LayoutTransform = new RotateTransform(-90);
        botTextBlock.Padding = new Thickness(5, 1, 5, 1);
        botTextBlock.SetValue(Grid.ColumnProperty, i + 1);
        botTextBlock.SetValue(Grid.RowProperty, Node.Nodes.Count + 1);

        Matrix.Children.Add(botTextBlock);
      }


      foreach (VizEdge ve in Node.InnerConnections)
      {
        // Only edges with both ends inside the group are marked. Each edge is marked at (row,
        // column) and its mirror, so the matrix stays symmetric.
        if (Node.Nodes.Contains(ve.Head) && Node.Nodes.Contains(ve.Tail))
        {
          int row = Node.Nodes.IndexOf(ve.Head as SimpleNode);
          int column = Node.Nodes.IndexOf(ve.Tail as SimpleNode);
          CreateMark(row, column);
          CreateMark(column, row);

        }
      }

      // Measure and Arrange run here so DesiredSize and the label positions are known before the
      // presenter itself is laid out.
      Matrix.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
      Matrix.Arrange(new Rect(Matrix.DesiredSize));

      {
        // add a height for titles
        double titleHeight = 0;
        if (gp.ShowTitles)
        {
          titleHeight += 20;
        }

        // pour positionner noeud simple bord des matchs horizontaux
        Node.Size = new Size(Matrix.DesiredSize.Width + 14, Matrix.DesiredSize.Height + 14 + titleHeight);
        Node.NodesPosition.Clear();

        for (int i = 0; i < verticalBlocks.Count; i++)
        {
          Point p = horizontalBlocks[i].TranslatePoint(new Point(0, horizontalBlocks[i].ActualHeight / 2), Matrix);
          // Both X and Y get the row label's vertical centre, and Y is shifted by the title
          // height. For a row centred at 30 with titles on, this stores (37, 57).
          Node.NodesPosition.Add(new Point(p.Y + 7, p.Y + 7 + titleHeight));
        }

        OnPropertyChanged("Matrix");
        // Raising Pos makes the graph presenter invalidate its measure and redraw edges to the new
        // anchor points.
        Node.OnPropertyChanged("Pos");
      }

    }

    /// <summary>
    /// Create a mark to see that 2 nodes are connected
    /// </summary>
    /// <param name="_rowIndex"></param>
    /// <param name="_columnIndex"></param>
    private void CreateMark(int _rowIndex, int _columnIndex)
    {
      Border b = new Border();
      b.BorderThickness = new Thickness(0);
      b.SnapsToDevicePixels = true;
      b.Margin = new Thickness(0);
      b.BorderBrush = Brushes.Black;
      b.Background = Brushes.Aquamarine;
      b.VerticalAlignment = System.Windows.VerticalAlignment.Stretch;
      b.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
      b.SetValue(Grid.ColumnProperty, _columnIndex + 1);
      b.SetValue(Grid.RowProperty, _rowIndex + 1);
      Matrix.Children.Add(b);
    }

    /// <summary>
    /// Rebuild the matrix when the grouped nodes change
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Nodes_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      CreateMatrix();
    }

    /// <summary>
    /// property changed => invalidate measure
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void Node_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
      // Pos changes force the graph presenter to re-measure so the node is laid out again.
      if (e.PropertyName.Equals("Pos"))
      {
        gp.InvalidateMeasure();
      }

      if (e.PropertyName == "Title")
        OnPropertyChanged("Title");

    }
  }
}
