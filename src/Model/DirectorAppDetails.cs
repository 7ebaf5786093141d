/*
 * Settings for a client's director app: an on/off flag, plus the server, credential and default
 * user it uses.
 */
using Newtonsoft.Json;

namespace test.Model
{
    public class DirectorAppDetails
    {
        public bool enableDirApp { get; set; }
        public string serverType { get; set; }
        public string serverId { get; set; }
        public string credId { get; set; }
        public string defaultUser { get; set; }
    }
}
