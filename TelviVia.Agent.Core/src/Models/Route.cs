/*
 * One route entry: destination, gateway and interface, all kept as strings.
 */
namespace TelviVia.Agent.Core.Models
{
    public class Route
    {
        public string Destination { get; set; }
        public string Gateway { get; set; }
        public string Interface { get; set; }
    }
}
