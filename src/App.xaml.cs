/*
 * Creates the single Nodes list with workers enabled, loads its setups when the app launches, then
 * opens a titled window whose frame shows NodesPage.
 */
using AsystentDrukowania.Models;
using AsystentDrukowania.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace AsystentDrukowania
{
    public partial class App : Application
    {
        // The one list of setups; each loaded setup runs its worker.
        public static Nodes GetNodes { get; } = new Nodes(startWorker: true);

        /// <summary>
        /// Held in a field so the window stays referenced after OnLaunched returns.
        /// </summary>
        private Window? window;

        public App()
        {
            this.InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs args)
        {
            GetNodes.LoadNodes();

            Frame frame = new();
            frame.Navigate(typeof(NodesPage));
            window = new Window { Title = "Asystent Drukowania", Content = frame };
            window.Activate();
        }
    }
}
