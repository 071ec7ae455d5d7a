/*
 * Supplies an inline-edit list of banned email patterns: one text column, rows from
 * BannedEmail.LoadAll, and insert, update and delete handlers. Entered text is wrapped in a
 * Wildcard; invalid records are reported through the context and the handler returns false.
 */
using System.Collections;

using RalbeTo.Forums;
using RalbeTo.Security;

namespace RalbeTo.UI
{
	internal class BannedEmailsList : InlineEditListBase
	{
        public BannedEmailsList()
        {
        }

		/// <summary>
		/// Serves both as the column ID and as the key into the values dictionaries passed to
		/// Insert and Update.
		/// </summary>
		private const int EmailColumn = 1;
		private static ListColumnCollection columns = null;
		private static void BuildColumnCollection()
		{
			ListColumnCollection built = new ListColumnCollection();

			built.Add(new ListColumn(EmailColumn, "Banned Emails", "", "96%", typeof(TextListColumnEditor)));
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
				return BannedEmail.LoadAll();
			}
		}

		protected override object GetID(object row)
		{
			return ((RalbeTo.Security.BannedEmail)row).ID;
		}

		/// <summary>
		/// Any column other than EmailColumn yields null.
		/// </summary>
		protected override object GetValue(object row, ListColumn column)
		{
			int col = column.ID;

			if(col == EmailColumn) return ((RalbeTo.Security.BannedEmail)row).Email.ToString();

			return null;
		}

		protected override bool Insert(System.Collections.IDictionary values)
		{
			// A missing or non-string value reaches Wildcard as null through the as cast.
			BannedEmail email = BannedEmail.NewBannedEmail(new Wildcard(values[EmailColumn] as string));
			if(email.IsValid)
			{
				email.Save();

				return true;
			}
			else
			{
				RalbeTo.Context.Current.AddInvalidComponent(email);

				return false;	
			}
		}

		protected override bool Update(object id, System.Collections.IDictionary values)
		{
			// An ID that no longer exists returns true without saving, so it is treated as done
			// rather than as a failure.
			BannedEmail em = BannedEmail.LoadAll().FindByID((int)id);
			if(em == null) return true;
			// Edits go to the clone, not to the object held in the loaded collection.
			em = em.Clone() as BannedEmail;

			em.Email = new Wildcard(values[EmailColumn] as string);

			if(em.IsValid) 
			{
				em.Save();

				return true;
			}
			else
			{
				RalbeTo.Context.Current.AddInvalidComponent(em);

				return false;
			}
		}

		/// <summary>
		/// The base list passes back the boxed int that GetID returned.
		/// </summary>
		protected override void Delete(object id)
		{
			BannedEmail.Delete((int)id);
		}
	}
}
