/*
 * Draws one graph edge as an open bezier path between two node boxes and keeps it current as those
 * nodes move, regroup or animate. The constructor subscribes to both end nodes and to any group
 * they belong to. The handler sends position and grouping changes into UpdateLine, which rescales
 * the stored curve points, snaps the ends to the box borders, drops interior points hidden inside
 * a box, and rebuilds EdgeGeometry. The field currentLength carries the head-minus-tail vector
 * between calls, so each rescale is relative to the previous one. RemoveMyHandler detaches these
 * subscriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GraphVizNet;
using System.Windows.Media.Effects;

namespace Vis2NodeTrix {
  class EdgePresenter : Control, INotifyPropertyChanged {
    static EdgePresenter() {
      DefaultStyleKeyProperty.OverrideMetadata(typeof(EdgePresenter), new FrameworkPropertyMetadata(typeof(EdgePresenter)));
    }

    /// <summary>
    /// Head and tail are cast to SimpleNode, so an edge with ends of any other node type throws
    /// here. Grouped ends are also watched through their group, because the drawn end then follows
    /// the group box.
    /// </summary>
    public EdgePresenter(VizEdge edge) {
      this.Edge = edge;
      ((SimpleNode)edge.Head).PropertyChanged += new PropertyChangedEventHandler(EdgePresenter_PropertyChanged);
      ((SimpleNode)edge.Tail).PropertyChanged += new PropertyChangedEventHandler(EdgePresenter_PropertyChanged);

      if (((SimpleNode)edge.Head).IsGrouped) {
        ((SimpleNode)edge.Head).ParentNode.PropertyChanged += new PropertyChangedEventHandler(EdgePresenter_PropertyChanged);
      }
      if (((SimpleNode)edge.Tail).IsGrouped) {
        ((SimpleNode)edge.Tail).ParentNode.PropertyChanged += new PropertyChangedEventHandler(EdgePresenter_PropertyChanged);
      }

      currentLength = HeadNode.Pos - TailNode.Pos;

      // With no stored points, four are seeded evenly from the tail position; for a span of 90
      // they lie at 0, 30, 60 and 90, giving one cubic segment whose first and last points are
      // then overwritten by box points.
      if (edge.Points.Count == 0) {
        for (double i = 0; i < 4; i++) {
          edge.Points.Add(Edge.Tail.Pos + currentLength * i / 3.0);
        }
      }

      DoBoundingBoxCorrection();
    }

    /// <summary>
    /// Unsubscribing with a fresh delegate works because delegates compare by target and method.
    /// </summary>
    public void RemoveMyHandler() {
      ((SimpleNode)Edge.Head).PropertyChanged -= EdgePresenter_PropertyChanged;
      ((SimpleNode)Edge.Tail).PropertyChanged -= EdgePresenter_PropertyChanged;

      if (((SimpleNode)Edge.Head).IsGrouped) {
        ((SimpleNode)Edge.Head).ParentNode.PropertyChanged -= EdgePresenter_PropertyChanged;
      }
      if (((SimpleNode)Edge.Tail).IsGrouped) {
        ((SimpleNode)Edge.Tail).ParentNode.PropertyChanged -= EdgePresenter_PropertyChanged;
      }
    }

    public void UpdateCurrentLength() {
      currentLength = HeadNode.Pos - TailNode.Pos;
    }

    public void UpdateLine(Object sender) {
      Vector newLength = HeadNode.Pos - TailNode.Pos;

      // An axis-aligned overlap test of the two boxes centred on their positions; an edge between
      // overlapping boxes has no visible span and is hidden.
      if (Math.Abs(newLength.X) < (HeadNode.Size.Width + TailNode.Size.Width) / 2
        && Math.Abs(newLength.Y) < (HeadNode.Size.Height + TailNode.Size.Height) / 2) {
        Visibility = Visibility.Hidden;
      } else {
        Visibility = Visibility.Visible;
      }

      if (newLength != currentLength) {
        // Each axis scales by new span over old: going from 100 to 150 gives 1.5, so a point 40
        // from the anchor moves to 60. An old span of at most one unit uses the new span itself,
        // and factors within 0.01 are clamped to ±0.01, while zero stays zero since Math.Sign(0)
        // is 0.
        double translationFactorX = newLength.X / currentLength.X;
        if (Math.Abs(currentLength.X) <= 1) translationFactorX = newLength.X;
        if (Math.Abs(translationFactorX) <= 0.01) translationFactorX = 0.01 * Math.Sign(translationFactorX);
        
        double translationFactorY = newLength.Y / currentLength.Y;
        if (Math.Abs(currentLength.Y) <= 1) translationFactorY = newLength.Y;
        if (Math.Abs(translationFactorY) <= 0.01) translationFactorY = 0.01 * Math.Sign(translationFactorY);

        // Scaling around the end that did not move keeps that end fixed while the curve stretches
        // toward the moved node.
        Point head = HeadNode.Pos;
        if (sender == HeadNode) {
          head = TailNode.Pos;
        }

        for (int i = 0; i < Edge.Points.Count; i++) {
          Vector difference = Edge.Points[i] - head;
          // A point level with the anchor on an axis can't be scaled away from it, so it gets an
          // offset of i/Count times the factor; a NaN factor leaves that axis unchanged.
          if (Math.Abs(difference.X) <= 0.000001 && !double.IsNaN(translationFactorX)) {
            difference.X = ((double)i / (double)Edge.Points.Count) * translationFactorX;
          }else if (!double.IsNaN(translationFactorX)){
            difference.X = difference.X * translationFactorX;
          }
          if (Math.Abs(difference.Y) <= 0.000001 && !double.IsNaN(translationFactorY)) {
            difference.Y = ((double)i / (double)Edge.Points.Count) * translationFactorY;
          } else if (!double.IsNaN(translationFactorY)){
            difference.Y = difference.Y * translationFactorY;
          }

          Edge.Points[i] = difference + head;
        }

        currentLength = newLength;
      }

      DoBoundingBoxCorrection();
      MakeGeometry();
    }

    /// <summary>
    /// The drawn end is the group box when the node is grouped, otherwise the node itself; TailNode
    /// works the same way.
    /// </summary>
    private BaseNode HeadNode {
      get {
        if (((SimpleNode)Edge.Head).IsGrouped) {
          return ((SimpleNode)Edge.Head).ParentNode;
        } else {
          return (BaseNode)Edge.Head;
        }
      }
    }

    private BaseNode TailNode {
      get {
        if (((SimpleNode)Edge.Tail).IsGrouped) {
          return ((SimpleNode)Edge.Tail).ParentNode;
        } else {
          return (BaseNode)Edge.Tail;
        }
      }
    }

    /// <summary>
    /// PointOnBox reads the point beside each end, so at least two points are needed. After the
    /// ends move to the box borders, interior points inside either box are removed, with i stepped
    /// back so the point shifted into slot i is also checked.
    /// </summary>
    public void DoBoundingBoxCorrection() {
      if (Edge.Points.Count >= 2) {
        Edge.Points[0] = HeadNode.PointOnBox(Edge);
        Edge.Points[Edge.Points.Count - 1] = TailNode.PointOnBox(Edge);

        for (int i = 1; i < Edge.Points.Count - 1; i++) {
          if (Math.Abs(TailNode.Pos.X - Edge.Points[i].X) < TailNode.Size.Width / 2.0 && Math.Abs(TailNode.Pos.Y - Edge.Points[i].Y) < TailNode.Size.Height / 2.0) {
            Edge.Points.RemoveAt(i);
            i--;
          }
        }

        for (int i = 1; i < Edge.Points.Count - 1; i++) {
          if (Math.Abs(HeadNode.Pos.X - Edge.Points[i].X) < HeadNode.Size.Width / 2.0 && Math.Abs(HeadNode.Pos.Y - Edge.Points[i].Y) < HeadNode.Size.Height / 2.0) {
            Edge.Points.RemoveAt(i);
            i--;
          }
        }
      }    
    }

    /// <summary>
    /// A Pos change counts only from a drawn end, so a grouped member moving inside its group is
    /// ignored. BeforeParentNode arrives before the new group is set, letting the old group's
    /// subscription be dropped; ParentNode then subscribes to the new group and redraws. The edge
    /// is hidden while either end animates.
    /// </summary>
    private void EdgePresenter_PropertyChanged(Object sender, PropertyChangedEventArgs e) {
      if (e.PropertyName == "Pos") {
        if (sender == HeadNode || sender == TailNode) {
          UpdateLine(sender);
        }
      } else if (e.PropertyName == "BeforeParentNode") {
        SimpleNode node = sender as SimpleNode;
        if (node.IsGrouped) {
          node.ParentNode.PropertyChanged -= new PropertyChangedEventHandler(EdgePresenter_PropertyChanged);
        }
      } else if (e.PropertyName == "ParentNode") {
        SimpleNode node = sender as SimpleNode;
        if (node.IsGrouped) {
          node.ParentNode.PropertyChanged += new PropertyChangedEventHandler(EdgePresenter_PropertyChanged);
        }
        UpdateLine(sender);
      } else if (e.PropertyName == "IsAnimating") {
        bool check = !((SimpleNode)Edge.Head).IsAnimating && !((SimpleNode)Edge.Tail).IsAnimating;
        if (check) {
          Visibility = System.Windows.Visibility.Visible;
        } else {
          Visibility = System.Windows.Visibility.Hidden;
        }
      }
    }

    public VizEdge Edge {
      get { return (VizEdge)GetValue(EdgeProperty); }
      set { SetValue(EdgeProperty, value); }
    }

    public static readonly DependencyProperty EdgeProperty =
        DependencyProperty.Register("Edge",  typeof(VizEdge),  typeof(EdgePresenter), new UIPropertyMetadata(null));

    #region EdgeGeometry
    public StreamGeometry EdgeGeometry {
      get { return (StreamGeometry)GetValue(EdgeGeometryProperty); }
      set { SetValue(EdgeGeometryProperty, value); }
    }

    public static readonly DependencyProperty EdgeGeometryProperty =
        DependencyProperty.Register("EdgeGeometry", typeof(StreamGeometry), typeof(EdgePresenter), new UIPropertyMetadata(null));

    internal void MakeGeometry() {
      if (Edge.Points.Count > 0) {
        StreamGeometry streamGeometry = new StreamGeometry();
        StreamGeometryContext ctx = streamGeometry.Open();
        ctx.BeginFigure(Edge.Points[0], false, false);

        List<Point> remaining = new List<Point>(from p in Edge.Points where p != Edge.Points[0] select p);

        // PolyBezierTo takes points in threes, and every point equal to the first has already been
        // dropped. Four remaining points a,b,c,d become a,b,c,d,d,d; five, a,b,c,d,e, become
        // a,b,c,d,d,e, so the last segment still ends on the last point.
        if (remaining.Count % 3 == 1) {
          remaining.Add(remaining[remaining.Count - 1]);
          remaining.Add(remaining[remaining.Count - 2]);
        } else if (remaining.Count % 3 == 2) {
          remaining.Insert(remaining.Count - 2, remaining[remaining.Count - 2]);
        }
        ctx.PolyBezierTo(remaining.ToList(), true, false);
        
        ctx.Close();
        streamGeometry.Freeze();
        EdgeGeometry = streamGeometry;
      }
    }
    #endregion



    #region INotifyPropertyChanged Members
    public event PropertyChangedEventHandler PropertyChanged;

    protected virtual void OnPropertyChanged(string _property) {
      if (PropertyChanged != null) {
        PropertyChanged(this, new PropertyChangedEventArgs(_property));
      }
    }
    #endregion

    /// <summary>
    /// The head-minus-tail vector at the last rescale or UpdateCurrentLength call.
    /// </summary>
    Vector currentLength;
  }
}
