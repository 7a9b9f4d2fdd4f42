// On Windows the XAML compiler writes InitializeComponent from App.xaml and the pages' .xaml;
// these empty ones let the window's C# compile in this test build, where it isn't run.
namespace AsystentDrukowania
{
    public partial class App
    {
        private void InitializeComponent() { }
    }
}

namespace AsystentDrukowania.Views
{
    public sealed partial class NodesPage
    {
        private void InitializeComponent() { }
    }

    public sealed partial class NodePage
    {
        private void InitializeComponent() { }
    }
}
