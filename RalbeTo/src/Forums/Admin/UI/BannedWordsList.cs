/*
 * Adapts BannedWord records to the inline-edit list with two text columns, word and replacement,
 * keyed 1 and 2. The base list reads rows through GetEditList and GetValue. It hands Insert and
 * Update dictionaries keyed by those same column IDs. Invalid objects are registered with the
 * current context, and returning false keeps the list's editors as they are.
 */
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.Admin.UI
{
	/// <summary>
	///		Lists banned words for inline editing by the admin utility.
	/// </summary>
	internal class BannedWordsList : RalbeTo.UI.InlineEditListBase
	{
		/// <summary>
		/// These IDs are the keys Insert and Update use to read values, so they must stay distinct.
		/// </summary>
		const int WordColumn = 1;
		const int ReplacementColumn = 2;

		public BannedWordsList()
		{
		}

		static RalbeTo.UI.ListColumnCollection columns = null;
		#region Static Methods
		static void BuildColumnCollection()
		{
			ListColumnCollection built = new ListColumnCollection();
			// The 60% and 36% columns plus the two 2% button columns add up to 100%.
			built.Add( new ListColumn( WordColumn , "Censored Word" , "" , "60%" , typeof( TextListColumnEditor ) )  );
			built.Add( new ListColumn( ReplacementColumn , "Replacement" , "" , "36%" , typeof( TextListColumnEditor ) )  );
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
				return BannedWord.GetEditList ();
			}
		}
		#endregion

		#region Method Overrides

		protected override object GetID(object row)
		{
			// This is a direct cast, so each row from GetEditList must be a BannedWord.
			return ( ( BannedWord ) row ).ID;
		}

		protected override object GetValue(object row, ListColumn column)
		{
			switch( column.ID )
			{
				case WordColumn:
					return ( ( BannedWord ) row ).Word;
				case ReplacementColumn:
					return ( ( BannedWord ) row ).ReplacementWord;
				default:
					return null;
			}
		}

		protected override bool Insert(IDictionary values)
		{
			BannedWord bw = BannedWord.NewBannedWord ( values[ WordColumn ] as string , values[ ReplacementColumn ] as string );
			if( bw.IsValid )
			{
				bw.Save ();
				return true;
			}
			else
			{
				RalbeTo.Context.Current.AddInvalidComponent( bw );
				return false;
			}
		}

		protected override bool Update(object id, IDictionary values)
		{
			// Looks up the id in a fresh edit list; both fields are set before IsValid is checked.
			BannedWord bw = BannedWord.GetEditList().FindByID ( ( int ) id );
			if( bw != null )
			{
				bw = bw.Clone() as BannedWord;
				bw.Word = values[ WordColumn ] as string;
				bw.ReplacementWord = values [ ReplacementColumn ] as string;
				if( bw.IsValid )
				{
					bw.Save();
					return true;
				}
				else
				{
					RalbeTo.Context.Current.AddInvalidComponent( bw );
					return false;
				}
			}
			// Returning true when the id is gone lets the list leave edit mode.
			return true;
		}

		protected override void Delete(object id)
		{
			BannedWord.Delete ( (int) id );
		}
		#endregion
	}
}
