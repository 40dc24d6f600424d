/*
 * Reads an error reply with result, message, details and policy message strings, and offers a
 * check for an error result and a way to build the text shown from the two messages.
 */
using System;
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models
{
    public class TelrevoFileErrorContent
    {
        [JsonProperty("result")]
        public string Result { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        [JsonProperty("details")]
        public string Details { get; set; }

        [JsonProperty("policyMessage")]
        public string PolicyMessage { get; set; }

        public bool HasError()
        {
            // Result must be set before this is called; the match is exact and case-sensitive, so
            // "Error" gives false.
            return Result.Equals("error");
        }

        public string GetErrorMessage()
        {
            if (string.IsNullOrEmpty(PolicyMessage))
            {
                return Message;
            }
            // For example, Message "Denied" and PolicyMessage "Ask admin" come back on two lines;
            // a null or empty PolicyMessage returns Message alone.
            return Message + Environment.NewLine + PolicyMessage;
        }
    }
}
