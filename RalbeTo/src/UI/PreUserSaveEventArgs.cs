/*
 * Event data that hands a user and that user's profile to handlers before the user is saved. The
 * constructor sets both once, and the properties only expose them for reading, so handlers can't
 * replace them with other instances.
 */
using System;
using RalbeTo.Security;

namespace RalbeTo.UI {
	/// <summary>
	/// This class defines a class that is used for event arguments for when a user is going to be saved.
	/// </summary>
	internal class PreUserSaveEventArgs:EventArgs {

		#region Declarations

		/// <summary>
		/// Either value may be null, since the constructor stores whatever it is given without
		/// checks.
		/// </summary>
		private User _user					= null;
		private UserProfile _userProfile	= null;
		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new insance of this class.
		/// </summary>
		/// <param name="user"></param>
		/// <param name="userProfile"></param>
		public PreUserSaveEventArgs(User user, UserProfile userProfile) {
			this._user			= user;
			this._userProfile	= userProfile;
		}
		#endregion

		#region Properties

		/// <summary>
		/// This gets the user that is being saved.
		/// </summary>
		public User User {
			get {
				return this._user;
			}
		}

		/// <summary>
		/// This gets the user profile that is being saved.
		/// </summary>
		public UserProfile UserProfile {
			get {
				return this._userProfile;
			}
		}
		#endregion

	}
}
