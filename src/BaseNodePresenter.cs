/*
 * Base WPF control for graph nodes that plays translate animations when its node raises an
 * animation event, then commits the result to the node model. initialiseHandler subscribes
 * Node_AnimationEvent to Data.AnimationEvent and records one handler per node name in static lists
 * shared by every presenter. Each event starts paired X and Y animations on a fresh
 * TranslateTransform, and TranslateAnimation_Completed waits for both to finish before moving the
 * node or merging it into a group. Subclasses supply Data and must call initialiseHandler.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Vis2NodeTrix
{
    public abstract class BaseNodePresenter : Control, INotifyPropertyChanged
    {
        # region Private Members

        protected GraphPresenter gp;

        /// <summary>
        /// Holds the same names as nameHandlerMap; the two lists are always added to together, so a
        /// name found here has a matching map entry.
        /// </summary>
        private static System.Collections.Generic.List<string> nodeNames = new System.Collections.Generic.List<string>();
        private static System.Collections.Generic.List<NameHandlerMap> nameHandlerMap = new System.Collections.Generic.List<NameHandlerMap>();
        private struct NameHandlerMap
        {
            public string name;
            public AnimationEventHandler handler;
        }

        /// <summary>
        /// Set when the first of the two axis animations completes; the second completion then
        /// commits the result.
        /// </summary>
        private bool translateAnimationFirstFinished;
        private Point animationEndPoint;
        private AnimationType curAnimationType;
        private GroupNode animationTargetGroup;

        #endregion

        #region Constructors
        public abstract BaseNode Data { get; }

        public BaseNodePresenter(GraphPresenter _gp)
        {
            gp = _gp;
        }

        #endregion
        #region Methods
        /// <summary>
        /// When the name is already recorded, its stored handler is unsubscribed from the current
        /// Data before the new one is added. This leaves one recorded handler per name across all
        /// presenters.
        /// </summary>
        protected void initialiseHandler()
        {
            if (nodeNames.Contains(Data.Name))
            {
                NameHandlerMap nhm = nameHandlerMap.First(x => x.name == Data.Name);
                nameHandlerMap.Remove(nhm);
                Data.AnimationEvent -= nhm.handler;
                AnimationEventHandler animationEventHandler = new AnimationEventHandler(Node_AnimationEvent);
                Data.AnimationEvent += animationEventHandler;
                nhm.handler = animationEventHandler;
                nameHandlerMap.Add(nhm);
            }
            else
            {
                AnimationEventHandler animationEventHandler = new AnimationEventHandler(Node_AnimationEvent);
                Data.AnimationEvent += animationEventHandler;
                NameHandlerMap nhm = new NameHandlerMap();
                nhm.name = Data.Name;
                nhm.handler = animationEventHandler;
                nodeNames.Add(Data.Name);
                nameHandlerMap.Add(nhm);
            }
        }
        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string _property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(_property));
            }
        }

        #endregion

        private void Node_AnimationEvent(object sender, AnimationEventArgs e)
        {
            // Values are X and Y offsets relative to the current position. With Pos (10,20) and
            // Values (5,-3), the end point is (15,17) and the transform animates from 0 to 5 and
            // from 0 to -3.
            if (e.Type == AnimationType.TRANSLATE_FROM_MATRIX && e.Values.Length == 2)
            {
                // A fresh transform starts at zero offset, so the animation is drawn relative to
                // Data.Pos without changing it.
                RenderTransform = new TranslateTransform();
                curAnimationType = e.Type;
                translateAnimationFirstFinished = false;
                animationEndPoint = new Point(Data.Pos.X + e.Values[0],
                    Data.Pos.Y + e.Values[1]);
                Data.IsAnimating = true;

                ElasticEase elasticEase = new ElasticEase();
                elasticEase.EasingMode = EasingMode.EaseOut;
                elasticEase.Oscillations = 3;
                elasticEase.Springiness = 7;

                DoubleAnimation AniX = new DoubleAnimation();
                AniX.From = 0;
                AniX.To = e.Values[0];
                AniX.Duration = new Duration(TimeSpan.FromSeconds(1.5));
                AniX.EasingFunction = elasticEase;
                AniX.Completed += TranslateAnimation_Completed;

                DoubleAnimation AniY = new DoubleAnimation();
                AniY.From = 0;
                AniY.To = e.Values[1];
                AniY.Duration = new Duration(TimeSpan.FromSeconds(1.5));
                AniY.Completed += TranslateAnimation_Completed;
                AniY.EasingFunction = elasticEase;

                RenderTransform.BeginAnimation(TranslateTransform.XProperty, AniX);
                RenderTransform.BeginAnimation(TranslateTransform.YProperty, AniY);
            }

            // Here Values are an absolute target, so offsets are target minus position. With Pos
            // (40,40) and target (100,60), X runs to 60 and Y runs to 20.
            if (e.Type == AnimationType.TRANSLATE_TO_MATRIX && e.Values.Length == 2 && e.Data is GroupNode)
            {
                RenderTransform = new TranslateTransform();
                curAnimationType = e.Type;
                animationTargetGroup = e.Data as GroupNode;
                Data.IsAnimating = true;

                PowerEase pe = new PowerEase();
                pe.EasingMode = EasingMode.EaseIn;
                pe.Power = 5.5;

                DoubleAnimation AniX = new DoubleAnimation();
                AniX.From = 0;
                AniX.To = e.Values[0] - Data.Pos.X;
                AniX.Duration = new Duration(TimeSpan.FromSeconds(1.5));
                AniX.EasingFunction = pe;
                AniX.Completed += TranslateAnimation_Completed;

                DoubleAnimation AniY = new DoubleAnimation();
                AniY.From = 0;
                AniY.To = e.Values[1] - Data.Pos.Y;
                AniY.Duration = new Duration(TimeSpan.FromSeconds(1.5));
                AniY.Completed += TranslateAnimation_Completed;
                AniY.EasingFunction = pe;

                RenderTransform.BeginAnimation(TranslateTransform.XProperty, AniX);
                RenderTransform.BeginAnimation(TranslateTransform.YProperty, AniY);
            }
        }

        /// <summary>
        /// Runs once per axis animation. Both animations share one handler and one flag, so only
        /// the second completion acts.
        /// </summary>
        private void TranslateAnimation_Completed(object sender, EventArgs e)
        {
            if (curAnimationType == AnimationType.TRANSLATE_FROM_MATRIX)
            {
                if (translateAnimationFirstFinished)
                {
                    // The end point is stored in the model and the offset cleared together;
                    // keeping the offset would draw the node displaced by it twice.
                    Data.Pos = animationEndPoint;
                    RenderTransform = Transform.Identity;
                    translateAnimationFirstFinished = false;
                    // Resetting to NONE here also stops the TRANSLATE_TO_MATRIX block below from
                    // running on this call.
                    curAnimationType = AnimationType.NONE;
                    Data.IsAnimating = false;
                }
                else
                {
                    translateAnimationFirstFinished = true;
                }
            }

            if (curAnimationType == AnimationType.TRANSLATE_TO_MATRIX)
            {
                if (translateAnimationFirstFinished)
                {
                    // The target group is added to the graph on first use, so later merges into it
                    // do not add it twice.
                    if (!gp.Nodes.Contains(animationTargetGroup))
                    {
                        gp.Nodes.Add(animationTargetGroup);
                    }
                    if (Data is SimpleNode)
                    {
                        animationTargetGroup.AddNode(Data as SimpleNode);
                    }
                    else
                    {
                        GroupNode groupNode = Data as GroupNode;
                        // Takes the first child until none remain, moving each into the target
                        // group. This avoids changing the collection while enumerating it.
                        while (groupNode.Nodes.Count > 0)
                        {
                            SimpleNode node = groupNode.Nodes.ElementAt(0);
                            groupNode.RemoveNode(node);
                            animationTargetGroup.AddNode(node);
                        }
                    }
                    // The presenter's own node leaves the graph once its content lives in the
                    // target group.
                    gp.Nodes.Remove(Data);
                    translateAnimationFirstFinished = false;
                    curAnimationType = AnimationType.NONE;
                    Data.IsAnimating = false;
                }
                else
                {
                    translateAnimationFirstFinished = true;
                }
            }
        }
    }
}
