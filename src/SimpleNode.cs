using System;
using System.Collections.Generic;
using GraphVizNet;
using System.Windows;

namespace Vis2NodeTrix {
  public class SimpleNode : BaseNode {

    public SimpleNode() {
      connections = new List<VizEdge>();
      Size = new Size(80, 30);
      IsAnimating = false;
    }

    /// <summary>
    /// Adds the edge to both nodes' connection lists; the reverse call passes _noCall true so it
    /// does not recurse back. A new edge has this node as head.
    /// </summary>
    public void AddOriginalNode(SimpleNode _node, VizEdge _edge = null, bool _noCall = false) {
      VizEdge edge = _edge;
      if (edge == null) {
        edge = new VizEdge();
        edge.Head = this;
        edge.Tail = _node;
      }
      this.connections.Add(edge);
      if (!_noCall) {
        _node.AddOriginalNode(this, edge, _noCall: true);
      }
    }

    #region Properties
    public GroupNode ParentNode {
      get {
        return this.parentNode;
      }
      set {
        // Raised before the assignment, so listeners still see the old group and can unsubscribe
        // from it. Both events fire even when the value is unchanged.
        this.OnPropertyChanged("BeforeParentNode");
        parentNode = value;
        this.OnPropertyChanged("ParentNode");
      }
    }

    public bool IsGrouped {
      get {
        return ParentNode != null;
      }
    }

    public override List<VizEdge> Connections {
      get {
        return this.connections;
      }
    }
    #endregion

    // Calculates the point to draw arrows on the node box.
    public override Point PointOnBox(VizEdge _edge) {

      BaseNode head = _edge.Head as BaseNode;
      if ((_edge.Head as SimpleNode).IsGrouped) {
        head = (_edge.Head as SimpleNode).ParentNode;
      }

      BaseNode tail = _edge.Tail as BaseNode;
      if ((_edge.Tail as SimpleNode).IsGrouped) {
        tail = (_edge.Tail as SimpleNode).ParentNode;
      }

      // The exit direction weights the neighbouring curve point four to one over the centre line.
      // Each side skips its own end point: the head reads Points[1] and the tail the second to
      // last, so at least two points are required. A normalized zero vector is NaN, hence the
      // zeroing.
      Vector v;
      if (tail == this) {
        Vector lastPoint = tail.Pos - _edge.Points[_edge.Points.Count - 2];
        Vector translationVec = tail.Pos - head.Pos;
        lastPoint.Normalize();
        translationVec.Normalize();
        if (Double.IsNaN(lastPoint.X)) lastPoint.X = 0;
        if (Double.IsNaN(lastPoint.Y)) lastPoint.Y = 0;
        v = lastPoint * 4 + translationVec;
      } else {
        Vector lastPoint = head.Pos - _edge.Points[1];
        Vector translationVec = head.Pos - tail.Pos;
        lastPoint.Normalize();
        translationVec.Normalize();
        if (Double.IsNaN(lastPoint.X)) lastPoint.X = 0;
        if (Double.IsNaN(lastPoint.Y)) lastPoint.Y = 0;
        v = lastPoint * 4 + translationVec;
      }

      v.Normalize();

      // Distances along v to the box edges; the smaller is where the ray leaves, plus a gap of 5.
      // For an 80x30 box and v=(1,0), lambdaX is 40, giving Pos-(45,0).
      double lambdaX = double.PositiveInfinity;
      double lambdaY = double.PositiveInfinity;

      if (v.Y != 0) {
        lambdaY = Size.Height / 2 / v.Y;
      }

      if (v.X != 0) {
        lambdaX = Size.Width / 2 / v.X;
      }

      if (Math.Abs(lambdaX) < Math.Abs(lambdaY)) {
        return Pos - v * (Math.Abs(lambdaX) + 5);
      } else {
        return Pos - v * (Math.Abs(lambdaY) + 5);
      }
    }

    private List<VizEdge> connections;
    private GroupNode parentNode;
  }
}
