/*
 * Port number for the gRPC client connection settings.
 */
namespace TelviVia.Agent.Core.Configuration.Models
{
	public class GrpcClientConfiguration
    {
        public int Port { get; set; }
    }
}
