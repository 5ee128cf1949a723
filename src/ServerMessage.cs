/*
 * Plain holder for a message to show and a KillSwitch string.
 */
namespace Expired_Domain_Finder
{
    public class ServerMessage
    {
        public string MessageToShow { get; set; }
        public string KillSwitch { get; set; }
    }
}
