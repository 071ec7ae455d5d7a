/*
 * Renders an admin table of all forum categories. Each category is followed by its forums and an
 * Insert Forum link, with postback links for moving, editing and deleting every row. Each link
 * posts back a "verb:id" argument to this control. RaisePostBackEvent splits that argument. Move
 * requests are carried out at once on the loaded Category or Forum, while edit, delete and insert
 * requests only raise events whose subscribers decide what to do.
 */
namespace RalbeTo.Forums.Admin.UI
{
	using System;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using RalbeTo.Forums.Components;
	using RalbeTo.UI;

	internal class CategoryForumEditList : ControlBase, IPostBackEventHandler
	{
		#region Constants

		/// <summary>
		/// Icon paths are written as they are into img src attributes. The gray edit and delete
		/// icons mark category rows, and the others mark forum rows.
		/// </summary>
		private const string MoveUpIcon = "images/moveUpIcon.gif.aspx";
		private const string MoveDownIcon = "images/moveDownIcon.gif.aspx";
		private const string EditIcon = "images/editIcon.gif.aspx";
		private const string DeleteIcon = "images/deleteIcon.gif.aspx";
		private const string EditIconCategory = "images/editIconGray.gif.aspx";
		private const string DeleteIconCategory = "images/deleteIconGray.gif.aspx";
		/// <summary>
		/// CSS classes shared by the forum rows and the Insert Forum row under each category.
		/// </summary>
		private const string ForumRowClass = "forumRow";
		private const string FirstForumCellClass = "first";

		#endregion

		#region Events

		#region DeleteCategory

		/// <summary>
		/// Static keys that identify each event's handlers in the per-instance base Events list.
		/// </summary>
		private static readonly object CategoryDeleteEvent = new object();

        /// <summary>
        /// Fires when a delete category is selected
        /// </summary>
		public event DataObjectEventHandler DeleteCategory
		{
			add
			{
				base.Events.AddHandler(CategoryDeleteEvent, value);
			}
			remove
			{
				base.Events.RemoveHandler(CategoryDeleteEvent, value);
			}
		}

		#endregion

		#region EditCategory

		private static readonly object CategoryEditEvent = new object();

        /// <summary>
        /// Fires when a edit category is selected
        /// </summary>
		public event DataObjectEventHandler EditCategory
		{
			add
			{
				base.Events.AddHandler(CategoryEditEvent, value);
			}
			remove
			{
				base.Events.RemoveHandler(CategoryEditEvent, value);
			}
		}

		#endregion

		#region InsertCategory

		private static readonly object CategoryInsertEvent = new object();

        /// <summary>
        /// Fires when a insert category is selected
        /// </summary>
		public event EventHandler InsertCategory
		{
			add
			{
				base.Events.AddHandler(CategoryInsertEvent, value);
			}
			remove
			{
				base.Events.RemoveHandler(CategoryInsertEvent, value);
			}
		}

		#endregion

		#region DeleteForum

		private static readonly object ForumDeleteEvent = new object();

        /// <summary>
        /// Fires when a delte forum is selected
        /// </summary>
		public event DataObjectEventHandler DeleteForum
		{
			add
			{
				base.Events.AddHandler(ForumDeleteEvent, value);
			}
			remove
			{
				base.Events.RemoveHandler(ForumDeleteEvent, value);
			}
		}

		#endregion

		#region EditForum

		private static readonly object ForumEditEvent = new object();

        /// <summary>
        /// Fires when a edit forum is selected
        /// </summary>
		public event DataObjectEventHandler EditForum
		{
			add
			{
				base.Events.AddHandler(ForumEditEvent, value);
			}
			remove
			{
				base.Events.RemoveHandler(ForumEditEvent, value);
			}
		}

		#endregion

		#region InsertForum

		private static readonly object ForumInsertEvent = new object();

        /// <summary>
        /// Fires when a insert forum is selected
        /// </summary>
		public event DataObjectEventHandler InsertForum
		{
			add
			{
				base.Events.AddHandler(ForumInsertEvent, value);
			}
			remove
			{
				base.Events.RemoveHandler(ForumInsertEvent, value);
			}
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Each On method looks up its handlers by key and calls them only when one is attached. A
		/// request nobody subscribes to is ignored.
		/// </summary>
		private void OnCategoryDelete(DataObjectEventArg e)
		{
			DataObjectEventHandler handler = (DataObjectEventHandler)base.Events[CategoryDeleteEvent];

			if (handler != null)
			{
				handler(this, e);
			}
		}

		private void OnCategoryEdit(DataObjectEventArg e)
		{
			DataObjectEventHandler handler = (DataObjectEventHandler)base.Events[CategoryEditEvent];

			if (handler != null)
			{
				handler(this, e);
			}
		}

		private void OnCategoryInsert(System.EventArgs e)
		{
			EventHandler handler = (EventHandler)base.Events[CategoryInsertEvent];

			if (handler != null)
			{
				handler(this, e);
			}
		}

		private void OnForumDelete(DataObjectEventArg e)
		{
			DataObjectEventHandler handler = (DataObjectEventHandler)base.Events[ForumDeleteEvent];

			if (handler != null)
			{
				handler(this, e);
			}
		}

		private void OnForumEdit(DataObjectEventArg e)
		{
			DataObjectEventHandler handler = (DataObjectEventHandler)base.Events[ForumEditEvent];

			if (handler != null)
			{
				handler(this, e);
			}
		}

		private void OnForumInsert(DataObjectEventArg e)
		{
			DataObjectEventHandler handler = (DataObjectEventHandler)base.Events[ForumInsertEvent];

			if (handler != null)
			{
				handler(this, e);
			}
		}

		#endregion

		#endregion

        #region Constructor

        public CategoryForumEditList()
		{
		}

		#endregion

		#region Rendering

		/// <summary>
		/// Writes the category header row, then one row per forum, then the Insert Forum row. Every
		/// category action link carries the category ID after the colon, and the name is
		/// HTML-encoded before it is written.
		/// </summary>
		private void RenderCategory(HtmlTextWriter writer, RalbeTo.Forums.Components.Category.ReadOnlyCategory category)
		{
			writer.Write("<tr class=\"{9}\"><td style=\"width:100%\">{0}</td><td><a href=\"{1}\"><img src=\"{2}\" alt=\"Move Category Up\" border=\"0\" /></a></td><td><a href=\"{3}\"><img src=\"{4}\" alt=\"Move Category Down\" border=\"0\" /></a></td><td><a href=\"{5}\"><img src=\"{6}\" alt=\"Edit Category\" border=\"0\" /></a></td><td><a href=\"{7}\"><img src=\"{8}\" alt=\"Delete Category\" border=\"0\" /></a></td></tr>",
				HttpUtility.HtmlEncode(category.Name),
				Page.GetPostBackClientHyperlink(this, "moveCategoryUp:" + category.ID.ToString()),
				MoveUpIcon,
				Page.GetPostBackClientHyperlink(this, "moveCategoryDown:" + category.ID.ToString()),
				MoveDownIcon,
				Page.GetPostBackClientHyperlink(this, "categoryEdit:" + category.ID.ToString()),
				EditIconCategory,
				Page.GetPostBackClientHyperlink(this, "categoryDelete:" + category.ID.ToString()),
				DeleteIconCategory,
				"header");

			// forums, sorted
			foreach(RalbeTo.Forums.Components.Forum.ReadOnlyForum forum in category.Forums)
			{
				RenderForum(writer, forum);
			}

			// The insertForum argument carries the category ID, which is how InsertForum listeners
			// learn where the new forum belongs.
			writer.Write("<tr class=\"{1}\"><td colspan=\"5\" class=\"{2}\"><a href=\"{0}\">Insert Forum</a></td></tr>",
				Page.GetPostBackClientHyperlink(this, "insertForum:" + category.ID.ToString()),
				ForumRowClass,
				FirstForumCellClass);
		}

		/// <summary>
		/// Forum rows use the same five-column layout as category rows, with the first cell marked
		/// by FirstForumCellClass.
		/// </summary>
		private void RenderForum(HtmlTextWriter writer, RalbeTo.Forums.Components.Forum.ReadOnlyForum forum)
		{
			writer.Write("<tr class=\"{9}\"><td class=\"{10}\" style=\"width:100%\">{0}</td><td><a href=\"{1}\"><img src=\"{2}\" alt=\"Move Forum Up\" border=\"0\" /></a></td><td><a href=\"{3}\"><img src=\"{4}\" alt=\"Move Forum Down\" border=\"0\" /></a></td><td><a href=\"{5}\"><img src=\"{6}\" alt=\"Edit Forum\" border=\"0\" /></a></td><td><a href=\"{7}\"><img src=\"{8}\" alt=\"Delete Forum\" border=\"0\" /></a></td></tr>",
				HttpUtility.HtmlEncode(forum.Name),
				Page.GetPostBackClientHyperlink(this, "moveForumUp:" + forum.ID.ToString()),
				MoveUpIcon,
				Page.GetPostBackClientHyperlink(this, "moveForumDown:" + forum.ID.ToString()),
				MoveDownIcon,
				Page.GetPostBackClientHyperlink(this, "forumEdit:" + forum.ID.ToString()),
				EditIcon,
				Page.GetPostBackClientHyperlink(this, "forumDelete:" + forum.ID.ToString()),
				DeleteIcon,
				ForumRowClass, FirstForumCellClass);
		}

        /// <summary>
        /// Categories are read each time the control renders. Postback events run before rendering
        /// in the page lifecycle, so a move made in RaisePostBackEvent happens before the list is
        /// read.
        /// </summary>
        protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<div class=\"{1}\"><table cellpadding=\"0\" cellspacing=\"0\" class=\"{0}\">", "compositeTable", "compositeDiv");

			foreach(RalbeTo.Forums.Components.Category.ReadOnlyCategory category in RalbeTo.Forums.Components.Category.ReadOnlyCategories)
			{
				RenderCategory(writer, category);
			}

			// insertCategory carries -1 only to keep the verb:id shape; the number is not read for
			// this verb.
			writer.Write("<tr class=\"{0}\"><td colspan=\"5\"><a href=\"{1}\">Insert Category</a></td></tr>",
				"header",
				Page.GetPostBackClientHyperlink(this, "insertCategory:" + (-1).ToString()));
			writer.Write("</table></div>");
		}
		
		#endregion

		#region IPostBackEventHandler Members

		/// <summary>
		/// For example, "moveForumUp:12" splits into "moveForumUp" and "12", and forum 12 is loaded
		/// and moved. "forumEdit:12" instead raises EditForum with ID 12. Any verb except
		/// insertCategory needs an ID after the colon, or args[1] throws. An unknown verb does
		/// nothing.
		/// </summary>
		void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
		{
			string[] args = eventArgument.Split(':');
			
			switch(args[0])
			{
				case "moveCategoryUp":
					// Move requests change the stored order directly and raise no event.
					RalbeTo.Forums.Components.Category.LoadCategory(System.Convert.ToInt32(args[1])).MoveUp();
					break;
				case "moveCategoryDown":
					RalbeTo.Forums.Components.Category.LoadCategory(System.Convert.ToInt32(args[1])).MoveDown();
					break;
				case "categoryDelete":
					// Delete requests are only reported; removing the item is left to the
					// DeleteCategory subscribers.
					OnCategoryDelete(new DataObjectEventArg(System.Convert.ToInt32(args[1])));
					break;
				case "categoryEdit":
					OnCategoryEdit(new DataObjectEventArg(System.Convert.ToInt32(args[1])));
					break;
				case "moveForumUp":
					RalbeTo.Forums.Components.Forum.LoadForum(System.Convert.ToInt32(args[1])).MoveUp();
					break;
				case "moveForumDown":
					RalbeTo.Forums.Components.Forum.LoadForum(System.Convert.ToInt32(args[1])).MoveDown();
					break;
				case "forumDelete":
					OnForumDelete(new DataObjectEventArg(System.Convert.ToInt32(args[1])));
					break;
				case "forumEdit":
					OnForumEdit(new DataObjectEventArg(System.Convert.ToInt32(args[1])));
					break;
                case "insertCategory":
					// InsertCategory subscribers receive no ID.
					OnCategoryInsert(System.EventArgs.Empty);
					break;
				case "insertForum":
					OnForumInsert(new DataObjectEventArg(System.Convert.ToInt32(args[1])));
					break;
			}
		}

		#endregion
	}
}
