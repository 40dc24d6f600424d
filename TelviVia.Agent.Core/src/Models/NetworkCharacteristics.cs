/*
 * Describes one network by an identifier, a text description and a NetworkTypeEnum kind; the
 * constructor sets all three, and the setters allow later changes.
 */
namespace TelviVia.Agent.Core.Models
{
    public class NetworkCharacteristics
    {
        public string Identifier { get; set; }
        public string Description { get; set; }
        public NetworkTypeEnum Type { get; set; }

        public NetworkCharacteristics(string identifier, string description, NetworkTypeEnum type)
        {
            Identifier = identifier;
            Description = description;
            Type = type;
        }
    }
}
