using System.Windows;

namespace Vis2NodeTrix {
    public partial class App : Application {
    }
}
