/*
 * Has no members, so deserializing into it reads no values at all.
 */
using Newtonsoft.Json.Converters;

namespace TelviVia.Agent.Core.Models.Payload
{
    public class PayloadUploadResult
    {
        public PayloadUploadResult()
        {
        }
    }
}
