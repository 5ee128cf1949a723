/*
 * Checks InputChecker's list cleaning and validation rules and Helpers.AddLeadingZero against
 * fixed inputs.
 */
using Expired_Domain_Finder;
using Xunit;

namespace ExpiredDomainFinder.Tests
{
    public class RuleTests
    {
        [Fact]
        public void InputCheckerRules()
        {
            // Entries are trimmed, blank ones are dropped, and the duplicate "a.com" is kept only
            // once, in first-seen order.
            Assert.Equal(new[] { "a.com", "b.com" }, InputChecker.CleanWebsiteList(new[] { " a.com ", "", "   ", "b.com", "a.com" }));

            Assert.True(InputChecker.CheckInputDomainsAreValid(new[] { "a.com", "https://b.com/page", "http://c.com:8080" }));
            Assert.False(InputChecker.CheckInputDomainsAreValid(new string[] { }));
            // A single ftp entry fails the whole list.
            Assert.False(InputChecker.CheckInputDomainsAreValid(new[] { "a.com", "ftp://b.com" }));
            Assert.False(InputChecker.CheckInputDomainsAreValid(new[] { "not a domain" }));

            Assert.True(InputChecker.CheckSearchQueriesAreEntered("a"));
            Assert.False(InputChecker.CheckSearchQueriesAreEntered(" \r\n "));
        }

        [Fact]
        public void AddLeadingZeroPadsOneDigitWholeNumbers()
        {
            Assert.Equal("07", Helpers.AddLeadingZero("7"));
            // Padding looks only at the whole-number part: "7" and "7.5" gain a zero, while
            // "45.12" and "100" stay as they are.
            Assert.Equal("07.5", Helpers.AddLeadingZero("7.5"));
            Assert.Equal("45.12", Helpers.AddLeadingZero("45.12"));
            Assert.Equal("100", Helpers.AddLeadingZero("100"));
        }
    }
}
