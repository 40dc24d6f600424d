/*
 * Port number for the gRPC server settings.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
	public class GrpcServerConfiguration
    {
        public int Port { get; set; }
    }
}
