/*
 * Checks that IPLookup maps a public address to its country code and display name, and returns
 * null for private, loopback, IPv6 loopback and unparsable input.
 */
namespace RalbeTo.Tests.Core
{
	using RalbeTo.Network;
	using Xunit;

	public class IPLookupTests
	{
		[Fact]
		public void Finds_the_country_of_a_public_address_and_none_for_others()
		{
			CountryCode country = IPLookup.GetCountry("8.8.8.8");
			Assert.Equal("US", country.Code);
			Assert.Equal("United States", country.ToString());

			Assert.Null(IPLookup.GetCountry("10.1.2.3"));
			Assert.Null(IPLookup.GetCountry("127.0.0.1"));
			Assert.Null(IPLookup.GetCountry("unknown"));
			Assert.Null(IPLookup.GetCountry("::1"));
		}
	}
}
