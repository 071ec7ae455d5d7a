/*
 * Lists every forum theme through EditDeleteListBase, which asks this class for the shared column
 * set, the rows, and each row's ID and cell values. The rows are the read-only themes from
 * ForumTheme.GetThemes. A row offers deletion only when its theme is editable.
 */
using System;
using System.Collections;
using System.Web;
using RalbeTo.UI;
using RalbeTo.Forums.Components.Theme;

namespace RalbeTo.Forums.Admin.UI
{
    /// <summary>
    /// Lists the forum themes of the theme directory; Edit opens a theme, Delete removes an
    /// editable one.
    /// </summary>
    internal class ForumThemesList : EditDeleteListBase
    {
        private static ListColumnCollection columns = null;

        const int NameColumn = 1;
        const int DescriptionColumn = 2;
        const int AuthorColumn = 3;

        public ForumThemesList()
            : base()
        {
        }

        private static void BuildColumnCollection()
        {
            ListColumnCollection built = new ListColumnCollection();
            built.Add(new ListColumn(NameColumn, "Name", "", "30%"));
            built.Add(new ListColumn(DescriptionColumn, "Description", "", "46%"));
            built.Add(new ListColumn(AuthorColumn, "Author", "", "20%"));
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
            get { return "No themes were found."; }
        }

        protected override ICollection DataRows
        {
            // Reads the themes afresh each time the rows are requested, and no paging is applied
            // here.
            get { return ForumTheme.GetThemes(); }
        }

        protected override bool CanDeleteRow(object row)
        {
            // A theme that is not editable returns false, which the base list consults for that
            // row.
            return ((ForumTheme.ReadOnlyForumTheme)row).Editable;
        }

        protected override object GetID(object row)
        {
            // The theme's ID identifies the row to the base list.
            return ((ForumTheme.ReadOnlyForumTheme)row).ID;
        }

        protected override object GetValue(object row, ListColumn column)
        {
            // All three text fields are HTML-encoded before they reach the cell, and an unknown
            // column gives null.
            ForumTheme.ReadOnlyForumTheme theme = (ForumTheme.ReadOnlyForumTheme)row;
            switch (column.ID)
            {
                case NameColumn:
                    return HttpUtility.HtmlEncode(theme.Name);
                case DescriptionColumn:
                    return HttpUtility.HtmlEncode(theme.Description);
                case AuthorColumn:
                    return HttpUtility.HtmlEncode(theme.Author);
            }
            return null;
        }
    }
}
