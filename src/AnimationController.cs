using System;
using GraphVizNet;
using System.Windows.Media.Animation;
using System.Windows;

namespace Vis2NodeTrix
{
  /// <summary>
  /// Type of animation possible in Vis2NodeTrix
  /// </summary>
  public enum AnimationType
  {
    /// <summary>
    /// The numeric values are explicit, so code that stores or compares them as integers keeps
    /// working if the list is reordered.
    /// </summary>
    TRANSLATE_TO_MATRIX = 0, TRANSLATE_FROM_MATRIX = 1, ROTATE = 2, SCALE = 3, NONE=4
  }

  /// <summary>
  /// Each time an animation finish a OnUpdatedNode event is called
  /// This class is the argument of this event.
  /// </summary>
  public class AnimationEventArgs : EventArgs
  {
    /// <summary>
    /// Initialise type of animation
    /// </summary>
    public AnimationType Type { get; internal set; }

    /// <summary>
    /// Initialise animation values, e.g pos (X,Y)
    /// </summary>
    public double[] Values { get; internal set; }

    /// <summary>
    /// User data to add to AnimationEventArgs
    /// </summary>
    public object Data{ get; internal set; }

    /// <summary>
    /// AnimationEventArg constructor
    /// </summary>
    /// <param name="type">type of animation</param>
    /// <param name="values">animation values</param>
    /// <param name="data">user data</param>
    public AnimationEventArgs(AnimationType type, double[] values, object data)
    {
      // Values carries the animation parameters. The explode step passes an X, Y offset under
      // TRANSLATE_FROM_MATRIX.
      Type = type; Values = values; Data = data;
    }
  }

  /// <summary>
  /// Delegate to animation event (OnAnimation)
  /// </summary>
  /// <param name="sender"></param>
  /// <param name="e"></param>
  public delegate void AnimationEventHandler(object sender, AnimationEventArgs e);
}
