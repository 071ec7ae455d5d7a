/*
 * Supplies an inline-edit list of banned IP patterns: one text column, rows from BannedIP.GetAll,
 * and insert, update and delete handlers. Text is wrapped in a Wildcard before validation; an
 * invalid record is reported through the context and the handler returns false.
 */
using System.Collections;

using RalbeTo.Forums;
using RalbeTo.Security;

namespace RalbeTo.UI
{
	internal class BannedIPsList : InlineEditListBase
	{
        public BannedIPsList()
        {
        }
        
		/// <summary>
		/// Both the column ID and the key into the values passed to Insert and Update.
		/// </summary>
		private const int IPColumn = 1;
		private static ListColumnCollection columns = null;
		private static void BuildColumnCollection()
		{
			ListColumnCollection built = new ListColumnCollection();

			built.Add(new ListColumn(IPColumn, "Banned IP Addresses", "", "96%", typeof(TextListColumnEditor)));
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
				return BannedIP.GetAll();
			}
		}

		protected override object GetID(object row)
		{
			return ((RalbeTo.Security.BannedIP)row).ID;
		}

		/// <summary>
		/// Returns null for any column other than IPColumn.
		/// </summary>
		protected override object GetValue(object row, ListColumn column)
		{
			int col = column.ID;

			if(col == IPColumn) return ((RalbeTo.Security.BannedIP)row).IP.ToString();

			return null;
		}

		protected override bool Insert(System.Collections.IDictionary values)
		{
			// The as cast passes null to Wildcard when the value is missing or not a string.
			BannedIP ip = BannedIP.NewBannedIP(new Wildcard(values[IPColumn] as string));
			if(ip.IsValid)
			{
				ip.Save();

				return true;
			}
			else
			{
				RalbeTo.Context.Current.AddInvalidComponent(ip);

				return false;	
			}
		}

		protected override bool Update(object id, System.Collections.IDictionary values)
		{
			BannedIP ip = BannedIP.GetAll().FindByID((int)id);
			// A row deleted in the meantime returns true without saving anything.
			if(ip == null) return true;
			// The new IP is set on the clone rather than on the object from GetAll.
			ip = ip.Clone() as BannedIP;

			ip.IP = new Wildcard(values[IPColumn] as string);

			if(ip.IsValid) 
			{
				ip.Save();

				return true;
			}
			else
			{
				RalbeTo.Context.Current.AddInvalidComponent(ip);

				return false;
			}
		}

		/// <summary>
		/// The id is the boxed int from GetID, unboxed before deletion.
		/// </summary>
		protected override void Delete(object id)
		{
			BannedIP.Delete((int)id);
		}
	}
}
