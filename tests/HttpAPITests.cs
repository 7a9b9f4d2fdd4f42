/*
 * Tests HttpAPI against an HttpListener on a free loopback port that answers like the printing
 * API. The constructor starts the listener and a background loop, and each test builds an HttpAPI
 * from a ConfigNode aimed at it. The loop records every request's line, Authorization header and
 * body in arrival order, so tests can assert exactly what HttpAPI sent. Only the client_secret
 * s3cret earns token tok-1, and every later path needs that Bearer token. Closing the listener
 * ends the loop; one test closes it early to make the peer unreachable.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using AsystentDrukowania.Models;

namespace AsystentDrukowania.Tests
{
    // FileLogger takes a StorageFolder, which is WinRT and can't be made on Linux: it is not tested here.
    public sealed class HttpAPITests : IDisposable
    {
        private readonly HttpListener listener = new();
        private readonly List<(string Line, string? Authorization, string Body)> requests = new();
        private readonly string baseUri;

        public HttpAPITests()
        {
            // Port 0 lets the OS pick a free port, which is read and then released for the
            // HttpListener to take.
            TcpListener probe = new(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            baseUri = $"http://127.0.0.1:{port}/";
            listener.Prefixes.Add(baseUri);
            listener.Start();
            // xUnit makes a new instance per test, so each test gets its own listener, loop and
            // request list.
            _ = Task.Run(Serve);
        }

        public void Dispose() => listener.Close();

        // A loopback back office: a token for client 5, Bearer checked on every later call.
        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, which is how Dispose or a
                // test ends this loop.
                try { context = await listener.GetContextAsync(); } catch { return; }
                HttpListenerRequest request = context.Request;
                string body = await new StreamReader(request.InputStream).ReadToEndAsync();
                string path = request.Url!.AbsolutePath;
                // Written from the pool thread running this loop, hence the lock.
                lock (requests) requests.Add(($"{request.HttpMethod} {path}", request.Headers["Authorization"], body));

                (int status, byte[] answer) = path switch
                {
                    "/api/printing/oauth/token" when body.Contains("\"client_secret\":\"s3cret\"")
                        => (200, Encoding.UTF8.GetBytes("""{"access_token":"tok-1","token_type":"Bearer","expires_in":3600}""")),
                    "/api/printing/oauth/token" => (401, Array.Empty<byte>()),
                    _ when request.Headers["Authorization"] != "Bearer tok-1" => (401, Array.Empty<byte>()),
                    "/api/printing/broadcasting/auth" when body.Contains("private-printing.5")
                        => (200, Encoding.UTF8.GetBytes("""{"auth":"key:abc123"}""")),
                    "/api/printing/broadcasting/auth" => (403, Array.Empty<byte>()),
                    "/api/printing/jobs/7/file" => (200, Encoding.ASCII.GetBytes("%PDF-1.4 job 7")),
                    "/api/printing/heartbeat" or "/api/printing/printers" => (204, Array.Empty<byte>()),
                    _ => (404, Array.Empty<byte>()),
                };
                // Arms are tried in order. A token request is judged only by its secret, and any
                // other path without Bearer tok-1 gets 401 before its own arm. So with the token,
                // jobs/7/file gives the PDF bytes and jobs/8/file falls through to 404.
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync(answer);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The secret parameter lets a test make the token request fail.
        /// </summary>
        private HttpAPI Api(string secret = "s3cret") => new(new ConfigNode
        {
            client_id = 5,
            client_secret = secret,
            ws_channel = "private-printing.5",
            api_uri = baseUri + "api/printing",
        });

        [Fact]
        public async Task Auth_then_printers_and_heartbeat_carry_the_bearer_token()
        {
            HttpAPI api = Api();
            List<string> log = new();
            int processing = 0;
            api.OnLogger += log.Add;
            api.OnProcessing += () => processing++;
            // Starts unset, so WaitOne(0) later returns true only if Heartbeat set it.
            AutoResetEvent heartbeatEvent = new(false);

            await api.Auth();
            await api.SendPrinters(new List<PrinterInfo> { new("HP LaserJet", "\\\\?\\SWD#PRINTENUM#1") });
            await api.Heartbeat(heartbeatEvent);

            Assert.Equal("tok-1", api.AccessToken);
            // Indices 0 to 2 hold because the three calls are awaited in turn and each request is
            // recorded before its response is written.
            Assert.Equal("POST /api/printing/oauth/token", requests[0].Line);
            Assert.Equal("client_credentials", JsonDocument.Parse(requests[0].Body).RootElement.GetProperty("grant_type").GetString());
            Assert.Equal(("POST /api/printing/printers", "Bearer tok-1"), (requests[1].Line, requests[1].Authorization));
            // The C# string holds single backslashes, and the raw literal expects each one
            // doubled, as JSON escaping writes it.
            Assert.Equal("""[{"name":"HP LaserJet","device_id":"\\\\?\\SWD#PRINTENUM#1"}]""", requests[1].Body);
            Assert.Equal(("POST /api/printing/heartbeat", "Bearer tok-1"), (requests[2].Line, requests[2].Authorization));
            Assert.True(heartbeatEvent.WaitOne(0));
            // Three requests, so one OnProcessing event is expected per request.
            Assert.Equal(3, processing);
            Assert.Contains("HTTP POST heartbeat: 204", log);
        }

        [Fact]
        public async Task A_refused_token_throws()
        {
            // The server answers 401 to a wrong secret, and Auth is expected to throw on that
            // rather than return.
            await Assert.ThrowsAsync<HttpRequestException>(() => Api(secret: "wrong").Auth());
        }

        [Fact]
        public async Task AuthChannel_gives_the_signature_or_null_when_refused()
        {
            HttpAPI api = Api();
            await api.Auth();

            Assert.Equal("key:abc123", await api.AuthChannel(new { socket_id = "1.2", channel_name = "private-printing.5" }));
            // Channel .6 gets 403, which AuthChannel is expected to turn into null instead of
            // throwing.
            Assert.Null(await api.AuthChannel(new { socket_id = "1.2", channel_name = "private-printing.6" }));
        }

        [Fact]
        public async Task DownloadPrint_writes_the_file_or_returns_false()
        {
            HttpAPI api = Api();
            await api.Auth();
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            // The files folder does not exist under the fresh temp folder, so passing shows
            // DownloadPrint creates missing directories.
            string path = Path.Combine(folder, "files/7.pdf");

            Assert.True(await api.DownloadPrint(7, path));
            Assert.Equal("%PDF-1.4 job 7", File.ReadAllText(path));
            // Job 8 hits the 404 arm; the next line checks that no file was left behind.
            Assert.False(await api.DownloadPrint(8, Path.Combine(folder, "files/8.pdf")));
            Assert.False(File.Exists(Path.Combine(folder, "files/8.pdf")));
            Directory.Delete(folder, true);
        }

        [Fact]
        public async Task Heartbeat_with_the_peer_gone_logs_and_sets_its_event()
        {
            HttpAPI api = Api();
            List<string> log = new();
            api.OnLogger += log.Add;
            AutoResetEvent heartbeatEvent = new(false);
            // With the listener closed the request fails, so Heartbeat must catch the failure
            // rather than throw.
            listener.Close();

            await api.Heartbeat(heartbeatEvent);

            Assert.True(heartbeatEvent.WaitOne(0));
            Assert.Contains(log, line => line.StartsWith("Heartbeat failed"));
        }
    }
}
