using System.Linq;

namespace Expired_Domain_Finder
{
    /// <summary>
    /// Small formatting helpers for the grid.
    /// </summary>
    public static class Helpers
    {
        /// <summary>
        /// Puts a "0" in front when the whole-number part has one digit ("7" gives "07", "7.5"
        /// gives "07.5"), so that the DA and PA columns sort as text.
        /// </summary>
        public static string AddLeadingZero(string value)
        {
            return value.TakeWhile(char.IsDigit).Count() == 1 ? "0" + value : value;
        }
    }
}
