/*
 * A fixed set of email templates shown as a one-column list. The template ids are hard-coded,
 * loaded by EmailTemplate.Load and rendered by EditDeleteListBase. There is no delete column, but
 * the inherited edit column remains, so each row has only an edit link.
 */
using System;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Components;

namespace RalbeTo.Forums.Admin.UI
{
    internal class ForumEmailList : EditDeleteListBase
    {        
        /// <summary>
        /// Static, so one column collection is shared by every instance and built on first use.
        /// </summary>
        private static ListColumnCollection columns = null;

        const int NameColumn = 1;

        public ForumEmailList()
            : base()
        {  
        }

        private static void BuildColumnCollection()
        {
            ListColumnCollection built = new ListColumnCollection();            
            built.Add(new ListColumn(NameColumn, "Email Template", "", "98%"));
            // Published only once filled, so a concurrent first request never sees it half built.
            columns = built;
        }

        protected override ListColumnCollection Columns
        {
            get 
            {
                // Two first requests may both build a collection. Each one is complete, and the
                // last assignment wins.
                if (columns == null)
                    BuildColumnCollection();
                return columns;
            }
        }

        protected override string NoItemsFoundMessage
        {
            get { return "No emails were found."; }
        }

        protected override ICollection DataRows
        {
            get 
            {
                // The array and the load are redone on every read. Render reads DataRows twice,
                // once for Count and once to enumerate, so each render loads the templates twice.
                Guid[] ids = new Guid[]{new Guid("39dbf3dd-e7bf-4e41-a8a3-1c07b7c1bf39"), new Guid("98c7072b-917b-43b5-877f-0c1479014f1f"),
                    new Guid("befc4350-e80c-4b0c-87f1-8ceac553444a"), new Guid("00fa6a9e-ee18-43dc-af05-ab504d945e0d"), new Guid("75cc64b3-a753-486c-851f-40b45eb48cf8"),
                    new Guid("1f0782c3-6a2d-4c3d-a068-49f15d3ce708"), new Guid("6b15b99a-c6bd-47fc-a1da-95304cab5ad5"), new Guid("e7779e3f-2fe0-4da2-94d4-305458780188"),
                    new Guid("bd4155f4-578b-42c7-acbb-2afa7de4c874"), new Guid("774c5816-6cd7-484e-93aa-6625eca933ea"), new Guid("2c7b60c6-1515-4d73-a177-1e888307fe8e"),
                    new Guid("810c22a4-aa76-4a9e-a739-6a488c9369c6"), new Guid("43b0c77f-fc8f-4e77-825f-d35ec45fdb68"), new Guid("698a8184-d9ee-48bb-8638-db1b2cedf7dd")};
                return EmailTemplate.Load(ids, null);
            }
        }

        /// <summary>
        /// The Name column is 98% wide and the inherited edit column is 2%, which fills 100% with
        /// no delete column.
        /// </summary>
        protected override bool HasDeleteColumn
        {
            get
            {
                return false;
            }
        }

        protected override object GetID(object row)
        {
            return ((EmailTemplate)row).ID;
        }

        /// <summary>
        /// Any column other than NameColumn gives null, and String.Format writes null as an empty
        /// cell.
        /// </summary>
        protected override object GetValue(object row, ListColumn column)
        {
            switch (column.ID)
            {
                case NameColumn:
                    return ((EmailTemplate)row).Name;
            }
            return null;
        }
    }

}
