/*
 * A pending update entry: PayloadSystemUpdate's members plus a days-pending count that may be null
 * and a driver flag. It is one of the IPendingSystemUpdate forms held by FullPayload.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class PayloadPendingSystemUpdate : PayloadSystemUpdate, IPendingSystemUpdate
    {
        #region Json members

        [JsonProperty("DAYS_PENDING")]
        public int? DaysPending { get; set; }

        [JsonProperty("DRIVER")]
        public bool Driver { get; set; }

        #endregion

        #region Constructor
        public PayloadPendingSystemUpdate()
        {

        }
        #endregion
    }
}
