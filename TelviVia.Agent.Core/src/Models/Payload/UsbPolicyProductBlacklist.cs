/*
 * A vendor ID and product ID pair, both strings under upper-case JSON keys.
 */
using Newtonsoft.Json;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class UsbPolicyProductBlacklist
    {
        [JsonProperty("VENDOR_ID")]
        public string VendorId { get; set; }

        [JsonProperty("PRODUCT_ID")]
        public string ProductId { get; set; }
    }
}
