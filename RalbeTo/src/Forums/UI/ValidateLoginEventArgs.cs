using System;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Event args for a login validation
	/// </summary>
	internal class ValidateLoginEventArgs : EventArgs
	{
		/// <summary>
		/// Both values are kept exactly as given, including null.
		/// </summary>
		private string _username;
		private string _password;

		/// <summary>
		/// Creates a new ValidateLoginEventArgs
		/// </summary>
		/// <param name="username">Username</param>
		/// <param name="password">Password</param>
		public ValidateLoginEventArgs( string username, string password )
		{
			_username = username;
			// The password is held in plain text for as long as this object lives.
			_password = password;
		}

		/// <summary>
		/// Username
		/// </summary>
		public string Username{
			get{
				return _username;
			}
		}

		/// <summary>
		/// Password
		/// </summary>
		public string Password{
			get{
				return _password;
			}
		}
	}
}
