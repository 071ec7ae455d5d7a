/*
 * An abstract base for list controls drawn as an HTML table. A subclass supplies Columns,
 * DataRows, GetValue and GetID. Render writes a header, one row per data row, and optional edit
 * and delete icon cells. A paging row appears when there are more items than one page. The icon
 * links post back "edit:<id>" or "delete:<id>". RaisePostBackEvent splits that string and raises
 * the Edit or Delete event with the deserialized id.
 */
using System;
using System.Web;
using System.Security;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RalbeTo.UI
{
    internal abstract class EditDeleteListBase : ListBase, IPostBackEventHandler 
    {        
        /// <summary>
        /// Each is the width of one action column. With both on, the data columns have 96% left.
        /// </summary>
        protected string DeleteColumnWidth = "2%";
        protected string EditColumnWidth = "2%";
       
        public EditDeleteListBase()
        {          
        }

        protected override void CreateChildControls()
        {
            // The Paging child is created before the base children and added to Controls, so its
            // state takes part in the page lifecycle.
            _paging = new Paging();
            Controls.Add(_paging);
            base.CreateChildControls();            
        }

        private const string DeleteIcon = "images/deleteIcon.gif.aspx";
        private const string EditIcon = "images/editIcon.gif.aspx";

        #region Paging

        private Paging _paging;

        /// <summary>
        /// Each paging property calls EnsureChildControls first, so _paging exists even if it is
        /// read before rendering.
        /// </summary>
        protected int TotalCount
        {
            get
            {
                EnsureChildControls();
                return _paging.TotalItems;
            }
            set
            {
                EnsureChildControls();
                _paging.TotalItems = value;
            }
        }

        protected int CurrentPage
        {
            get
            {
                EnsureChildControls();
                return _paging.CurrentPage;
            }
            set
            {
                EnsureChildControls();
                _paging.CurrentPage = value;
            }
        }

        protected int PageSize
        {
            get
            {
                EnsureChildControls();
                return _paging.PageSize;
            }
            set
            {
                EnsureChildControls();
                _paging.PageSize = value;
            }
        }
        #endregion

        #region abstract members and overrides

        protected abstract string NoItemsFoundMessage { get; }

        protected virtual bool CanEditRow(object row)
        {
            return true;
        }

        protected virtual bool CanDeleteRow(object row)
        {
            return true;
        }

        protected virtual bool HasDeleteColumn
        {
            get { return true;}
        }

        protected virtual bool HasEditColumn
        {
            get { return true; }            
        }
        
        
        #endregion

        #region Events and on[XXXXX] methods

        /// <summary>
        /// The key is static and shared by all instances. Each control keeps its own handlers in
        /// its Events list under that key.
        /// </summary>
        private static object EditEvent = new object();

        protected virtual void OnEdit(object id)
        {
            // When no handler is attached, the edit click does nothing.
            EditDeleteListEventHandler handler = (EditDeleteListEventHandler)Events[EditEvent];
            if (handler != null) 
                handler(this, new EditDeleteListEventArgs(id));
        }

        public event EditDeleteListEventHandler Edit
        {
            add { Events.AddHandler(EditEvent, value); }
            remove { Events.RemoveHandler(EditEvent, value); }
        }

        private static object DeleteEvent = new object();

        protected virtual void OnDelete(object id)
        {
            EditDeleteListEventHandler handler = (EditDeleteListEventHandler)Events[DeleteEvent];
            if (handler != null)
                handler(this, new EditDeleteListEventArgs(id));
        }

        public event EditDeleteListEventHandler Delete
        {
            add { Events.AddHandler(DeleteEvent, value); }
            remove { Events.RemoveHandler(DeleteEvent, value); }
        }
        
        #endregion

        #region IPostbackEventHandler

        void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
        {
            // Splits only at the first colon, so an id that contains colons stays whole. For
            // example, "edit:a:b" gives "edit" and "a:b". Any other command is ignored.
            string[] parms = eventArgument.Split(new char[]{':'}, 2);
            switch (parms[0])
            {
                case "edit":
                    OnEdit(DeserializeID(parms[1]));
                    break;
                case "delete":
                    OnDelete(DeserializeID(parms[1]));
                    break;
            }
        }

        #endregion

        #region Rendering methods

        protected virtual void RenderHeader(HtmlTextWriter writer)
        {
            writer.Write("<tr>");

            // Every column adds one header cell. The Edit and Delete headers follow in the same
            // order as the row cells.
            foreach (ListColumn column in Columns)
                writer.Write("<th style=\"width:{2}\"><div title=\"{1}\">{0}</div></th>", column.Name, column.Description, column.Width);

            if (HasEditColumn)
                writer.Write("<th style=\"width:{2}\"><div title=\"{1}\">{0}</div></th>", "Edit", "Edit", EditColumnWidth);
            if (HasDeleteColumn)
                writer.Write("<th style=\"width:{2}\"><div title=\"{1}\">{0}</div></th>", "Delete", "Delete", DeleteColumnWidth);

            writer.Write("</tr>");
        }

        protected virtual void RenderRow(HtmlTextWriter writer, object row)
        {
            writer.Write("<tr>");

            foreach (ListColumn column in Columns)
                writer.Write("<td>{0}</td>", GetValue(row ,column));
            // A row that cannot be edited still gets an empty cell, so its cells stay lined up
            // with the header.
            if (HasEditColumn && CanEditRow(row))
                writer.Write("<td class=\"edit\"><a href=\"{0}\"><img src=\"{1}\" alt=\"Edit\" border=\"0\" /></a></td>",
                    Page.GetPostBackClientHyperlink(this, String.Format("edit:{0}", SerializeID(GetID(row)))), EditIcon);
            else if (HasEditColumn)
                writer.Write("<td class=\"edit\">&nbsp;</td>");

            if (HasDeleteColumn && CanDeleteRow(row))
                writer.Write("<td class=\"delete\"><a href=\"{0}\"><img src=\"{1}\" alt=\"Delete\" border=\"0\" /></a></td>",
                    Page.GetPostBackClientHyperlink(this, String.Format("delete:{0}", SerializeID(GetID(row)))), DeleteIcon);
            else if (HasDeleteColumn)
                writer.Write("<td class=\"delete\">&nbsp;</td>");
            writer.Write("</tr>");
        }

        protected virtual void RenderNoRows(HtmlTextWriter writer)
        {
            RenderBeginTag(writer);
            RenderHeader(writer);
            // The colspan covers every column. For example, one data column plus edit and delete
            // gives colspan 3.
            writer.Write("<tr><td colspan=\"{0}\"><div class=\"{1}\">{2}</div></td></tr>",
                Columns.Count + (HasDeleteColumn ? 1 : 0) + (HasEditColumn ? 1 : 0), NoItemsMessageClass, NoItemsFoundMessage);
            RenderEndTag(writer);
        }

        protected virtual void RenderPaging(HtmlTextWriter writer)
        {
            // The paging row is written only when there are more items than one page. For example,
            // 25 items with a page size of 10 shows it, and 10 items does not.
            if (_paging.TotalItems > _paging.PageSize)
            {
                writer.Write("<tr><td class=\"{1}\" colspan=\"{0}\">", Columns.Count + (HasDeleteColumn ? 1 : 0) + (HasEditColumn ? 1 : 0), PagingClass);
                _paging.RenderControl(writer);
                writer.Write("</td></tr>");
            }
        }

        protected virtual void RenderBeginTag(HtmlTextWriter writer)
        {
            writer.Write("<table cellspacing=\"0\" cellpadding=\"0\" class=\"{0}\">", TableClass);
        }

        protected virtual void RenderEndTag(HtmlTextWriter writer)
        {
            writer.Write("</table>");
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // An empty list writes the header and the message row only, with no paging row.
            if (this.DataRows.Count == 0)
            {
                this.RenderNoRows(writer);
                return;
            }

            // DataRows is read here again to enumerate it, after the Count check above.
            this.RenderBeginTag(writer);

            //Render the actual header row
            this.RenderHeader(writer);

            //Render rows
            foreach (object row in this.DataRows)
                this.RenderRow(writer, row);

            this.RenderPaging(writer);

            this.RenderEndTag(writer);
        }

        #endregion

    }
}
