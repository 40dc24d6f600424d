/*
 * An update entry with its KB article ID, title and MSRC severity, all stored as strings.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class PayloadSystemUpdate
    {
        [JsonProperty("KB_ARTICLE_ID")]
        public string KBArticleID { get; set; }
        [JsonProperty("TITLE")]
        public string Title { get; set; }
        [JsonProperty("MSRC_SEVERITY")]
        public string MsrcSeverity { get; set; }
    }
}
