/*
 * Lists the app-wide Nodes collection and shows background activity from the static Node events,
 * posting each change to this page's UI thread through DispatcherQueue before updating the shared
 * Nodes object. The new-node button takes the lowest free config id from 0 to 9 and opens NodePage
 * with it as a string.
 */
using AsystentDrukowania.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace AsystentDrukowania.Views
{
    public sealed partial class NodesPage : Page
    {
        private Nodes nodes;
        public NodesPage()
        {
            nodes = App.GetNodes;
            // One cached page for every visit, so the static events below gain no second handler.
            NavigationCacheMode = NavigationCacheMode.Required;
            Node.SetWorkingHandler += SetIsWorking;
            Node.ProcessingIndicator += ProcessingIndicator;
            this.InitializeComponent();
        }
        ~NodesPage()
        {
            Node.SetWorkingHandler -= SetIsWorking;
            Node.ProcessingIndicator -= ProcessingIndicator;
        }
        void SetIsWorking(int configId, bool isWorking)
        {
            // Posted to the dispatcher so the Nodes update runs on the UI thread, whatever thread
            // raised the event.
            DispatcherQueue.TryEnqueue(() => nodes.setIsWorking(configId, isWorking));
        }
        void ProcessingIndicator(int configId)
        {
            // Sets the processing flag, waits two seconds, then clears it; both updates go through
            // the UI thread.
            Task.Run(async () =>
            {
                DispatcherQueue.TryEnqueue(() => nodes.setProcessing(configId, true));
                await Task.Delay(2000);
                DispatcherQueue.TryEnqueue(() => nodes.setProcessing(configId, false));
            });
        }
        private void NewNodeButton_Click(object sender, RoutedEventArgs e)
        {
            var id = -1;
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    // Single throws when no item, or more than one, has this id, so the catch
                    // takes i; for ids 0, 1 and 3 the result is 2.
                    nodes.Items.Single(el => el.ConfigId == i);
                }
                catch
                {
                    id = i;
                    break;
                }
            }
            // All ten ids are taken, so the page stays where it is.
            if(id == -1) {
                return;
            }
            Frame.Navigate(typeof(NodePage), id.ToString());
        }
    }
}
