using System;

namespace RalbeTo.Network
{
	/// <summary>
	/// The country an address belongs to, as found by <see cref="IPLookup"/>.
	/// </summary>
	internal class CountryCode
	{
		private string _code;
		private string _country;

		internal CountryCode(string code, string country)
		{
			_code = code;
			_country = country;
		}

		/// <summary>
		/// Gets the two letter ISO code of the country (e.g. "US").
		/// </summary>
		public string Code
		{
			get { return _code; }
		}

		/// <summary>
		/// Gets the name of the country (e.g. "United States").
		/// </summary>
		public string Country
		{
			get { return _country; }
		}

		/// <summary>
		/// Gets the name of the country.
		/// </summary>
		public override string ToString()
		{
			return _country;
		}
	}
}
