using System;
using System.Collections.Generic;
using System.Linq;
using GraphVizNet;
using System.ComponentModel;
using System.Windows;

namespace Vis2NodeTrix
{
    /// <summary>
    /// Abstract class that extends the class VizNode from the GraphVizNet library with the OnPropertyChanged method of WPF
    /// </summary>
    public abstract class BaseNode : VizNode, INotifyPropertyChanged
    {
        /// <summary>
        /// Boolean value set to True if the node is currently being aniamted, and false otherwise
        /// </summary>
        private bool isAnimating = false;

        /// <summary>
        /// Position the node on the canvas
        /// </summary>
        public new Point Pos
        {
            get { return base.Pos; }
            set
            {
                // Writes straight to the VizNode position and then raises "Pos", so bound views
                // redraw and read the value already stored.
                base.Pos = value;
                OnPropertyChanged("Pos");
            }
        }

        /// <summary>
        /// Position the node on the canvas, without updating the view
        /// </summary>
        public Point PosNoEvent
        {
            // Shares the storage of Pos but raises no event. Arrange uses it to shift nodes
            // without starting a new layout pass from inside the current one.
            get { return base.Pos; }
            set { base.Pos = value; }
        }

        /// <summary>
        /// Getter and setter for isAnimating variable
        /// </summary>
        public bool IsAnimating
        {
            get { return isAnimating; }
            set
            {
                isAnimating = value;
                OnPropertyChanged("IsAnimating");
            }
        }

        /// <summary>
        /// List of the edges of this node
        /// </summary>
        public abstract List<VizEdge> Connections { get; }

        /// <summary>
        /// Calculates the point on the surface of the node that is the source for the edge
        /// </summary>
        public abstract Point PointOnBox(VizEdge _edge);



        /// <summary>
        /// Method to trigger an animation
        /// </summary>
        /// <param name="type">type of the animation</param>
        /// <param name="values">new value for the node</param>
        /// <param name="data">object transferred to the animation</param>
        public void OnAnimation(AnimationType type, double[] values, object data)
        {
            // Handlers are optional. With no subscriber, the animation request is dropped without
            // error.
            if (AnimationEvent != null)
            {
                AnimationEvent(this, new AnimationEventArgs(type, values, data));
            }
        }

        /// <summary>
        /// Event that is thrown when an animation must be triggered
        /// </summary>
        public event AnimationEventHandler AnimationEvent;

        /// <summary>
        /// Notifies the listeners that a property of this node has changed
        /// </summary>
        /// <param name="_property">name of the changed property</param>
        public void OnPropertyChanged(string _property)
        {
            // Copies nothing before the null check, so this assumes handlers are added and removed
            // on the UI thread only.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(_property));
            }
        }

        /// <summary>
        /// WPF interface for updating the content of relevant objects on change of View model
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
