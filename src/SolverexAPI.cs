/*
 * Connects this print agent to a server. Init first obtains an HTTP access token, then opens a
 * UTF-8 WebSocket. It answers the connection_established event by authorizing and subscribing to
 * the configured channel, and waits for the subscription to succeed before starting two timers.
 * The timers send heartbeats and report installed printers over HTTP, and "printers" events also
 * trigger that report, while "print" events download a PDF and hand it to an external process for
 * silent printing. The socket's Closed event and the finalizer both call Stop, which disposes the
 * timers and clears IsWorking.
 */
using AsystentDrukowania.Models;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.Web;

namespace AsystentDrukowania
{
    public class SolverexAPI
    {

        /// <summary>
        /// Set true only by Start, so it holds from a successful Init until Stop runs on socket
        /// close or finalization.
        /// </summary>
        public bool IsWorking { get; private set; }
        public event LoggerHandler? OnLogger;
        public event ProcessingIndicator? OnProcessing;
        public delegate void LoggerHandler(string message);
        public delegate void ProcessingIndicator();
        /// <summary>
        /// heartbeatEvent is handed to the heartbeat timer as its callback state and passed on to
        /// httpApi.Heartbeat.
        /// </summary>
        private AutoResetEvent heartbeatEvent = new AutoResetEvent(false);
        private AutoResetEvent printersEvent = new AutoResetEvent(false);
        private readonly ConfigNode config;
        private readonly string folderPath;
        private HttpAPI httpApi;
        private MessageWebSocket? messageWebSocket;
        private string? socketId;
        /// <summary>
        /// Written by the receive handler on its own thread and polled by StartMessageWebSocket.
        /// </summary>
        private bool subscriptionSucceeded;
        private Timer? heartbeatTimer;
        private Timer? printersTimer;
        /// <summary>
        /// Counts how many times RetrievingToken has reused the cached access token since the last
        /// Auth.
        /// </summary>
        private int tokenUses;


        public SolverexAPI(ConfigNode config, string folderPath)
        {
            this.config = config;
            this.folderPath = folderPath;
            httpApi = new HttpAPI(config);
            // Log forwarding is wired in the constructor so HTTP messages reach OnLogger even
            // during Init, while processing notifications are only wired in Start.
            httpApi.OnLogger += OnHttpLogger;
        }

        ~SolverexAPI()
        {
            httpApi.OnLogger -= OnHttpLogger;
            Stop();
        }

        private void Stop()
        {
            httpApi.OnProcessing -= OnProcessingIndicator;

            heartbeatTimer?.Dispose();
            printersTimer?.Dispose();
            IsWorking = false;
        }
        private void Start()
        {
            httpApi.OnProcessing += OnProcessingIndicator;
            // Heartbeat first fires after 2 minutes and then every 5; the printer list is first
            // sent after 1 minute and then hourly.
            heartbeatTimer = new Timer(HeartbeatTimer, heartbeatEvent, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5));
            printersTimer = new Timer(PrintersTimer, printersEvent, TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(60));
            IsWorking = true;
        }

        private void OnHttpLogger(string message)
        {
            OnLogger?.Invoke(message);
        }
        private void OnProcessingIndicator()
        {
            OnProcessing?.Invoke();
        }

        /// <summary>
        /// Each step blocks with Wait, so an auth or subscription failure surfaces here as an
        /// AggregateException and Start is never reached.
        /// </summary>
        public void Init()
        {
            RetrievingToken().Wait();
            StartMessageWebSocket().Wait();
            Start();
        }

        private async Task RetrievingToken()
        {
            // A present token is reused for ten calls: tokenUses goes 1 through 10 and returns,
            // and the eleventh makes it 11, which fails the check, resets it and runs Auth. An
            // empty token skips the increment and always re-authenticates.
            if (!string.IsNullOrEmpty(httpApi.AccessToken) && ++tokenUses <= 10) return;

            tokenUses = 0;
            await httpApi.Auth();
        }
        private async Task StartMessageWebSocket()
        {
            messageWebSocket = new MessageWebSocket();
            messageWebSocket.Control.MessageType = SocketMessageType.Utf8;
            messageWebSocket.Control.MaxMessageSize = 1048576;
            // Handlers are attached before connecting so the connection_established message sent
            // right after the handshake is not missed.
            messageWebSocket.MessageReceived += WebSocket_MessageReceived;
            messageWebSocket.Closed += WebSocket_Closed;
            messageWebSocket.ConnectAsync(new Uri(config.ws_uri)).Wait();

            // The subscription_succeeded event sets this flag on the receive handler's thread.
            // This loop polls it for at most 10 × 1 s and, if it never arrives, closes the socket
            // and throws, so Init fails instead of starting the timers.
            int loop = 10;
            while (!subscriptionSucceeded && loop-- > 0)
                await Task.Delay(1000);
            
            if (!subscriptionSucceeded) 
            {
                messageWebSocket.Close(1000, "Connect to WS failed");
                throw new InvalidOperationException("Connect to WS failed");
            }
        }
        
        /// <summary>
        /// Runs for every incoming frame; any exception closes the socket, which raises Closed and
        /// therefore Stop.
        /// </summary>
        private async void WebSocket_MessageReceived(MessageWebSocket sender, MessageWebSocketMessageReceivedEventArgs args)
        {
            try
            {
                using DataReader reader = args.GetDataReader();
                reader.UnicodeEncoding = Windows.Storage.Streams.UnicodeEncoding.Utf8;
                string message = reader.ReadString(reader.UnconsumedBufferLength);
                OnLogger?.Invoke($"WS Received: {message}");
                OnProcessing?.Invoke();

                // The outer JSON gives only the event name and a data string; that string is
                // parsed a second time by the MessageResponse helpers.
                MessageResponse? response = JsonSerializer.Deserialize<MessageResponse>(message);

                if (response == null) return;

                if (response.@event == "pusher:connection_established")
                {
                    socketId = response.ConnectionEstablishedData()?.socket_id;
                    if (string.IsNullOrEmpty(socketId))
                    {
                        messageWebSocket?.Close(1000, "Socket ID is null or empty.");
                        return;
                    }

                    // Subscribing needs the server-assigned socket id, so it can only start after
                    // connection_established arrives.
                    await SendMessageUsingMessageWebSocketAsync(socketId);
                }
                else if (response.@event == "pusher_internal:subscription_succeeded")
                {
                    subscriptionSucceeded = true;
                    OnLogger?.Invoke($"Subscription succeeded for channel: {config.ws_channel}");
                }
                else if (response.@event == "pusher:subscription_error")
                {
                    // After this close subscriptionSucceeded stays false, so the wait loop in
                    // StartMessageWebSocket runs out and throws.
                    messageWebSocket?.Close(1000, $"Subscription error: {response.data}");
                }
                else if (response.@event == "print")
                {
                    PrintJobData? printData = response.PrintData();
                    if (printData != null)
                        await GetPrintJob(printData);
                }
                else if (response.@event == "printers")
                {
                    await SendPrinters();
                }
            }
            catch (Exception ex)
            {
                messageWebSocket?.Close(1000, $"Error processing message: {ex.Message}");
            }
        }

        private void WebSocket_Closed(IWebSocket sender, WebSocketClosedEventArgs args)
        {
            Stop();
        }

        /// <summary>
        /// Builds a pusher:subscribe message carrying the channel name and the auth value returned
        /// by the HTTP channel authorization.
        /// </summary>
        private async Task SendMessageUsingMessageWebSocketAsync(string socketId)
        {
            string? auth = await AuthChannel(socketId);

            var message = new
            {
                @event = "pusher:subscribe",
                data = new
                {
                    channel = config.ws_channel,
                    auth
                }
            };

            string messageJson = JsonSerializer.Serialize(message);
            var socketOutputStream = messageWebSocket?.OutputStream;

            using var writer = new DataWriter(socketOutputStream);
            writer.WriteString(messageJson);
            await writer.StoreAsync();
            // Detaching before the writer is disposed keeps the socket's output stream open for
            // later sends.
            writer.DetachStream();
            OnLogger?.Invoke($"WS Send: {messageJson}");
        }

        public async Task<string?> AuthChannel(string socketId)
        {
            // The HTTP call receives both the socket id and the channel name, so the returned auth
            // value is tied to this connection.
            return await httpApi.AuthChannel(new { socket_id = socketId, channel_name = config.ws_channel });
        }

        private void HeartbeatTimer(object? state)
        {
            // Timer callbacks run on thread-pool threads and block there until the async HTTP call
            // finishes.
            httpApi.Heartbeat(state).Wait();
        }
        private void PrintersTimer(object? state)
        {
            SendPrinters().Wait();
        }

        private async Task SendPrinters()
        {
            List<PrinterInfo>? printers = await PrinterList.InstalledPrinters();
            await httpApi.SendPrinters(printers);
        }

        private async Task GetPrintJob(PrintJobData data)
        {
            // For job id 42 this gives folderPath/files/42.pdf, so a repeated id reuses the same
            // file path.
            string localFilePath = Path.Combine(folderPath, "files/" + data.id.ToString() + ".pdf");

            // When the download reports failure, nothing is printed and no log entry is written
            // here.
            if (!await httpApi.DownloadPrint(data.id, localFilePath))
                return;

            ProcessStartInfo startInfo = new ProcessStartInfo("SumatraPDF.exe");

            startInfo.ArgumentList.Add(" ");
            startInfo.ArgumentList.Add("-silent");
            startInfo.ArgumentList.Add("-print-to");
            startInfo.ArgumentList.Add(data.printer);
            startInfo.ArgumentList.Add(localFilePath);

            startInfo.UseShellExecute = false;
            OnLogger?.Invoke($"Print PrintJob #{data.id}");
            // The process handle is released at once; the method does not wait for printing to
            // finish or check its result.
            Process.Start(startInfo)?.Dispose();
        }

        public class MessageResponse
        {
            /// <summary>
            /// The @ prefix lets the C# keyword serve as the property name matching the JSON
            /// "event" field.
            /// </summary>
            public string @event { get; set; } = string.Empty;
            public string data { get; set; } = string.Empty;

            /// <summary>
            /// Returns null for empty or malformed data instead of throwing, so the caller's null
            /// check covers both cases.
            /// </summary>
            public ConnectionEstablishedData? ConnectionEstablishedData()
            {
                if (string.IsNullOrEmpty(data))
                {
                    return null;
                }

                try
                {
                    return JsonSerializer.Deserialize<ConnectionEstablishedData>(data);
                }
                catch (JsonException)
                {
                    return null;
                }
            }
            /// <summary>
            /// Same null-on-failure handling as ConnectionEstablishedData, applied to the payload
            /// of a print event.
            /// </summary>
            public PrintJobData? PrintData()
            {
                if (string.IsNullOrEmpty(data))
                {
                    return null;
                }

                try
                {
                    return JsonSerializer.Deserialize<PrintJobData>(data);
                }
                catch (JsonException)
                {
                    return null;
                }
            }
        }

        public class ConnectionEstablishedData
        {
            public string socket_id { get; set; } = string.Empty;
            public int activity_timeout { get; set; }
        }

        public class PrintJobData
        {
            public int id { get; set; }
            public string name { get; set; } = string.Empty;
            /// <summary>
            /// Passed unchanged as the -print-to argument, so it must match an installed printer
            /// name.
            /// </summary>
            public string printer { get; set; } = string.Empty;
        }
    }
}
