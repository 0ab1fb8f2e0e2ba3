/*
 * Holds one server's six descriptive strings, all set in order by the constructor and left as
 * public mutable fields.
 */
namespace GarlaLia
{
    public class ServerNode
    {
        public string Code;
        public string Label;
        public string City;
        public string CallQuality;
        public string StreamSpeed;
        public string Ip;

        public ServerNode(string code, string label, string city, string callQuality, string streamSpeed, string ip)
        {
            Code = code; Label = label; City = city; CallQuality = callQuality; StreamSpeed = streamSpeed; Ip = ip;
        }
        /// <summary>
        /// Converting a node to text yields only Label and hides the other fields.
        /// </summary>
        public override string ToString() { return Label; }
    }
}
