/*
 * Holds the Zendesk connection settings deserialised from the datasource JSON.
 */
namespace ZentaRen {
    public class TZendeskDatasourceSettings {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Url { get; set; }
        public string ApiKey { get; set; }
    }
}
