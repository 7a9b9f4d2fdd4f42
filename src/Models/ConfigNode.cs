/*
 * Holds a node's configuration values. GetDomain reduces api_uri to its host, and ToAuthObject
 * builds a client-credentials grant with the printing scope from the client id and secret.
 */
namespace AsystentDrukowania.Models
{
    public class ConfigNode
    {
        public int id { get; set; } = 0;
        public int client_id { get; set; } = 0;
        public string name { get; set; } = string.Empty;
        public string description { get; set; } = string.Empty;
        public string client_secret { get; set; } = string.Empty;
        public string ws_uri { get; set; } = string.Empty;
        public string ws_channel { get; set; } = string.Empty;
        public string api_uri { get; set; } = string.Empty;

        public string GetDomain() {
            Uri uri = new(this.api_uri);
            return uri.Host;
        }
    
        public object ToAuthObject() {
            return new
            {
                grant_type = "client_credentials",
                client_id = this.client_id,
                client_secret = this.client_secret,
                scope = "printing",
            };
        }
    }

}
