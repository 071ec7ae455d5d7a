using System;

namespace RalbeTo.UI
{
	/// <summary>
	///		Carries the identifier of the row an <see cref="EditDeleteListBase"/> raised Edit or Delete for.
	/// </summary>
	internal class EditDeleteListEventArgs : EventArgs
	{
		private object _id;

		public EditDeleteListEventArgs( object id )
		{
			_id = id;
		}

		/// <summary>
		///		Identifier of the row.
		/// </summary>
		public object ID
		{
			get { return _id; }
		}
	}
}
