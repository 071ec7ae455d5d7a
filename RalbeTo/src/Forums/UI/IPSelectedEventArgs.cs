using System;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Event args for when an IP is selected from an IPInfo control
	/// </summary>
	internal class IPSelectedEventArgs : EventArgs
	{
		/// <summary>
		/// Holds the IP as given; it may be null.
		/// </summary>
		private string _ip;

		/// <summary>
		/// Creates a new IPSelectedEventArgs
		/// </summary>
		/// <param name="ip">IP that was selected</param>
		public IPSelectedEventArgs( string ip )
		{
			_ip = ip;
		}

		/// <summary>
		/// IP address selected
		/// </summary>
		public string IP{
			get{
				return _ip;
			}
		}
	}
}
