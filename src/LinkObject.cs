/*
 * Plain holder for a link's source URL, destination URL and anchor text.
 */
namespace Expired_Domain_Finder
{
    public class LinkObject
    {
        public string sourceURL;
        public string destinationURL;
        public string anchorText;
    }
}
