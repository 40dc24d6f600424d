/*
 * One installed system update entry for the payload: id, title, description, date and client
 * application id. All are optional strings under upper-case keys, and the date is kept as text
 * rather than parsed.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class PayloadInstalledSystemUpdate
    {
        #region Json members
        [JsonProperty("UPDATE_ID")]
        public string? UpdateID { get; set; }

        [JsonProperty("TITLE")]
        public string? Title { get; set; }

        [JsonProperty("DESCRIPTION")]
        public string? Description { get; set; }

        [JsonProperty("DATE")]
        public string? Date { get; set; }

        [JsonProperty("CLIENT_APPLICATION_ID")]
        public string? ClientApplicationID { get; set; }

        #endregion

        #region Constructor
        public PayloadInstalledSystemUpdate()
        {

        }
        #endregion
    }
}
