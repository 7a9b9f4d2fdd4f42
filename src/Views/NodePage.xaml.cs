/*
 * Reads a node id from the navigation parameter, then on button click builds a Node from that id
 * and passes it to the shared Form for authentication. Only when Form reports success and there is
 * a page to return to does it reload that node through App.GetNodes and navigate back.
 */
using AsystentDrukowania.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace AsystentDrukowania.Views
{
    public sealed partial class NodePage : Page
    {
        /// <summary>
        /// Set only in OnNavigatedTo, so it stays 0 when no parameter is passed.
        /// </summary>
        private int nodeId { get; set; }
        private AuthCode Form = new();
        public NodePage()
        {
            this.InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            if (e.Parameter != null)
            {
                if (e.Parameter.ToString() is string stId)
                {
                    // A parameter whose text is not an integer makes int.Parse throw
                    // FormatException here.
                    nodeId = int.Parse(stId);
                }
            }
            base.OnNavigatedTo(e);
        }

        private async void AuthButton_Click(object sender, RoutedEventArgs e)
        {
            Node node = new(nodeId, false);
            await Form.AuthAsync(node);

            // If either check fails, the page stays open and nothing is reloaded.
            if (Form.IsAuthenticated && Frame.CanGoBack)
            {
                App.GetNodes.LoadNode(nodeId);
                Frame.GoBack();
            }
        }
    }
}
