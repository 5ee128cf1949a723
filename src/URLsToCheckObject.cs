/*
 * Plain holder pairing a URL address with its host.
 */
namespace Expired_Domain_Finder
{
    public class URLsToCheckObject
    {
        public string URLAddress;
        public string Host;
    }
}
