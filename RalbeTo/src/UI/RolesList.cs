/*
 * Lists every role by name in a single column for the edit and delete list base. Rows are the
 * roles returned by Role.LoadAll, which is called again on each read of DataRows.
 */
using System.Collections;

namespace RalbeTo.UI
{
	internal class RolesList : EditDeleteListBase
	{
		const int NameColumn = 0;

		/// <summary>
		/// Built on first use and then shared by every RolesList instance.
		/// </summary>
		static private ListColumnCollection columns = null;

		static private void BuildColumnCollection()
		{
			ListColumnCollection built = new ListColumnCollection();
			built.Add(new ListColumn(NameColumn, "Name", "", "96%"));
			// Published only once filled, so a concurrent first request never sees it half built.
			columns = built;
		}

		protected override ListColumnCollection Columns
		{
			get
			{
				if (columns == null)
					BuildColumnCollection();
				
				return columns;
			}
		}

		protected override string NoItemsFoundMessage
		{
			get
			{ return "No roles were found."; }
		}

		protected override object GetID(object row)
		{
			return ((RalbeTo.Security.Role.ReadOnlyRole)row).ID;
		}

		/// <summary>
		/// Any column other than the name column yields null.
		/// </summary>
		protected override object GetValue(object row, ListColumn column)
		{
			switch (column.ID)
			{
			case NameColumn:
				return ((RalbeTo.Security.Role.ReadOnlyRole)row).Name;
			}

			return null;
		}

		protected override ICollection DataRows
		{
			get
			{
				return RalbeTo.Security.Role.LoadAll();
			}
		}
	}
}
