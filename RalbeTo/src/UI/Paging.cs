/*
 * Splits TotalItems items into pages of PageSize and renders links to them, with pages counted
 * from zero internally and shown from one. All state lives in ViewState. In link mode the current
 * page is first read from the "pg" query value. In postback mode a link sends "page:N", and
 * RaisePostBackEvent passes N to the PageChanged handlers before storing it. Render fills a
 * parameter set for the "SD_Paging" layout when a layout provider exists and otherwise writes
 * spans and anchors, using the same First, Previous, window, Next and Last conditions on both
 * paths.
 */
using System;
using System.Web;
using System.Web.UI;
using System.ComponentModel;

namespace RalbeTo.UI
{

	[DefaultEvent("PageChanged")]
	internal class Paging : ControlBase, INamingContainer, IPostBackEventHandler
	{
		/// <summary>
		/// Key under which PageChanged handlers are stored in Events, shared by every Paging
		/// instance.
		/// </summary>
		private static object PageChangedEvent = new object();

		public event PagingEventHandler PageChanged
		{
			add
			{ Events.AddHandler(PageChangedEvent, value); }
			remove
			{ Events.RemoveHandler(PageChangedEvent, value); }
		}

		/// <summary>
		/// Returns false only when a handler sets Cancel, so the caller leaves CurrentPage
		/// unchanged; with no handlers the change proceeds. Handlers see the requested index as the
		/// args' CurrentPage.
		/// </summary>
		protected bool OnPageChange(int index)
		{
			PagingEventHandler handler = (PagingEventHandler) Events[PageChangedEvent];
			if (handler != null)
			{
				PagingEventArgs e = new PagingEventArgs(PageSize, index, TotalItems, false);
				handler(this, e);
				return !e.Cancel;
			}
			return true;
		}

		private string GetPageLink(int page)
		{
			if (UsePostBacks)
			{
				// The postback argument "page:N" is what RaisePostBackEvent splits on the colon.
				return Page.GetPostBackClientHyperlink(this, string.Format("page:{0}", page));
			}
			else
			{
				// Without a BaseUri the request's own URL is used, so its other query values stay
				// in the link while "pg" is given the zero-based index.
				string uri = BaseUri;
				if (uri == null)
					uri = HttpContext.Current.Request.Url.ToString();

				return Globals.ModifyQueryValue(uri, "pg", page.ToString());
			}
		}

		/// <summary>
		/// Rounds up: 23 items at a page size of 10 give 23 / 10 = 2, plus one for the remainder of
		/// 3, so 3 pages. Zero items give zero pages, which both render paths treat as nothing to
		/// show.
		/// </summary>
		private int GetPageCount()
		{
			if (TotalItems == 0)
				return 0;

			int pageCount = TotalItems / PageSize;
			if (TotalItems % PageSize > 0)
				pageCount++;

			return pageCount;
		}

		public int CurrentPage
		{
			get
			{
				// A stored value wins. Otherwise, and only in link mode, "pg" is read and stored
				// through the setter, so later reads come from ViewState. Without either source
				// the first page, index 0, is used.
				object currentPage = ViewState["currentPage"];
				if (currentPage == null)
				{
					if (!UsePostBacks)
						if (HttpContext.Current.Request["pg"] != null)
						{
							CurrentPage = Convert.ToInt32(HttpContext.Current.Request["pg"]);
							return CurrentPage;
						}
						else
							return 0;
					else
						return 0;
				}
				else
					return (int)currentPage;
			}
			set
			{
				ViewState["currentPage"] = value;
			}
		}

		public int PageSize
		{
			get
			{
				object pageSize = ViewState["pageSize"];
				if (pageSize == null)
					return Application.DefaultPageSize;
				else
					return (int) pageSize;
			}
			set
			{
				ViewState["pageSize"] = value;
			}
		}

		public int TotalItems
		{
			get
			{
				object totalItems = ViewState["totalItems"];
				if (totalItems == null)
					return 0;
				else
					return (int) totalItems;
			}
			set
			{
				ViewState["totalItems"] = value;
			}
		}

		public bool UsePostBacks
		{
			get
			{
				object usePostBacks = ViewState["UsePostBacks"];
				if (usePostBacks == null)
					return true;
				else
					return (bool)usePostBacks;
			}
			set
			{
				ViewState["UsePostBacks"] = value;
			}
		}

		public string BaseUri
		{
			get
			{
				return ViewState["BaseUri"] as string;
			}
			set
			{
				ViewState["BaseUri"] = value;
			}
		}

		void IPostBackEventHandler.RaisePostBackEvent(string eventArgument)
		{
			// Only the "page" command is acted on, and the page is stored only if no handler
			// cancels it.
			string[] parts = eventArgument.Split(':');
			int page = Convert.ToInt32(parts[1]);

			switch (parts[0])
			{
				case "page":
					if (OnPageChange(page))
						CurrentPage = page;
					break;
			}
		}

		#region SkinLayout

		private string SkinRender()
		{
			int pageCount = GetPageCount();

			if (pageCount <= 1)
				return string.Empty;

			System.Collections.IDictionary p = GetLayoutProvider().GetParameterSet();

			// First is offered only when index 0 lies outside the window of numbered links: at
			// CurrentPage 3 the window starts at index 1.
			p["HasFirst"] = (CurrentPage >= 3 && pageCount > 5);

			if (CurrentPage >= 3 && pageCount > 5)
				p["FirstLink"] = GetPageLink(0);

			p["HasPrevious"] = HasPrevious;

			if (HasPrevious)
				p["PreviousLink"] = GetPageLink(CurrentPage - 1);

			GeneratePagingButtons(p);

			p["HasNext"] = HasNext;

			if (HasNext)
				p["NextLink"] = GetPageLink(CurrentPage + 1);

			// Last is offered only when the final index lies outside the window: with 10 pages,
			// CurrentPage 6 shows indices 4 to 8 and 6 + 3 < 10 holds, while CurrentPage 7 shows 5
			// to 9 and the test fails.
			p["HasLast"] = (CurrentPage + 3 < pageCount && pageCount > 5);
			if (CurrentPage + 3 < pageCount && pageCount > 5)
				p["LastLink"] = GetPageLink(GetPageCount() - 1);

			return GetLayout("SD_Paging").ApplySection("Layout", p);
		}

		/// <summary>
		/// Adds one parameter set per index from start up to but not including end, marking the
		/// current page and giving a separator to every entry but the last.
		/// </summary>
		private void GenerateRange(int start, int end, System.Collections.IDictionary p)
		{
			System.Collections.ArrayList pages = new System.Collections.ArrayList();
			for (int i = start; i < end; ++i)
			{
				System.Collections.IDictionary set = GetLayoutProvider().GetParameterSet();

				set["IsSelected"] = (CurrentPage == i);
				set["Page"] = i + 1;
				set["PageLink"] = GetPageLink(i);
				set["HasSeparator"] = (i < end - 1);

				pages.Add(set);
			}

			p["Pages"] = pages;
		}

		/// <summary>
		/// With more than five pages the window holds five indices for any CurrentPage from 0 to
		/// pageCount - 1: for 10 pages, CurrentPage 5 gives 3 to 7, while CurrentPage 8 and 9 both
		/// give 5 to 9. A CurrentPage at or past pageCount matches no branch, so "Pages" is not
		/// set.
		/// </summary>
		private void GeneratePagingButtons(System.Collections.IDictionary p)
		{
			// Show up to 2 pages before and 2 pages after the current page
			int pageCount = GetPageCount();
			if (pageCount <= 5)
				GenerateRange(0, pageCount, p);
			else
			{
				int begin = CurrentPage - 2;

				if (begin <= 0)
					begin = 0;

				// "< page1 ... [ 1 ] 2 3 4 5 ..."
				if (CurrentPage == 0)
					GenerateRange(0, 5, p);

				// "< page1 ... 1 [ 2 ] 3 4 5 ..."
				else if (CurrentPage == 1)
					GenerateRange(0, CurrentPage + 4, p);

				// "< page1 ... 10 11 [ 12 ] 13 14 ... "
				else if (CurrentPage < pageCount-2)
					GenerateRange(begin, CurrentPage + 3, p);

				// "< page1 ... 97 98 [ 99 ] 100 "
				else if (CurrentPage == pageCount-2)
					GenerateRange(pageCount-5, CurrentPage+2, p);

				// "< page1 ... 98 99 [ 100 ] "
				else if (CurrentPage == pageCount-1)
					GenerateRange(pageCount-5, CurrentPage+1, p);
			}
		}

		#endregion

		#region Default Render

		/// <summary>
		///  Render the Paging 
		///  
		///  Example:
		///  First Previous [1] 2 3 4 5 Next
		/// </summary>
		/// <param name="writer"></param>
		protected override void Render(HtmlTextWriter writer)
		{
			// If we are using a skin, let the skin render this control
			if (RalbeTo.Context.Current.LayoutProvider != null)
			{
				// When a layout provider is present, the skin output replaces the default markup
				// entirely.
				writer.Write(this.SkinRender());
				return;
			}

			int pageCount = GetPageCount();

			if (pageCount <= 1)
				return;

			writer.RenderBeginTag( HtmlTextWriterTag.Div );

			RenderFirst(writer);
			RenderPrevious(writer);

			RenderPagingButtons(writer);

			RenderNext(writer);
			RenderLast(writer);

			writer.RenderEndTag();
		}

		private void RenderFirst(HtmlTextWriter writer)
		{
			int pageCount = GetPageCount();

			if (CurrentPage >= 3 && pageCount > 5)
			{
				writer.RenderBeginTag(HtmlTextWriterTag.Span);
				// HtmlTextWriter puts added attributes on the next tag begun, so adding the href
				// after the span opens places it on the anchor.
				writer.AddAttribute(HtmlTextWriterAttribute.Href, GetPageLink(0));
				writer.RenderBeginTag(HtmlTextWriterTag.A);
				writer.Write("First");
				writer.RenderEndTag();
				writer.RenderEndTag();

				writer.Write("&nbsp;");
			}
		}

		private void RenderLast(HtmlTextWriter writer)
		{
			int pageCount = GetPageCount();

			if (CurrentPage + 3 < pageCount && pageCount > 5)
			{
				// The ellipsis stands for the pages skipped between the window and the Last link.
				writer.Write("&nbsp;...&nbsp;");
				writer.RenderBeginTag(HtmlTextWriterTag.Span);
				writer.AddAttribute(HtmlTextWriterAttribute.Href, GetPageLink(GetPageCount()-1));
				writer.RenderBeginTag(HtmlTextWriterTag.A);
				writer.Write("Last");
				writer.RenderEndTag();
				writer.RenderEndTag();
			}
		}

		private void RenderPrevious(HtmlTextWriter writer)
		{
			if (HasPrevious)
			{
				writer.RenderBeginTag(HtmlTextWriterTag.Span);
				writer.AddAttribute(HtmlTextWriterAttribute.Href, GetPageLink(CurrentPage-1));
				writer.RenderBeginTag(HtmlTextWriterTag.A);
				writer.Write("Previous");
				writer.RenderEndTag();
				writer.RenderEndTag();

				writer.Write("&nbsp;");
			}
		}

		private void RenderNext(HtmlTextWriter writer)
		{
			if (HasNext)
			{
				writer.Write("&nbsp;");
				writer.RenderBeginTag(HtmlTextWriterTag.Span);
				writer.AddAttribute(HtmlTextWriterAttribute.Href, GetPageLink(CurrentPage + 1));
				writer.RenderBeginTag(HtmlTextWriterTag.A);
				writer.Write("Next");
				writer.RenderEndTag();
				writer.RenderEndTag();
			}
		}

		private void RenderRange(int start, int end, HtmlTextWriter writer)
		{
			for (int i = start; i < end; ++i)
			{
				// The current page is written as plain text, without a link.
				if (CurrentPage == i)
				{
					writer.RenderBeginTag(HtmlTextWriterTag.Span);
					writer.Write((i + 1).ToString());
					writer.RenderEndTag();
				}
				else
				{
					writer.RenderBeginTag(HtmlTextWriterTag.Span);
					writer.AddAttribute(HtmlTextWriterAttribute.Href, GetPageLink(i));
					writer.RenderBeginTag(HtmlTextWriterTag.A);
					writer.Write((i + 1).ToString());
					writer.RenderEndTag();
					writer.RenderEndTag();
				}

				if (i < end - 1)
					writer.Write("&nbsp;");
			}
		}

		/// <summary>
		/// Picks the same window as GeneratePagingButtons, so both render paths show the same
		/// numbers.
		/// </summary>
		private void RenderPagingButtons(HtmlTextWriter writer)
		{
			// Show up to 2 pages before and 2 pages after the current page
			int pageCount = GetPageCount();
			if (pageCount <= 5)
				RenderRange(0, pageCount, writer);
			else
			{
				int begin = CurrentPage - 2;

				if (begin <= 0)
					begin = 0;

				// "< page1 ... [ 1 ] 2 3 4 5 ..."
				if (CurrentPage == 0)
					RenderRange(0, 5, writer);

				// "< page1 ... 1 [ 2 ] 3 4 5 ..."
				else if (CurrentPage == 1)
					RenderRange(0, CurrentPage + 4, writer);

				// "< page1 ... 10 11 [ 12 ] 13 14 ... "
				else if (CurrentPage < pageCount-2)
					RenderRange(begin, CurrentPage + 3, writer);

				// "< page1 ... 97 98 [ 99 ] 100 "
				else if (CurrentPage == pageCount-2)
					RenderRange(pageCount-5, CurrentPage+2, writer);

				// "< page1 ... 98 99 [ 100 ] "
				else if (CurrentPage == pageCount-1)
					RenderRange(pageCount-5, CurrentPage+1, writer);
			}
		}

		#endregion

		private bool HasPrevious
		{
			get
			{
				if (CurrentPage > 0)
					return true;
				
				return false;
			}
		}

		private bool HasNext
		{
			get
			{
				// With 3 pages, CurrentPage 2 gives 3 < 3, so the last page has no Next link.
				if (CurrentPage + 1 < GetPageCount())
					return true;

				return false;
			}
		}
	}

	/// <summary>
	/// CurrentPage here is the requested page, not yet stored; setting Cancel to true keeps the
	/// pager on its present page.
	/// </summary>
	internal class PagingEventArgs : EventArgs
	{
		private int _pageSize;
		private int _currentPage;
		private int _totalItems;
		
		private bool _cancel = false;

		public PagingEventArgs(int pageSize, int currentPage, int totalItems, bool cancel)
		{
			_pageSize = pageSize;
			_currentPage = currentPage;
			_totalItems = totalItems;
			_cancel = cancel;
		}

		public int PageSize
		{
			get
			{ return _pageSize; }
		}

		public int CurrentPage
		{
			get
			{ return _currentPage; }
		}

		public int TotalItems
		{
			get
			{ return _totalItems; }
		}

		public bool Cancel
		{
			get
			{ return _cancel; }
			set
			{ _cancel = value; }
		}
	}
}
