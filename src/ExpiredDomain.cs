/*
 * Holds one found expired domain; the ID is set when it is added to the results grid, and DA and
 * PA start as "?".
 */
namespace Expired_Domain_Finder
{
    public class ExpiredDomain
    {
        public int ID { get; set; }

        public string DomainName { get; set; }

        public string DA { get; set; } = "?";
        public string PA { get; set; } = "?";


    }
}
