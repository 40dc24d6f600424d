/*
 * Describes one server by address and port, both set by the constructor, plus a string time stamp
 * of the last payload sent and a status flag. Each property only wraps its private field with no
 * checks. Until they are set, the time stamp stays null and the status stays false.
 */
namespace TelviVia.Agent.Core.Models
{
    public class Server
    {
        private string _address;
        private int _port;
        private string _lastPayloadSentTimestamp;
        private bool _status;
       
        public string Address
        {
            get => _address;
            set => _address = value;
        }

        public int Port
        {
            get => _port;
            set => _port = value;
        }

        public string LastPayloadSentTimestamp
        {
            get => _lastPayloadSentTimestamp;
            set => _lastPayloadSentTimestamp = value;
        }

        public bool Status
        {
            get => _status;
            set => _status = value;
        }

        public Server(string address, int port)
        {
            _address = address;
            _port = port;
        }
    }
}
