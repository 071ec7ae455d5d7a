/*
 * Declares what every list must supply: rows, columns, a row id and a cell value. It also holds
 * shared CSS class names and converts row ids to and from strings so they can travel in command
 * arguments and posts.
 */
using System;
using System.Collections;
using System.Web.UI;

namespace RalbeTo.UI
{
	/// <summary>
	///		Base class for all lists, either paged or otherwise.
	/// </summary>
	/// <remarks>
	///		Derived classes must implement 
	///		<see cref='RalbeTo.UI.ListBase.GetID'/> , 
	///		<see cref='RalbeTo.UI.ListBase.GetValue'/> , and
	///		<see cref='RalbeTo.UI.ListBase.DataRows'/>
	/// </remarks>
	internal abstract class ListBase : ControlBase , INamingContainer
	{
		/// <summary>
		/// Class names written into list markup; InlineEditListBase.Render uses TableClass and
		/// ValidationSummaryClass.
		/// </summary>
		public const string NoItemsMessageClass = "noitems";
		public const string TableClass = "listTable";
		public const string TableDivClass = "listTableDiv";
		public const string PagingClass = "paging";
		public const string ValidationSummaryClass = "validationSummary";

		#region Protected abstract members
		/// <summary>
		///		An <see cref="ICollection"/> of rows that will be rendered in
		///		the list.
		/// </summary>
    protected abstract ICollection DataRows{ get; }

		/// <summary>
		///		A collection of columns to be rendered in the list.
		/// </summary>
    protected abstract ListColumnCollection Columns{ get; }

		#endregion
		#region Protected virtual members
		/// <summary>
		///		Gets the identifier for the specified row.
		/// </summary>
		/// <param name="row">Object from one of the <see cref="DataRows">DataGrid rows</see>.</param>
		protected abstract object GetID( object row );

		/// <summary>
		///		Gets the value of the row at the specified <see cref="ListColumn"/>.
		/// </summary>
		/// <param name="row">The row to be evaluated.</param>
		/// <param name="column">The column to be evaluated for <paramref name="row"/>.</param>
		protected abstract object GetValue( object row , ListColumn column );
		#endregion

		public ListBase()
		{
		}

		/// <summary>
		///		Serializes an object id into a state suitable for passing through posts/url
		///	</summary>
		/// <remarks>
		///		MAC'd with the machine key alone: Mono's LosFormatter stores a key modifier as the
		///		application's validation key, which would void every view state signed before.
		/// </remarks>
		protected string SerializeID( object ID )
		{
			// With enableMac true, the output carries a MAC over the serialized id, and a changed
			// string fails the check on deserialize.
			LosFormatter los = new LosFormatter ( true , ( string ) null ) ;
			System.IO.StringWriter writer = new System.IO.StringWriter ( ) ;
			los.Serialize ( writer , ID ) ;
			// The returned text is what InlineRow puts in each button's CommandArgument.
			return writer.ToString ( ) ;
		}
		/// <summary>
		///		Deserializes a row's identifier from its serialized form.
		/// </summary>
		protected object DeserializeID( string ID )
		{
			// Must use the same constructor arguments as SerializeID, or the MAC will not match
			// and Deserialize throws.
			LosFormatter los = new LosFormatter ( true , ( string ) null ) ;
			return los.Deserialize ( ID ) ;
		}
	}
}
