/*
 * Pages through recorded exception reports for an admin list built on EditDeleteListBase, which
 * asks this class for its columns, rows, row IDs and cell values. The column set is static and
 * built on first use, so every instance shares it. Each time the rows are read, the tracker
 * returns only the current page along with the count of all reports, and that count is copied to
 * TotalCount for the pager.
 */
using System;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Components;

namespace RalbeTo.Forums.Admin.UI
{
    /// <summary>
    /// Pages through the recorded exception reports, newest first; Edit opens a report.
    /// </summary>
    internal class ExceptionList : EditDeleteListBase
    {
        private static ListColumnCollection columns = null;

        const int OccurredColumn = 1;
        const int ExceptionTypeColumn = 2;

        public ExceptionList()
            : base()
        {
        }

        /// <summary>
        /// Fills a local collection first. Each column's ID is one of the constants that GetValue
        /// switches on.
        /// </summary>
        private static void BuildColumnCollection()
        {
            ListColumnCollection built = new ListColumnCollection();
            built.Add(new ListColumn(OccurredColumn, "Occurred", "", "30%"));
            built.Add(new ListColumn(ExceptionTypeColumn, "Exception", "", "66%"));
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
            get { return "No exceptions were found."; }
        }

        protected override ICollection DataRows
        {
            get
            {
                // Makes sure child controls exist before the paging state is read.
                EnsureChildControls();
                int total;
                // CurrentPage and the application's page size pick the slice, and total receives
                // the count of every report. For example, with 45 reports and a page size of 20,
                // the last page holds 5 rows while TotalCount is still 45.
                ExceptionTracker.ReadOnlyExceptionCollection coll = ExceptionTracker.GetPagedList(CurrentPage, Application.DefaultPageSize, out total);
                TotalCount = total;
                return coll;
            }
        }

        protected override object GetID(object row)
        {
            return ((ExceptionTracker.ReadOnlyException)row).ID;
        }

        protected override object GetValue(object row, ListColumn column)
        {
            ExceptionTracker.ReadOnlyException exception = (ExceptionTracker.ReadOnlyException)row;
            switch (column.ID)
            {
                case OccurredColumn:
                    // The current context formats the date and the time separately, and they are
                    // joined with one space.
                    return String.Format("{0} {1}", RalbeTo.Context.Current.FormatDate(exception.Occurred), RalbeTo.Context.Current.FormatTime(exception.Occurred));
                case ExceptionTypeColumn:
                    // Unlike the date cell, the type text is HTML-encoded before it is returned.
                    return System.Web.HttpUtility.HtmlEncode(exception.ExceptionType);
            }
            // Any other column ID yields null.
            return null;
        }
    }
}
