/*
 * Checks that License refuses anything that is not a correctly signed key, and what an invalid
 * license then reports. Both plain text and a well-formed key with a wrong signature must give an
 * Invalid key type, IsValid false, and -1 days left.
 */
namespace RalbeTo.Tests.Licensing
{
	using System;
	using System.Text;
	using RalbeTo.Licensing;
	using Xunit;

	public class LicenseTests
	{
		/// <summary>
		/// Encodes the ASCII bytes of the text as Base64; the key is built from two such layers.
		/// </summary>
		static string B64(string text)
		{
			return Convert.ToBase64String(Encoding.ASCII.GetBytes(text));
		}

		[Theory]
		[InlineData("not a key at all")]
		[InlineData("")]
		[InlineData(null)]
		public void Refuses_text_that_is_not_a_key(string key)
		{
			License license = new License(key);
			Assert.Equal(LicenseKeyType.Invalid, license.KeyType);
			Assert.False(license.IsValid);
			Assert.Equal(-1, license.DaysLeft);
			Assert.Equal(DateTime.MinValue, license.Generated);
		}

		[Fact]
		public void Refuses_a_well_formed_key_whose_signature_is_wrong()
		{
			// r and s lie inside (0, q), so Verify runs through the whole computation and compares.
			string payload = B64(string.Format("KeyType:Full Generated:{0:dd MM yyyy HH mm ss}", DateTime.UtcNow));
			// The outer layer Base64-encodes the two signature parts and the encoded payload,
			// joined by '$'.
			string key = B64(Convert.ToBase64String(new byte[] { 0x12, 0x34 }) + "$" + Convert.ToBase64String(new byte[] { 0x56, 0x78 }) + "$" + payload);

			License license = new License(key);
			// The key text is kept as given even though it is refused.
			Assert.Equal(key, license.Key);
			Assert.Equal(LicenseKeyType.Invalid, license.KeyType);
			Assert.False(license.IsValid);
			Assert.Equal(-1, license.DaysLeft);
		}
	}
}
