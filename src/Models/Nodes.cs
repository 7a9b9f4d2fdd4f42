/*
 * Keeps an observable list of nodes, one per "<id>_config.json" file found in the LocalFolder
 * root. LoadNodes stops and clears the current nodes, then scans the folder. Each matching file
 * name is parsed to an id and handed to LoadNode, which keeps only nodes whose config loaded.
 * setIsWorking and setProcessing find a node by ConfigId and update its bindable properties.
 */
using System.Collections.ObjectModel;
using Microsoft.UI.Xaml;
using Windows.Storage;

namespace AsystentDrukowania.Models
{
    public class Nodes
    {
        private bool StartWorker;

        public ObservableCollection<Node> Items { get; set; } = new ObservableCollection<Node>();

        private StorageFolder Folder = ApplicationData.Current.LocalFolder;

        public Nodes(bool startWorker = false)
        {
            StartWorker = startWorker;
        }

        /// <summary>
        /// Returns void, so callers can't await it; Items fills gradually as each LoadNode
        /// finishes.
        /// </summary>
        public async void LoadNodes()
        {
            // A running worker keeps its setup alive, so the finalizer can't end it: each dropped
            // setup is told to stop here.
            foreach (var node in Items) node.IsDone = true;
            Items.Clear();
            await GetFilesInFolderAsync();
        }

        public void setIsWorking(int configId, bool isWorking)
        {
            // Takes the first node with that id; an unknown id is ignored.
            var node = Items.Where(node => node.ConfigId == configId).FirstOrDefault();

            if (node is null)
                return;

            node.Status = isWorking;
        }

        public void setProcessing(int configId, bool value)
        {
            var node = Items.Where(node => node.ConfigId == configId).FirstOrDefault();

            if (node is null)
                return;

            node.Processing = value;
        }

        private async Task GetFilesInFolderAsync()
        {
            var items = await Folder.GetItemsAsync();

            foreach (var item in items)
            {
                // Sprawdzamy, czy element to plik oraz czy plik jest typu JSON
                if (item.IsOfType(StorageItemTypes.File) && item.Name.EndsWith("_config.json"))
                {
                    // The id is the text before the first underscore, e.g. "12_config.json" gives
                    // 12. A non-numeric prefix such as "abc_config.json" makes int.Parse throw
                    // FormatException.
                    var nameParts = item.Name.Split('_');
                    // Not awaited, so nodes load concurrently and their order in Items follows
                    // completion, not folder order.
                    LoadNode(int.Parse(nameParts[0]));
                }
            }
        }

        public async void LoadNode(int configId)
        {
            Node node = new Node(configId, StartWorker);
            await node.Load();

            // A node whose config failed to load is dropped, though its constructor has already
            // created its folders.
            if (node.IsLoaded) Items.Add(node);
        }
    }
}
