/*
 * Adapts BannedExtension records to the inline-edit list. It has one text column, whose ID 1 keys
 * both the displayed value and the dictionaries passed to Insert and Update. Valid input is saved.
 * Invalid input is registered with the current context and false is returned, which leaves the
 * list's editors unchanged.
 */
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.Admin.UI
{
	internal class BannedExtensionsList : RalbeTo.UI.InlineEditListBase
	{
		/// <summary>
		/// Built once on the first read of Columns and then shared by every instance; two
		/// simultaneous first reads each build an equivalent collection.
		/// </summary>
		static RalbeTo.UI.ListColumnCollection columns = null;

		const int ExtensionColumn = 1;

		public BannedExtensionsList()
		{
		}

		#region Static Methods
		static void BuildColumnCollection()
		{
			ListColumnCollection built = new ListColumnCollection();
			// A width of 96% plus the base list's two 2% button columns fills 100% of the row.
			built.Add( new ListColumn( BannedExtensionsList.ExtensionColumn , "Banned File Extension" , "" , "96%" , typeof( TextListColumnEditor ) )  );
			// Published only once filled, so a concurrent first request never sees it half built.
			columns = built;
		}
		#endregion
		#region Property Overrides
		protected override ListColumnCollection Columns
		{
			get
			{
				if( columns == null )
					BuildColumnCollection();
				return columns;
			}
		}

		protected override System.Collections.ICollection DataRows
		{
			get
			{
				return BannedExtension.LoadAll ();
			}
		}
		#endregion

		#region Method Overrides

		protected override object GetID(object row)
		{
			return ( row as BannedExtension ).ID;
		}

		protected override object GetValue(object row, ListColumn column)
		{
			switch( column.ID )
			{
				case BannedExtensionsList.ExtensionColumn:
					return ( row as BannedExtension ).Extension.ToString();
				default:
					return null;
			}
		}

		protected override bool Insert(IDictionary values)
		{
			// HandleInsert builds the dictionary keyed by column ID, so for an entry "exe"
			// values[1] is "exe".
			BannedExtension be = BannedExtension.NewBannedExtension( values[ BannedExtensionsList.ExtensionColumn ] as string );
			
			if( be.IsValid )
			{
				be.Save(); 
				return true;
			}
			else
			{
				RalbeTo.Context.Current.AddInvalidComponent( be );
				return false;
			}
		}

		protected override bool Update(object id, IDictionary values)
		{
			// The list is reloaded, and the edits go to the object Clone returns rather than to
			// the one found.
			BannedExtension be = RalbeTo.Forums.Components.BannedExtension.LoadAll().FindByID( ( int ) id );
			if( be != null )
			{
				be = be.Clone() as RalbeTo.Forums.Components.BannedExtension;
				be.Extension = values[ BannedExtensionsList.ExtensionColumn ] as string;
				if( be.IsValid )
				{
					be.Save();
					return true;
				}
				else
				{
					RalbeTo.Context.Current.AddInvalidComponent( be );
					return false;
				}
			}
			// No record with this id means there is nothing to save; returning true lets the list
			// leave edit mode.
			return true;
		}

		protected override void Delete(object id)
		{
			BannedExtension.Delete ( (int) id );
		}
		#endregion
	}
}
