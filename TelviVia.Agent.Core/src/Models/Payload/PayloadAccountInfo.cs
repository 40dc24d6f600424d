/*
 * Carries one key name and key value pair, written as KEYNAME and KEYVALUE; the empty public
 * constructor lets Newtonsoft.Json create it when reading.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class PayloadAccountInfo
    {
        #region Json members
        [JsonProperty("KEYNAME")] 
        public string KeyName { get; set; } 

        [JsonProperty("KEYVALUE")] 
        public string KeyValue { get; set; }
        #endregion

        #region Constructor
        public PayloadAccountInfo()
        {
            
        }
        #endregion
    }
}
