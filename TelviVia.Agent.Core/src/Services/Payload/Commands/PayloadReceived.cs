/*
 * Result of a payload send, holding success, the servers used and the upload result; unlike the
 * commands around it, it has no notification tag.
 */
using TelviVia.Agent.Core.Models;
using TelviVia.Agent.Core.Models.Payload;
using System.Collections.Generic;

namespace TelviVia.Agent.Core.Services.Payload.Commands
{
    public class PayloadReceived
    {
        public bool Succeeded { get; set; }
        public List<Server> ServersUsed { get; set; }
        public PayloadUploadResult PayloadUploadResult { get; set; }
    }
}
