using System;
using System.Net;
using System.Web;
using RalbeTo.Security;
using RalbeTo.Core;

namespace RalbeTo.Components
{
	public class IP : ComponentBase
	{
		private const int NullValue = 0;
		
		// Instance abilities
		public const string tableName = "IP";
		private int _value;

		public IP(int value)
		{
			_value = value;
		}

		public IP(string value)
		{
			if(value == null)
			{
				_value = NullValue;
				return;
			}

			try
			{
				IPAddress ip = IPAddress.Parse(value);
				if(ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
				{
					byte[] data = ip.GetAddressBytes();
					Array.Reverse(data);
					_value = BitConverter.ToInt32(data, 0);
				}
				else
				{
					// IPv6 addresses, unparseable text and null all map to 0, so they cannot be
					// told apart afterwards.
					_value = NullValue;
				}
			}
			catch
			{
				_value = NullValue;
			}
		}

		// Operators
		public static explicit operator int(IP ip)
		{
			return ip._value;
		}

		public static explicit operator string(IP ip)
		{
			// This undoes the packing done by the string constructor, giving back dotted IPv4
			// text.
			byte[] data = BitConverter.GetBytes(ip._value);
			Array.Reverse(data);
			IPAddress ipData = new IPAddress(data);
			return ipData.ToString();
		}

		public static explicit operator IP(int value)
		{
			return new IP(value);
		}

		public static explicit operator IP(string value)
		{
			return new IP(value);
		}

		// Static
		public static string CurrentIP
		{
			get
			{
				if(HttpContext.Current == null)
					return "unknown";
				
				string ip =  HttpContext.Current.Request.UserHostAddress;
				if(ip == null || ip.Trim() == string.Empty)
					return "none";

				if(ip.Length > 64)
					ip = ip.Substring(0, 64);

				return ip;
			}
		}
	}
}
