/*
 * Supplies an inline-edit list of banned username patterns: one text column, rows from
 * BannedUsername.GetAll, and insert, update and delete handlers. Entered names are wrapped in a
 * Wildcard. A record that fails validation is added to the context's invalid components and the
 * handler returns false, while a successful save returns true.
 */
using System.Collections;

using RalbeTo.Forums;
using RalbeTo.Security;

namespace RalbeTo.UI
{
	internal class BannedUsernamesList : InlineEditListBase
	{
        public BannedUsernamesList()
        {
        }
        
		/// <summary>
		/// Doubles as the column ID and the key that Insert and Update read from the values
		/// dictionary.
		/// </summary>
		private const int UsernameColumn = 1;
		private static ListColumnCollection columns = null;
		private static void BuildColumnCollection()
		{
			ListColumnCollection built = new ListColumnCollection();

			built.Add(new ListColumn(UsernameColumn, "Banned Usernames", "", "96%", typeof(TextListColumnEditor)));
			// Published only once filled, so a concurrent first request never sees it half built.
			columns = built;
		}

		protected override ListColumnCollection Columns
		{
			get
			{
				if(columns == null) BuildColumnCollection();

				return columns;
			}
		}

		protected override System.Collections.ICollection DataRows
		{
			get 
			{
				return BannedUsername.GetAll();
			}
		}

		protected override object GetID(object row)
		{
			return ((RalbeTo.Security.BannedUsername)row).ID;
		}

		/// <summary>
		/// Only UsernameColumn has a value; any other column returns null.
		/// </summary>
		protected override object GetValue(object row, ListColumn column)
		{
			int col = column.ID;

			if(col == UsernameColumn) return ((RalbeTo.Security.BannedUsername)row).Name.ToString();

			return null;
		}

		protected override bool Insert(System.Collections.IDictionary values)
		{
			// If the value is missing or not a string, the as cast hands null to Wildcard.
			BannedUsername username = BannedUsername.NewBannedUsername(new Wildcard(values[UsernameColumn] as string));
			if(username.IsValid)
			{
				username.Save();

				return true;
			}
			else
			{
				RalbeTo.Context.Current.AddInvalidComponent(username);

				return false;	
			}
		}

		protected override bool Update(object id, System.Collections.IDictionary values)
		{
			BannedUsername name = BannedUsername.GetAll().FindByID((int)id);
			// An ID not found among the loaded names returns true, with nothing saved.
			if(name == null) return true;
			// The Name change is made on the clone, leaving the collection's object as loaded.
			name = name.Clone() as BannedUsername;

			name.Name = new Wildcard(values[UsernameColumn] as string);

			if(name.IsValid) 
			{
				name.Save();

				return true;
			}
			else
			{
				RalbeTo.Context.Current.AddInvalidComponent(name);

				return false;
			}
		}

		/// <summary>
		/// Receives the boxed int produced by GetID.
		/// </summary>
		protected override void Delete(object id)
		{
			BannedUsername.Delete((int)id);
		}
	}
}
