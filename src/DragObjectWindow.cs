using System.Windows;

namespace Vis2NodeTrix
{
    /// <summary>
    /// Window that shows a row or column label under the cursor while it is dragged
    /// </summary>
    public class DragObjectWindow : Window
    {
    }
}
