/*
 * Event data that carries the integer ID of a data object; the constructor sets the ID and the ID
 * property can change it.
 */
using System;

namespace RalbeTo.UI {
	/// <summary>
	/// Event arguements for basic data objects.
	/// </summary>
	public class DataObjectEventArg:EventArgs {

		#region Declarations
		/// <summary>
		/// -1 is only the field default; the sole constructor always overwrites it.
		/// </summary>
		private int _id	= -1;
		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new instance of the class.
		/// </summary>
		/// <param name="id"></param>
		public DataObjectEventArg(int id) {
			this._id	= id;
		}

		#endregion

		#region Properties

		/// <summary>
		/// This gets/sets the id of the data object.
		/// </summary>
		public int	ID {
			get {
				return this._id;
			}
			set {
				this._id	= value;
			}
		}
		#endregion
	}
}
