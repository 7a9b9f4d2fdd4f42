/*
 * Manages one numbered configuration and its optional background connection loop. The constructor
 * makes sure a LocalFolder subfolder named after the id exists, along with a "files" folder inside
 * it. Load reads "<id>_config.json" from the LocalFolder root into Config and, when StartWorker is
 * set, starts WorkerAsync on the thread pool. Every five seconds the worker creates a SolverexAPI
 * from the loaded Config, calls Init once, then checks IsWorking on later passes. Any failure
 * unhooks and drops that instance, and the next pass builds a new one. The static events report
 * working state and processing activity by ConfigId until IsDone is set.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;

namespace AsystentDrukowania.Models
{
    public partial class Node : ObservableObject
    {
        /// <summary>
        /// The id names both the subfolder and the config file prefix; for example, id 3 gives
        /// folder "3" and file "3_config.json".
        /// </summary>
        public int ConfigId = 0;

        private Task? Worker;
        /// <summary>
        /// Controls both whether the file logger is initialized and whether Load starts the worker.
        /// </summary>
        private bool StartWorker;

        [ObservableProperty]
        public partial bool Status { get; set; } = false;

        [ObservableProperty]
        public partial bool Processing { get; set; } = false;

        public bool IsLoaded { get; private set; } = false;
        /// <summary>
        /// Stop flag for the worker loop. It is only checked between five-second delays, so setting
        /// it ends the loop after the current wait.
        /// </summary>
        public bool IsDone { get; set; } = false;

        // Send to AppWindow
        public static event Action<int /* ConfigID */, bool /* isWorking */>? SetWorkingHandler;
        public static event Action<int /* ConfigID */>? ProcessingIndicator;

        //Save config
        public StorageFolder storageFolder = ApplicationData.Current.LocalFolder;

        public ConfigNode Config = new ConfigNode();
        /// <summary>
        /// The constructor replaces this with the id-prefixed name. The file lives in the
        /// LocalFolder root, not in the id subfolder.
        /// </summary>
        public string ConfigFilename { get; private set; } = "config.json";

        private FileLogger Logger = new FileLogger();


        public Node(int id, bool startWorker)
        {
            ConfigId = id;
            StartWorker = startWorker;

            // Blocks the calling thread until the folder exists, because the logger is initialized
            // with it on the next line.
            var folder = storageFolder.CreateFolderAsync(ConfigId.ToString(), CreationCollisionOption.OpenIfExists).AsTask().Result;

            if (startWorker) Logger.Initialize(folder);

            // Not awaited, so the "files" folder may still be in creation when the constructor
            // returns.
            folder.CreateFolderAsync("files", CreationCollisionOption.OpenIfExists).AsTask();

            ConfigFilename = ConfigId.ToString() + "_config.json";
        }

        ~Node()
        {
            IsDone = true;
        }

        /// <summary>
        /// A missing file, malformed JSON or JSON that deserializes to null leaves IsLoaded false
        /// and starts no worker.
        /// </summary>
        public async Task Load()
        {
            // Sprawdzenie plikow konfiguracyjnych
            var configFile = await storageFolder.TryGetItemAsync(ConfigFilename);
            // TryGetItemAsync gives null when nothing has that name; null or a folder fails this
            // pattern and Load does nothing.
            if (configFile is StorageFile fileConfig)
            {
                // Odczyt pliku
                string fileContent = await FileIO.ReadTextAsync(fileConfig);

                ConfigNode? loadedConfig;
                try
                {
                    loadedConfig = JsonSerializer.Deserialize<ConfigNode>(fileContent);
                }
                catch (JsonException)
                {
                    // Config keeps its previous value on malformed JSON.
                    return;
                }
                if (loadedConfig is not null)
                {
                    Config = loadedConfig;
                    IsLoaded = true;

                    // Start

                    if (StartWorker)
                    {
                        // Load returns without waiting; the worker runs independently until IsDone
                        // is set.
                        Worker = Task.Run(() => WorkerAsync());
                    }
                }
            }

        }

        /// <summary>
        /// Writes the raw string unchecked; Config in memory stays as it was until the next Load.
        /// </summary>
        public async Task SaveConfig(string configData)
        {
            var configFile = await storageFolder.TryGetItemAsync(ConfigFilename);
            if (configFile is not StorageFile fileConfig)
            {
                fileConfig = await storageFolder.CreateFileAsync(ConfigFilename, CreationCollisionOption.ReplaceExisting);
            }
            // Replaces the whole file content.
            await FileIO.WriteTextAsync(fileConfig, configData);
        }

        public string StatusLabel(bool value) => value ? "Połączenie aktywne" : "Brak połączenia z serwerem";

        public SolidColorBrush StatusLabelColor(bool value) => new SolidColorBrush(value ? Colors.Green : Colors.Red);

        public void MenuFlyoutItem_Click()
        {
            ProcessStartInfo LaunchMyFolder = new ProcessStartInfo()
            {
                FileName = GetFolderPath(),
                UseShellExecute = true,
                Verb = "open"
            };
            Process.Start(LaunchMyFolder);
        }

        private string GetFolderPath()
        {
            // Points at the same id subfolder the constructor creates, e.g. "<LocalFolder>\3" for
            // id 3.
            return storageFolder.Path + "\\" + ConfigId.ToString();
        }

        private void OnLoggerMessage(string message)
        {
            Logger.Log(message);
        }

        private void OnProcessingIndicator()
        {
            ProcessingIndicator?.Invoke(ConfigId);
        }

        public async Task WorkerAsync()
        {
            // Ready records whether Init has run on the current API instance; both reset together
            // in the catch.
            SolverexAPI? solverexAPI = null;
            bool Ready = false;
            while (!IsDone)
            {
                // The delay comes before every pass, including the first, so the first connection
                // attempt happens about five seconds after start.
                await Task.Delay(5000); // Opoźnienie dla uniknięcia ciągłego odpytywania

                try
                {
                    if (solverexAPI is null)
                    {
                        if (this.IsLoaded)
                        {
                            // Built only once Load has succeeded, from the loaded Config and this
                            // node's folder.
                            solverexAPI = new SolverexAPI(this.Config, GetFolderPath());
                            solverexAPI.OnLogger += OnLoggerMessage;
                            solverexAPI.OnProcessing += OnProcessingIndicator;
                        }
                    }

                    if (solverexAPI is not null)
                    {
                        if (Ready)
                        {
                            // Throwing here sends a stopped API through the same teardown as a
                            // failed one.
                            if (!solverexAPI.IsWorking)
                                throw new Exception("Stop working");
                        }
                        else
                        {
                            // If Init throws, Ready stays false and the catch drops the instance,
                            // so the next pass starts with a fresh one.
                            solverexAPI.Init();
                            Ready = true;
                            SetWorkingHandler?.Invoke(this.ConfigId, true);
                        }
                    }
                }
                catch (Exception)
                {
                    // Wyłączenie poprzedniej instancji
                    if (solverexAPI is not null)
                    {
                        // Unhooking keeps a dropped instance from logging or signalling through
                        // this node.
                        solverexAPI.OnLogger -= OnLoggerMessage;
                        solverexAPI.OnProcessing -= OnProcessingIndicator;
                    }

                    solverexAPI = null;
                    Ready = false;

                    // Reported on every failed pass, so subscribers may see repeated false calls
                    // while the server is unreachable.
                    SetWorkingHandler?.Invoke(this.ConfigId, false);
                    continue;
                }
            }

            solverexAPI = null;
        }
    }
}
