/*
 * Builds the forum's breadcrumb trail. Render tests page keys with IsInPage in a fixed order and
 * adds at most one crumb for the current page, then AddDefaultLinks adds topic, forum, category
 * and home crumbs from ForumContext. Each Add method fills a fresh parameter set with Text, Link
 * and Selected, evaluates one Definitions section of the layout and pushes the resulting string
 * onto a shared Stack. The stack is read top first, so the home crumb, pushed last, comes out
 * first and the trail runs from the site root down to the current page. The crumbs are joined with
 * the layout's separator and written through the layout's Layout section.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Collections;
using RalbeTo;
using RalbeTo.UI;
using static RalbeTo.Security.User;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI
{
	class BreadcrumbControl : ControlBase
	{
		
		
		/// <summary>
		/// Layout name passed to GetLayout everywhere: each crumb is a Definitions entry of its
		/// "Layout" section, and the finished trail comes from ApplySection on that same section.
		/// </summary>
		private string LayoutID = "SD_Breadcrumb";


		public BreadcrumbControl() { }


		/// <summary>
		/// Copies the items in Stack.ToArray order, which is pop order, so the item pushed last
		/// lands at index 0; any item that is not a string makes the cast throw
		/// InvalidCastException.
		/// </summary>
		private string[] ToArray(Stack stack)
		{
			object[] objs = stack.ToArray();
			string[] strings = new string[objs.Length];
			for(int i=0;i<strings.Length;i++)
			{
				strings[i] = (string)objs[i];
			}
			return strings;
		}

		private void AddHomeLink(Stack commands)
		{
			// Home crumb, pushed last by AddDefaultLinks so it heads the trail. It is Selected
			// only on the page it links to and only while no category is set, so on that page it
			// and the category crumb are never both selected.
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = ForumApplication.SiteName;
			// Links are HTML-encoded because they go into layout markup, where a query string's &
			// must appear as &amp;.
			parameters["Link"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(ForumApplication.Current.Pages["8a7aa93e-4dc6-4d0a-855f-07210cca9cb6"]));
			parameters["Selected"] = ForumApplication.Current.IsInPage("8a7aa93e-4dc6-4d0a-855f-07210cca9cb6") && ForumContext.Current.CategoryID == Settings.Current.NullIntID;
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.Home", parameters));
		}
		private void AddCategoryLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			// The name comes from the context's current category and is encoded before it goes
			// into markup.
			parameters["Text"] = HttpUtility.HtmlEncode(ForumContext.Current.CurrentCategory.Name);
			// Links to the same page as the home crumb with the category ID added, e.g. page URL
			// P, key K and ID 5 give "P?K=5" before BuildUrl.
			parameters["Link"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a7aa93e-4dc6-4d0a-855f-07210cca9cb6"], ForumContext.CategoryIDQueryStringKey, ForumContext.Current.CategoryID)));
			parameters["Selected"] = ForumApplication.Current.IsInPage("8a7aa93e-4dc6-4d0a-855f-07210cca9cb6") && ForumContext.Current.CategoryID != Settings.Current.NullIntID;
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.Category", parameters));
		}
		private void AddForumLink(Stack commands)
		{
			// Forum crumb. Its page key is the one Render tests before calling AddTopicPageLink,
			// so on that page, with a forum set, this is the selected crumb.
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = HttpUtility.HtmlEncode(ForumContext.Current.CurrentForum.Name);
			parameters["Link"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["11fbd9fa-0223-4c8c-b5ca-b15c8755d4d6"], ForumContext.ForumIDQueryStringKey, ForumContext.Current.ForumID)));
			parameters["Selected"] = ForumApplication.Current.IsInPage("11fbd9fa-0223-4c8c-b5ca-b15c8755d4d6") && ForumContext.Current.ForumID != Settings.Current.NullIntID;
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.Forum", parameters));
		}
		private void AddTopicLink(Stack commands)
		{
			// Topic crumb, built from the current topic's subject. It shares its page key with
			// AddPostPageLink, which pushes nothing when a topic is set, so this crumb becomes the
			// selected one there.
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = HttpUtility.HtmlEncode(ForumContext.Current.CurrentTopic.Subject);
			parameters["Link"] = HttpUtility.HtmlEncode(ForumContext.Current.BuildUrl(String.Format("{0}?{1}={2}", ForumApplication.Current.Pages["8a394417-f0e9-49eb-8589-a30f0ad6472f"], ForumContext.TopicIDQueryStringKey, ForumContext.Current.TopicID)));
			parameters["Selected"] = ForumApplication.Current.IsInPage("8a394417-f0e9-49eb-8589-a30f0ad6472f") && ForumContext.Current.TopicID != Settings.Current.NullIntID;
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.Topic", parameters));
		}
		private void AddMembershipListLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = "Membership List";
			// Crumbs for pages without an ID-based URL link to the request's raw URL, so they
			// point back at the page being shown.
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("032e0bbe-bf9b-4382-bc08-ea1664befa44");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.MembershipList", parameters));
		}
		private void AddIPInfoLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			// The IP from the context is part of the text, so the whole text is encoded.
			parameters["Text"] = HttpUtility.HtmlEncode(String.Format("IP Information ({0})", ForumContext.Current.IP));
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("51bc038d-6fef-4904-b6ff-791ca3cebd03");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.IPInfo", parameters));
		}
		private void AddErrorPageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = "Error";
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("6e64974a-fb8b-4eb7-9e8c-16693a691f66");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.Error", parameters));
		}
		private void AddDeletePostPageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = "Delete Post";
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("fffafc46-af3c-43c7-a5f6-79699805c91d");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.DeletePost", parameters));
		}
		private void AddPostingPageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			// A set message ID means a reply, or an edit when Editing is true. Otherwise a set
			// forum ID without editing means a new topic. When none of the three cases matches,
			// Text is not assigned here and keeps whatever GetParameterSet supplied.
			if (ForumContext.Current.MessageID != Settings.Current.NullIntID && ForumContext.Current.Editing == false)
			{
				parameters["Text"] = "Post new reply";
			}
			else if (ForumContext.Current.MessageID != Settings.Current.NullIntID && ForumContext.Current.Editing == true)
			{
				parameters["Text"] = "Editing post";
			}
			else if (ForumContext.Current.ForumID != Settings.Current.NullIntID && ForumContext.Current.Editing == false)
			{
				parameters["Text"] = "Post new topic";
			}
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("8f69d5f3-0993-4391-b9e9-cde01b3fcc62");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.Posting", parameters));
		}
		private void AddPostPageLink(Stack commands)
		{
			// With a topic set, nothing is pushed here: AddDefaultLinks adds the topic crumb
			// instead, and its Selected uses this same page key.
			if (ForumContext.Current.TopicID != Settings.Current.NullIntID) return;
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			// The first filter that matches names the list, in this order: user ID, then IP, then
			// the moderation flag, then "All Posts". E.g. with both a user ID and an IP set, the
			// text is "Posts by" followed by that user's Username.
			if (ForumContext.Current.UserID != Settings.Current.NullIntID)
			{
				ReadOnlyUser poster = new ReadOnlyUser(ForumContext.Current.UserID);
				parameters["Text"] = HttpUtility.HtmlEncode(String.Format("Posts by {0}", poster.Username));
			}
			else if (ForumContext.Current.IP != null)
			{
				parameters["Text"] = HttpUtility.HtmlEncode(String.Format("Posts from IP ({0})", ForumContext.Current.IP));
			}
			else if (ForumContext.Current.AwaitingModeration)
			{
				parameters["Text"] = "Posts Awaiting Moderation";
			}
			else
			{
				parameters["Text"] = "All Posts";
			}
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("8a394417-f0e9-49eb-8589-a30f0ad6472f");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.Post", parameters));
		}
		private void AddPrivateMessageEditorPageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = "Compose New Private Message";
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("aac0b8f6-4749-45f4-964f-75e4f3ca0022");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.PrivateMessageEditor", parameters));
		}
		private void AddPrivateMessagePageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			// Only the five listed views assign Text; any other value leaves it as GetParameterSet
			// supplied it.
			switch (ForumContext.Current.PrivateMessageView)
			{
				case PrivateMessageView.Archived:
					parameters["Text"] = "Archived Messages";
					break;
				case PrivateMessageView.Drafts:
					parameters["Text"] = "Draft Messages";
					break;
				case PrivateMessageView.Flagged:
					parameters["Text"] = "Flagged Messages";
					break;
				case PrivateMessageView.Inbox:
					parameters["Text"] = "Inbox";
					break;
				case PrivateMessageView.Sent:
					parameters["Text"] = "Sent Messages";
					break;
			}
			
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("c018cb0c-25ab-44b0-aa9e-1aeea1292ef1");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.PrivateMessages", parameters));
		}
		private void AddPrivateMessageViewPageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = "View Private Message";
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("78c76ce0-29b6-4a0c-9123-a1282f36601f");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.PrivateMessageView", parameters));
		}
		private void AddProfilePageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			// The user is looked up from the context's UserID, and only its Username is read.
			ReadOnlyUser profileUser = new ReadOnlyUser(ForumContext.Current.UserID);
			parameters["Text"] = HttpUtility.HtmlEncode(String.Format("View {0}'s Profile", profileUser.Username));
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("457d0cac-f1c2-4062-965d-1dd4db9f80be");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.UserProfile", parameters));
		}
		private void AddRegistrationPageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = "Registration";
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("d259fd50-7c2e-4112-816b-fa6da965dc75");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.UserRegistration", parameters));
		}
		private void AddSearchPageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			// Null Keywords give plain "Search"; any other value, even an empty one, is quoted,
			// e.g. keywords ab give Search "ab".
			if (ForumContext.Current.Keywords == null)
			{
				parameters["Text"] = "Search";
			}
			else
			{
				parameters["Text"] = HttpUtility.HtmlEncode(String.Format("Search \"{0}\"", ForumContext.Current.Keywords));
			}
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("5c1f3482-53d8-4431-bea5-6d6e21140de7");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.Search", parameters));
		}
		private void AddLoginPageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = "Login";
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("7a711a9d-4083-429c-836d-0dc4b3f9331d");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.SignIn", parameters));
		}
		private void AddJoinTopicPageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = "Join Topic";
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("7507db61-c4aa-40d7-b6e3-8801bfa3ad2b");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.TopicJoin", parameters));
		}
		private void AddMoveTopicPageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = "Move Topic";
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("0668ee12-e2f8-4439-88c4-601477fc49af");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.TopicMove", parameters));
		}
		private void AddTopicPageLink(Stack commands)
		{
			// Pushes only when no forum is set and the Watched flag is on. With a forum set,
			// AddForumLink serves this page key and is the selected crumb. With neither condition
			// met, no page-specific crumb is added.
			if (ForumContext.Current.ForumID != Settings.Current.NullIntID) return;
			if (!ForumContext.Current.Watched) return;
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = "Watched Topics";
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("11fbd9fa-0223-4c8c-b5ca-b15c8755d4d6");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.TopicPage", parameters));
		}
		private void AddSplitTopicPageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = "Split Topic";
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("4d2d0b3a-4de9-4c6e-a692-e62d27f94a39");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.TopicSplit", parameters));
		}
		private void AddEditUserSettingsPageLink(Stack commands)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			parameters["Text"] = "Edit Account Settings";
			parameters["Link"] = HttpUtility.HtmlEncode(Context.Request.RawUrl);
			parameters["Selected"] = ForumApplication.Current.IsInPage("5df53f1e-d73c-4a07-b8c1-80ee61e6a44c");
			commands.Push(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.UserEditSettings", parameters));
		}
		/// <summary>
		/// Pushes from the innermost level outward (topic, forum, category, home), so reading top
		/// first gives home, category, forum, topic, then any crumb Render pushed earlier. A level
		/// whose ID is unset is skipped. The topic crumb also needs CanView and CanRead and the
		/// forum crumb needs CanView; category and home have no permission check.
		/// </summary>
		private void AddDefaultLinks(Stack commands)
		{
			if (ForumContext.Current.TopicID != Settings.Current.NullIntID && ForumContext.Current.Permissions.CanView && ForumContext.Current.Permissions.CanRead)
			{
				AddTopicLink(commands);
			}
			if (ForumContext.Current.ForumID != Settings.Current.NullIntID && ForumContext.Current.Permissions.CanView)
			{
				AddForumLink(commands);
			}
			if (ForumContext.Current.CategoryID != Settings.Current.NullIntID)
			{
				AddCategoryLink(commands);
			}
			AddHomeLink(commands);
		}

		/// <summary>
		/// Tests the pages below in order and stops at the first match, so at most one
		/// page-specific crumb is pushed. It is pushed before the default crumbs, which puts it
		/// last in the trail.
		/// </summary>
		protected override void Render(HtmlTextWriter writer)
		{			
			Stack commands = new Stack();
			// This set first feeds the separator section, then receives the joined trail as Menu
			// for the Layout section.
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			if (ForumApplication.Current.IsInPage("032e0bbe-bf9b-4382-bc08-ea1664befa44"))
			{
				AddMembershipListLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("51bc038d-6fef-4904-b6ff-791ca3cebd03"))
			{
				AddIPInfoLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("6e64974a-fb8b-4eb7-9e8c-16693a691f66"))
			{
				AddErrorPageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("fffafc46-af3c-43c7-a5f6-79699805c91d"))
			{
				AddDeletePostPageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("8f69d5f3-0993-4391-b9e9-cde01b3fcc62"))
			{
				AddPostingPageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("8a394417-f0e9-49eb-8589-a30f0ad6472f"))
			{
				AddPostPageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("aac0b8f6-4749-45f4-964f-75e4f3ca0022"))
			{
				AddPrivateMessageEditorPageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("c018cb0c-25ab-44b0-aa9e-1aeea1292ef1"))
			{
				AddPrivateMessagePageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("78c76ce0-29b6-4a0c-9123-a1282f36601f"))
			{
				AddPrivateMessageViewPageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("457d0cac-f1c2-4062-965d-1dd4db9f80be"))
			{
				AddProfilePageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("d259fd50-7c2e-4112-816b-fa6da965dc75"))
			{
				AddRegistrationPageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("5c1f3482-53d8-4431-bea5-6d6e21140de7"))
			{
				AddSearchPageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("7a711a9d-4083-429c-836d-0dc4b3f9331d"))
			{
				AddLoginPageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("7507db61-c4aa-40d7-b6e3-8801bfa3ad2b"))
			{
				AddJoinTopicPageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("0668ee12-e2f8-4439-88c4-601477fc49af"))
			{
				AddMoveTopicPageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("11fbd9fa-0223-4c8c-b5ca-b15c8755d4d6"))
			{
				AddTopicPageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("4d2d0b3a-4de9-4c6e-a692-e62d27f94a39"))
			{
				AddSplitTopicPageLink(commands);
			}
			else if (ForumApplication.Current.IsInPage("5df53f1e-d73c-4a07-b8c1-80ee61e6a44c"))
			{
				AddEditUserSettingsPageLink(commands);
			}
			AddDefaultLinks(commands);
			if (commands.Count > 0)
			{
				// E.g. on a matched page with topic, forum and category set, the pushes are page,
				// topic, forum, category, home; ToArray yields home, category, forum, topic, page,
				// with the separator markup between each pair.
				parameters["Menu"] = String.Join(GetLayout(LayoutID).EvaluateSection("Layout", "Definitions.Separator", parameters), ToArray(commands));
				writer.Write(GetLayout(LayoutID).ApplySection("Layout", parameters));
			}
		}
	}
}
