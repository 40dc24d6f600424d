/*
 * The other IPendingSystemUpdate form: instead of update data, it carries only an optional message
 * under ERROR_MESSAGE.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class PayloadPendingSystemUpdateError : IPendingSystemUpdate
    {
        #region Json members

        [JsonProperty("ERROR_MESSAGE")]
        public string? ErrorMessage { get; set; }

        #endregion

        #region Constructor
        public PayloadPendingSystemUpdateError()
        {

        }
        #endregion
    }
}
