/*
 * Exchanges a user-entered code for credentials and saves them to a node. AuthAsync clears the
 * error, then PostCode sends the code as JSON to the auth-code endpoint on Domain over HTTPS. The
 * response body goes to the node's SaveConfig. Failures set the observable ErrorMessage.
 * IsAuthenticated becomes true only after both the request and the save succeed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace AsystentDrukowania.Models
{
    public partial class AuthCode : ObservableObject
    {
        public string Domain { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        [ObservableProperty]
        public partial string ErrorMessage { get; set; }
        public bool IsAuthenticated { get; private set; }

        public AuthCode()
        {
            ErrorMessage = string.Empty;
        }

        public async Task AuthAsync(Node node)
        {
            try
            {
                ErrorMessage = string.Empty;
                // The raw response body is passed through unparsed; SaveConfig is responsible for
                // interpreting it.
                string credentials = await PostCode();
                await node.SaveConfig(credentials);
                IsAuthenticated = true;
            }
            catch (Exception ex) 
            { 
                // Only a non-success status from PostCode throws with the message "post"; any
                // other exception, including one from SaveConfig, gets the second message.
                if(ex.Message == "post") { ErrorMessage = "Niepoprawne dane"; return; }
                ErrorMessage = "Nieudało się zapisać konfiguracji";
            }
        }
        protected async Task<string> PostCode()
        {
            using HttpClient client = new()
            {
                BaseAddress = new Uri("https://" + Domain)
            };

            string path = "/api/printing/auth-code";
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("PrintNodeClient/1.0");

            var content = new StringContent(
                JsonSerializer.Serialize(new { code = Code }),
                Encoding.UTF8,
                "application/json"
            );


            using HttpResponseMessage response = await client.PostAsync(path, content);
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsStringAsync();
            }
            // AuthAsync matches this exact message text to choose which error to show.
            throw new HttpRequestException("post");


        }
    }

}
