using AsystentDrukowania.Models;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace AsystentDrukowania
{
    /// <summary>
    /// The back office's HTTP calls, relative to ConfigNode.api_uri. Every call after Auth
    /// carries the Bearer token.
    /// </summary>
    public class HttpAPI
    {
        public event SolverexAPI.LoggerHandler? OnLogger;
        public event SolverexAPI.ProcessingIndicator? OnProcessing;
        public string? AccessToken { get; private set; }
        private readonly ConfigNode config;
        private readonly HttpClient client;

        public HttpAPI(ConfigNode config)
        {
            this.config = config;
            // The trailing slash keeps api_uri's path when the relative paths below are added.
            client = new HttpClient { BaseAddress = new Uri(config.api_uri.TrimEnd('/') + "/") };
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("PrintNodeClient/1.0");
        }

        /// <summary>
        /// Throws when the token is refused, so Init fails and the worker tries again.
        /// </summary>
        public async Task Auth()
        {
            using HttpResponseMessage response = await Send(HttpMethod.Post, "oauth/token", config.ToAuthObject());
            response.EnsureSuccessStatusCode();
            TokenResponse? token = await response.Content.ReadFromJsonAsync<TokenResponse>();
            AccessToken = token?.access_token;
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        }

        /// <summary>
        /// The channel signature, or null when the back office refuses it.
        /// </summary>
        public async Task<string?> AuthChannel(object data)
        {
            using HttpResponseMessage response = await Send(HttpMethod.Post, "broadcasting/auth", data);
            if (!response.IsSuccessStatusCode) return null;
            return (await response.Content.ReadFromJsonAsync<ChannelAuthResponse>())?.auth;
        }

        // Heartbeat and SendPrinters run from timer callbacks, where an exception would end the
        // process, so their failures are logged and not thrown.
        public async Task Heartbeat(object? state)
        {
            try
            {
                using HttpResponseMessage response = await Send(HttpMethod.Post, "heartbeat", new { });
            }
            catch (Exception ex)
            {
                OnLogger?.Invoke($"Heartbeat failed: {ex.Message}");
            }
            finally
            {
                (state as AutoResetEvent)?.Set();
            }
        }

        public async Task SendPrinters(List<PrinterInfo>? printers)
        {
            try
            {
                using HttpResponseMessage response = await Send(HttpMethod.Post, "printers", printers);
            }
            catch (Exception ex)
            {
                OnLogger?.Invoke($"Sending printers failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the job's PDF to path; false on any failure.
        /// </summary>
        public async Task<bool> DownloadPrint(int id, string path)
        {
            try
            {
                using HttpResponseMessage response = await Send(HttpMethod.Get, $"jobs/{id}/file", null);
                if (!response.IsSuccessStatusCode) return false;

                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, await response.Content.ReadAsByteArrayAsync());
                return true;
            }
            catch (Exception ex)
            {
                OnLogger?.Invoke($"Download of PrintJob #{id} failed: {ex.Message}");
                return false;
            }
        }

        private async Task<HttpResponseMessage> Send(HttpMethod method, string path, object? body)
        {
            OnProcessing?.Invoke();
            using HttpRequestMessage request = new(method, path);
            if (body is not null)
                request.Content = JsonContent.Create(body, body.GetType());

            HttpResponseMessage response = await client.SendAsync(request);
            OnLogger?.Invoke($"HTTP {method} {path}: {(int)response.StatusCode}");
            return response;
        }

        private class TokenResponse
        {
            public string access_token { get; set; } = string.Empty;
        }

        private class ChannelAuthResponse
        {
            public string? auth { get; set; }
        }
    }
}
