/*
 * Terms of use reply: result, reason, title and text, all optional strings, so missing keys simply
 * stay null.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models
{
    public class TermsAndConditionsResult
    {
        [JsonProperty("result")]
        public string? Result { get; set; }

        [JsonProperty("reason")]
        public string? Reason { get; set; }

        [JsonProperty("title")]
        public string? Title { get; set; }

        [JsonProperty("text")]
        public string? Text { get; set; }
    }
}
