using System;
using System.Collections;

namespace RalbeTo.UI
{
	/// <summary>
	///		A column of a list: its identifier, header text, tooltip, width and
	///		the type of control that edits its values inline.
	/// </summary>
	internal class ListColumn
	{
		private int _id;
		private string _name;
		private string _description;
		private string _width;
		private Type _editorType;

		#region Constructors
		public ListColumn( int id , string name , string description , string width ) : this( id , name , description , width , typeof( TextListColumnEditor ) )
		{
		}

		public ListColumn( int id , string name , string description , string width , Type editorType )
		{
			_id = id;
			_name = name;
			_description = description;
			_width = width;
			_editorType = editorType;
		}
		#endregion

		#region Properties
		/// <summary>
		///		Identifier of the column, used as the key of the values passed to inserts and updates.
		/// </summary>
		public int ID
		{
			get { return _id; }
		}

		/// <summary>
		///		Header text of the column.
		/// </summary>
		public string Name
		{
			get { return _name; }
		}

		/// <summary>
		///		Tooltip of the column header.
		/// </summary>
		public string Description
		{
			get { return _description; }
		}

		/// <summary>
		///		Width of the column (a CSS width).
		/// </summary>
		public string Width
		{
			get { return _width; }
		}
		#endregion

		/// <summary>
		///		Creates the control that shows or edits a value of this column in the given mode.
		/// </summary>
		public ListColumnControl GetEditControlInstance( CreateEditMode mode )
		{
			return ( ListColumnControl ) Activator.CreateInstance( _editorType , new object[] { mode } );
		}
	}

	/// <summary>
	///		The columns of a list, in display order.
	/// </summary>
	internal class ListColumnCollection : CollectionBase
	{
		public ListColumnCollection()
		{
		}

		public int Add( ListColumn column )
		{
			return List.Add( column );
		}

		public ListColumn this[ int index ]
		{
			get { return ( ListColumn ) List[ index ]; }
		}
	}
}
