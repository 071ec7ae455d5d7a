/*
 * Holds the forum state for one request: the selected category, forum, topic, message and
 * attachment, the private-message view and mode, search filters and toggles. Init puts a new
 * instance into HttpContext.Items so that Current returns it for the rest of the request.
 * InitFromQueryString then reads the query string and writes most values only where
 * Context.Current.InternalViewstate does not already hold one, so stored values win over the URL.
 * Most properties read and write that viewstate under a private key and turn a missing entry into
 * a default such as Settings.Current.NullIntID or false. The current-object and permission
 * properties cache what they load, in Settings' cache and in the per-instance Data table.
 */
using System;
using System.Collections;
using System.Web;

using RalbeTo;
using RalbeTo.Components;
using RalbeTo.Security;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums
{
	/// <summary>
	/// Internal per-request holder; get instances only through Init and Current, since the
	/// constructor is not public.
	/// </summary>
	internal class ForumContext
	{
		/// <summary>
		/// Opaque keys under which each value is stored in Context.Current.InternalViewstate; they
		/// only need to be unique, and their text carries no meaning in this code.
		/// </summary>
		private const string internalContextKey = "d43ce8a3-ab37-4157-acf9-7be12d42572c";
		private const string quoteKey = "02e4c1ef-2f7c-4170-a017-0760b48861bb";
		private const string editingKey = "a30b13f8-ec3d-4166-a2d4-985708a6dff9";
		private const string watchedKey = "b7be0319-84e8-46b6-a8b6-970f40bc188c";
		private const string unreadKey = "8f05c875-fbc7-4423-964a-9c2f887f5416";
		private const string awaitingModerationKey = "250af42c-6ab9-4c13-afd2-f27f3700a58c";
		private const string forumActionKey = "813fa27f-ba25-41ca-a4d9-97c5d3769905";
		private const string privateMessageViewKey = "ec468a4c-2dc8-4dfb-980f-f3af23675308";
		private const string privateMessageTypeKey = "90d38d9d-8842-41d6-b55f-453bb511bed3";
		private const string privateMessageEditModeKey = "abaef973-ca08-4e90-aa70-d755cea9b19e";
		private const string privateMessageIDKey = "fca60f87-b4a4-4580-83cf-c2dc6d2c6957";
		private const string categoryKey = "d1afa3d7-03a8-423b-ab6b-386049872d90";
		private const string forumKey = "932a6fa7-e80f-44fb-b3b6-6afdb7edb96d";
		private const string topicKey = "46c2f9f9-e4d0-4f9b-8e1a-7077acd9b92b";
		private const string messageKey = "8d87177f-563b-43eb-b951-0917d4505b90";
		private const string attachmentKey = "23ac9778-d9b2-4f60-9828-9c335d389ebd";
		private const string userIDKey = "82a8a8f3-2bf9-4d32-9d1f-940384fd5041";
		private const string ipKey = "c1e88547-9c4c-494f-9270-61552e564c1f";
		private const string keywordsKey = "09d01df3-e0f0-40cf-b569-fb94baaf8612";
		private const string dateSortOrderKey = "4920e856-9e93-41c1-8f1a-66fdfe38bb5e";
		private const string filterOlderThanKey = "b5a074dc-e2b4-4d83-9f4a-2a664c94cc28";

		/// <summary>
		/// Short query-string parameter names that InitFromQueryString reads and that
		/// SwapMessageIDForTopicID, BuildUrl and GetAttachmentLink write into URLs; renaming one
		/// changes the URL format the site accepts.
		/// </summary>
		public static string UserIDQueryStringKey = "u";
		public static string IPQueryStringKey = "ip";
		public static string KeywordsQueryStringKey = "q";
		public static string DateSortOrderQueryStringKey = "st";
		public static string FilterOlderThanQueryStringKey = "nth";
		public static string MessageIDQueryStringKey = "p";
		public static string TopicIDQueryStringKey = "t";
		public static string ForumIDQueryStringKey = "f";
		public static string CategoryIDQueryStringKey = "c";
		public static string QuoteQueryStringKey = "qu";
		public static string EditingQueryStringKey = "ed";
		public static string AwaitingModerationQueryStringKey = "am";
		public static string WatchedQueryStringKey = "wa";
		public static string UnreadQueryStringKey = "ur";
		public static string ForumActionQueryStringKey = "fa";
		public static string ForumThemeIDQueryStringKey = "th";
		public static string UnwatchTopicQueryStringKey = "uw";
		public static string ValidationHashQueryStringKey = "vh";
		public static string AttachmentIDQueryStringKey = "at";

		/// <summary>
		/// Keys for Settings' cache, used by the Current* properties, and for the Data table, used
		/// by Permissions.
		/// </summary>
		public const string currentCategoryDataKey = "75cefebb-39c6-400a-9067-95ece9e4cf0b";
		public const string currentForumDataKey = "41db16de-031f-420e-a5a1-08be3b894266";
		public const string currentTopicDataKey = "669837c8-cb1f-4674-b7a5-4a9d8e6fc6ff";
		public const string permissionsDataKey = "5583cf02-1a10-4e3c-b716-d96cdf1ff9da";

		/// <summary>
		/// Stays 0 until InitFromQueryString assigns it from SDSession.GetSessionID.
		/// </summary>
		private int _sessionID = 0;
		/// <summary>
		/// Kept in the instance, unlike most flags, so it lasts only as long as this request's
		/// context.
		/// </summary>
		private bool _unwatch = false;

		/// <summary>
		/// Created on first read of Data.
		/// </summary>
		private Hashtable _items = null;

		/// <summary>
		/// Protected so callers go through Init, which registers the instance in HttpContext.Items.
		/// </summary>
		protected ForumContext()
		{
		}

		// Static method for initialization of instance 
		public static void Init()
		{
			// Replaces any context already stored for this request; Current returns null until
			// this has run.
			Current = new ForumContext();
		}

		/// <summary>
		/// Gets or sets the current <see cref="ForumContext"/> instance for the current <see cref="HttpContext"/>.
		/// </summary>
		public static ForumContext Current
		{
			get
			{
				// The as cast yields null when Init has not run for this request.
				return HttpContext.Current.Items[internalContextKey] as ForumContext;
			}
			set
			{
				HttpContext.Current.Items[internalContextKey] = value;
			}
		}

		/// <summary>
		/// Call after Init on the instance from Current. Each step sits in its own try with an
		/// empty catch, so a value that fails to convert, such as t=abc, leaves only that property
		/// unchanged while the remaining parameters are still read.
		/// </summary>
		public void InitFromQueryString()
		{
			HttpRequest r = HttpContext.Current.Request;

			// Runs before every other step, so SDSessionID is set even when all later parsing
			// fails.
			this._sessionID = RalbeTo.Components.SDSession.GetSessionID(ForumApplication.Current.SessionLength);

			#region Private Messages
			try
			{
				// IsInPage is called with an opaque page identifier; only on that page does v
				// select a folder.
				if (ForumApplication.Current.IsInPage("c018cb0c-25ab-44b0-aa9e-1aeea1292ef1"))
				{
					if (!Context.Current.InternalViewstate.Contains(privateMessageViewKey))
					{
						if (r.QueryString["v"] != null)
						{
							PrivateMessageView view = PrivateMessageView.None;
							// The match ignores case; for example v=S gives Sent, and any letter
							// not listed below, such as v=x, gives Inbox.
							switch(r.QueryString["v"].ToLower())
							{
								case "f":
									view = PrivateMessageView.Flagged;
									break;
								case "s":
									view = PrivateMessageView.Sent;
									break;
								case "a":
									view = PrivateMessageView.Archived;
									break;
								case "d":
									view = PrivateMessageView.Drafts;
									break;
								default:
									view = PrivateMessageView.Inbox;
									break;
							}

							if (!Context.Current.InternalViewstate.Contains(privateMessageViewKey))
								this.PrivateMessageView = view;
						}
					}
				}
				else
				{
					// On other pages a None view is stored explicitly, unless a view is already
					// saved.
					if (!Context.Current.InternalViewstate.Contains(privateMessageViewKey))
						this.PrivateMessageView = PrivateMessageView.None;
				}
			}
			catch {}

			try
			{
				if (ForumApplication.Current.IsInPage("aac0b8f6-4749-45f4-964f-75e4f3ca0022"))
				{
					// The parameters are checked in a fixed order: forward, reply, replyall, edit,
					// and the first one present wins. With none of them the mode stays Create and
					// the ID stays NullIntID.
					PrivateMessageEditMode mode = PrivateMessageEditMode.Create;
					int messageID = Settings.Current.NullIntID;

					if (r.QueryString["forward"] != null)
					{
						mode = PrivateMessageEditMode.Forward;
						messageID = Convert.ToInt32(r.QueryString["forward"]);
					}
					else if (r.QueryString["reply"] != null)
					{
						mode = PrivateMessageEditMode.Reply;
						messageID = Convert.ToInt32(r.QueryString["reply"]);
					}
					else if (r.QueryString["replyall"] != null)
					{
						mode = PrivateMessageEditMode.ReplyAll;
						messageID = Convert.ToInt32(r.QueryString["replyall"]);
					}
					else if (r.QueryString["edit"] != null)
					{
						mode = PrivateMessageEditMode.Edit;
						messageID = Convert.ToInt32(r.QueryString["edit"]);
					}

					// The mode and ID are checked separately, so a stored mode can coexist with an
					// ID taken from the URL.
					if (!Context.Current.InternalViewstate.Contains(privateMessageEditModeKey))
						this.PrivateMessageEditMode = mode;

					if (!Context.Current.InternalViewstate.Contains(privateMessageIDKey))
						this.PrivateMessageID = messageID;
				}
			}
			catch {}

			//Set the current private message
			try
			{
				// The r parameter is checked before s, so a received message ID wins when both are
				// given.
				if (ForumApplication.Current.IsInPage("78c76ce0-29b6-4a0c-9123-a1282f36601f"))
				{
					// Incoming or received
					if (r.QueryString["r"] != null)
					{
						if (!Context.Current.InternalViewstate.Contains(privateMessageTypeKey))
							this.PrivateMessageType = PrivateMessageType.Received;

						if (!Context.Current.InternalViewstate.Contains(privateMessageIDKey))
							this.PrivateMessageID = Convert.ToInt32(r.QueryString["r"]);
					}
					// Outgoing or sent
					else if (r.QueryString["s"] != null)
					{
						if (!Context.Current.InternalViewstate.Contains(privateMessageTypeKey))
							this.PrivateMessageType = PrivateMessageType.Sent;

						if (!Context.Current.InternalViewstate.Contains(privateMessageIDKey))
							this.PrivateMessageID = Convert.ToInt32(r.QueryString["s"]);
					}
				}
			}
			catch {}
			#endregion

			#region Toggles
			try
			{
				if (r.QueryString[ForumContext.QuoteQueryStringKey] != null)
				{
					// Convert.ToBoolean accepts only "true" or "false" in any case; for example
					// qu=1 throws, and Quote keeps its previous value.
					bool quote = Convert.ToBoolean(r.QueryString[ForumContext.QuoteQueryStringKey]);

					if (!Context.Current.InternalViewstate.Contains(quoteKey))
						this.Quote = quote;
				}
			}
			catch {}

			try
			{
				if (r.QueryString[ForumContext.EditingQueryStringKey] != null)
				{
					bool editing = Convert.ToBoolean(r.QueryString[ForumContext.EditingQueryStringKey]);

					if (!Context.Current.InternalViewstate.Contains(editingKey))
						this.Editing = editing;
				}
			}
			catch {}
			#endregion

			#region BooleanQueryOperators
			try
			{
				// Unlike the toggles, the stored-value check is part of the condition, so nothing
				// is converted when a value is already saved.
				if ((r.QueryString[ForumContext.UserIDQueryStringKey] != null) && (!Context.Current.InternalViewstate.Contains(userIDKey)))
				{
					this.UserID = Convert.ToInt32(r.QueryString[ForumContext.UserIDQueryStringKey]);
				}
			}
			catch {}

			try
			{
				// Blank or whitespace-only values are ignored, so ip= leaves any earlier IP unset
				// rather than storing an empty string.
				if ((r.QueryString[ForumContext.IPQueryStringKey] != null) && (r.QueryString[ForumContext.IPQueryStringKey].Trim() != string.Empty) &&
					(!Context.Current.InternalViewstate.Contains(ipKey)))
				{
					this.IP = r.QueryString[ForumContext.IPQueryStringKey].Trim();
				}
			}
			catch {}

			try
			{
				if ((r.QueryString[ForumContext.KeywordsQueryStringKey] != null) && (r.QueryString[ForumContext.KeywordsQueryStringKey].Trim() != string.Empty) &&
					(!Context.Current.InternalViewstate.Contains(keywordsKey)))
				{
					this.Keywords = r.QueryString[ForumContext.KeywordsQueryStringKey].Trim();
				}
			}
			catch {}

			try
			{
				if (r.QueryString[ForumContext.DateSortOrderQueryStringKey] != null && !Context.Current.InternalViewstate.Contains(dateSortOrderKey))
				{
					// Only n and o, after trimming and in any case, change the order; any other
					// value leaves DateSortOrder unset, so its getter falls back to the user's
					// profile.
					if (r.QueryString[ForumContext.DateSortOrderQueryStringKey].Trim().ToLower() == "n")
						this.DateSortOrder = RalbeTo.DateSortOrder.NewestFirst;
					else if (r.QueryString[ForumContext.DateSortOrderQueryStringKey].Trim().ToLower() == "o")
						this.DateSortOrder = DateSortOrder.OldestFirst;
				}
			}
			catch {}

			try
			{
				if (r.QueryString[ForumContext.FilterOlderThanQueryStringKey] != null && !Context.Current.InternalViewstate.Contains(filterOlderThanKey))
				{
					// Each code is turned into a UTC cutoff at parse time; for example nth=2w
					// stores UtcNow minus 14 days.
					switch(r.QueryString[ForumContext.FilterOlderThanQueryStringKey].ToLower().Trim())
					{
						case "1d":
							this.FilterOlderThan = DateTime.UtcNow.AddDays(-1);
							break;
						case "7d":
							this.FilterOlderThan = DateTime.UtcNow.AddDays(-7);
							break;
						case "2w":
							this.FilterOlderThan = DateTime.UtcNow.AddDays(-14);
							break;
						case "1m":
							this.FilterOlderThan = DateTime.UtcNow.AddMonths(-1);
							break;
						case "3m":
							this.FilterOlderThan = DateTime.UtcNow.AddMonths(-3);
							break;
						case "6m":
							this.FilterOlderThan = DateTime.UtcNow.AddMonths(-6);
							break;
						case "1y":
							this.FilterOlderThan = DateTime.UtcNow.AddYears(-1);
							break;
						// An unknown code removes the entry, so FilterOlderThan returns
						// Settings.Current.NullDateTime.
						default:
							Context.Current.InternalViewstate.Remove(filterOlderThanKey);
							break;
					}
				}
			}
			catch {}
			#endregion

			#region ForumObjectQueryOperators
			try
			{
				// For IDs the guard is the getter returning NullIntID rather than a Contains
				// check; the effect is the same because a missing entry reads as NullIntID.
				if (r.QueryString[ForumContext.CategoryIDQueryStringKey] != null)
				{
					int categoryID = Convert.ToInt32(r.QueryString[ForumContext.CategoryIDQueryStringKey]);
					if (this.CategoryID == Settings.Current.NullIntID)
						this.CategoryID = categoryID;
				}
			}
			catch {}

			try
			{
				if (r.QueryString[ForumContext.ForumIDQueryStringKey] != null)
				{
					int forumID = Convert.ToInt32(r.QueryString[ForumContext.ForumIDQueryStringKey]);
					if (this.ForumID == Settings.Current.NullIntID)
						this.ForumID = forumID;
				}
			}
			catch {}

			try
			{
				if (r.QueryString[ForumContext.TopicIDQueryStringKey] != null)
				{
					int topicID = Convert.ToInt32(r.QueryString[ForumContext.TopicIDQueryStringKey]);
					if (this.TopicID == Settings.Current.NullIntID)
						this.TopicID = topicID;
				}
			}
			catch {}

			try
			{
				if (r.QueryString[ForumContext.MessageIDQueryStringKey] != null)
				{
					int messageID = Convert.ToInt32(r.QueryString[ForumContext.MessageIDQueryStringKey]);
					if (this.MessageID == Settings.Current.NullIntID)
						this.MessageID = messageID;
				}
			}
			catch {}

			try
			{
				if (r.QueryString[ForumContext.AttachmentIDQueryStringKey] != null)
				{
					int attachmentID = Convert.ToInt32(r.QueryString[ForumContext.AttachmentIDQueryStringKey]);
					if (this.AttachmentID == Settings.Current.NullIntID)
						this.AttachmentID = attachmentID;
				}
			}
			catch {}


			// Fills in parent IDs from the deepest ID that arrives alone. For example, ?p=42 with
			// no t, f or c loads message 42 and copies its topic, forum and category IDs. Only one
			// branch runs, and each branch needs all the IDs above it to be unset. This block has
			// no try, so an exception from a load reaches the caller.
			if ((this.MessageID != RalbeTo.Settings.Current.NullIntID) && (this.TopicID == RalbeTo.Settings.Current.NullIntID) && (this.ForumID == RalbeTo.Settings.Current.NullIntID) && (this.CategoryID == RalbeTo.Settings.Current.NullIntID))
			{
				Message theMessage = RalbeTo.Forums.Components.Message.LoadMessage(this.MessageID);
				this.ForumID = theMessage.ForumID;
				this.CategoryID = theMessage.CategoryID;
				this.TopicID = theMessage.TopicID;
			}
			else if ((this.TopicID != RalbeTo.Settings.Current.NullIntID) && (this.ForumID == RalbeTo.Settings.Current.NullIntID) && (this.CategoryID == RalbeTo.Settings.Current.NullIntID))
			{
				// A topic ID without forum or category loads the topic to supply both.
				Topic theTopic = RalbeTo.Forums.Components.Topic.LoadTopic(this.TopicID);
				this.ForumID = theTopic.ForumID;
				this.CategoryID = theTopic.CategoryID;
			}
			else if ((this.ForumID != RalbeTo.Settings.Current.NullIntID) && (this.CategoryID == RalbeTo.Settings.Current.NullIntID))
			{
				// A forum ID without a category loads the forum only to find its category.
				RalbeTo.Forums.Components.Forum theForum = RalbeTo.Forums.Components.Forum.LoadForum(this.ForumID);
				this.CategoryID = theForum.CategoryID;
			}
			#endregion

			#region Other Operators
			try
			{
				// Unwatch is a field on this instance, not viewstate, so it is set from the URL
				// every time with no stored-value check.
				if (r.QueryString[ForumContext.UnwatchTopicQueryStringKey] != null)
					this.Unwatch = Convert.ToBoolean(r.QueryString[ForumContext.UnwatchTopicQueryStringKey]);
			}
			catch {}

			try
			{
				if (r.QueryString[ForumContext.WatchedQueryStringKey] != null)
				{
					bool watched = Convert.ToBoolean(r.QueryString[ForumContext.WatchedQueryStringKey]);

					if (!Context.Current.InternalViewstate.Contains(watchedKey))
						this.Watched = watched;
				}
			}
			catch {}

			try
			{
				if (r.QueryString[ForumContext.UnreadQueryStringKey] != null)
				{
					bool unread = Convert.ToBoolean(r.QueryString[ForumContext.UnreadQueryStringKey]);

					if (!Context.Current.InternalViewstate.Contains(unreadKey))
						this.Unread = unread;
				}
			}
			catch {}

			try
			{
				if (r.QueryString[ForumContext.AwaitingModerationQueryStringKey] != null)
				{
					bool awaitingModeration = Convert.ToBoolean(r.QueryString[ForumContext.AwaitingModerationQueryStringKey]);

					if (!Context.Current.InternalViewstate.Contains(awaitingModerationKey))
						this.AwaitingModeration = awaitingModeration;
				}
			}
			catch {}

			try
			{
				if (r.QueryString[ForumContext.ForumActionQueryStringKey] != null)
				{
					string action = r.QueryString[ForumContext.ForumActionQueryStringKey];

					// When an action is already saved, it is overwritten with an empty string
					// instead of being kept.
					if (!Context.Current.InternalViewstate.Contains(forumActionKey))
						this.ForumAction = action;
					else
						this.ForumAction = string.Empty;
				}
			}
			catch {}
			#endregion
		}

		public int UserID
		{
			get
			{
				// The unboxing cast assumes whatever is stored under this key is an int; the same
				// holds for the other ID properties.
				object value = Context.Current.InternalViewstate[userIDKey];
				if (value == null)
					return Settings.Current.NullIntID;
				else
					return (int) value;
			}
			set
			{
				Context.Current.InternalViewstate[userIDKey] = value;
			}
		}

		public string IP
		{
			get
			{
				return Context.Current.InternalViewstate[ipKey] as String;
			}
			set
			{
				// Values are trimmed on store, so both InitFromQueryString and direct callers save
				// the same trimmed text; null is stored as null.
				if (value != null)
					Context.Current.InternalViewstate[ipKey] = value.Trim();
				else
					Context.Current.InternalViewstate[ipKey] = null;
			}
		}

		public string Keywords
		{
			get
			{
				return Context.Current.InternalViewstate[keywordsKey] as String;
			}
			set
			{
				if (value != null)
					Context.Current.InternalViewstate[keywordsKey] = value.Trim();
				else
					Context.Current.InternalViewstate[keywordsKey] = null;
			}
		}

		public DateSortOrder DateSortOrder
		{
			get
			{
				object value = Context.Current.InternalViewstate[dateSortOrderKey];
				if (value == null)
				{
					// With no stored order, the current user's profile setting is read once and
					// written back through the setter, so later reads in the same viewstate skip
					// the profile lookup.
					value = UserProfile.GetSortOrder(RalbeTo.Security.User.CurrentUser.ID);
					this.DateSortOrder = (DateSortOrder) value;
				}
				return (RalbeTo.DateSortOrder) value;
			}
			set
			{
				Context.Current.InternalViewstate[dateSortOrderKey] = value;
			}
		}

		public DateTime FilterOlderThan
		{
			get
			{
				object value = Context.Current.InternalViewstate[filterOlderThanKey];
				if (value == null)
					return Settings.Current.NullDateTime;
				else
					return (DateTime) value;
			}
			set
			{
				Context.Current.InternalViewstate[filterOlderThanKey] = value;
			}
		}

		public PrivateMessageView PrivateMessageView
		{
			get
			{
				object value = Context.Current.InternalViewstate[privateMessageViewKey];
				// A missing entry reads as Inbox, while InitFromQueryString stores None off the
				// private-message pages, so the two defaults differ.
				if (value == null)
					return PrivateMessageView.Inbox;
				else
					return (PrivateMessageView) value;
			}
			set
			{
				Context.Current.InternalViewstate[privateMessageViewKey] = value;
			}
		}

		public PrivateMessageEditMode PrivateMessageEditMode
		{
			get
			{
				object value = Context.Current.InternalViewstate[privateMessageEditModeKey];
				// A missing entry reads as None; InitFromQueryString stores Create on the edit
				// page even when no parameter is given.
				if (value == null)
					return PrivateMessageEditMode.None;
				else
					return (PrivateMessageEditMode) value;
			}
			set
			{
				Context.Current.InternalViewstate[privateMessageEditModeKey] = value;
			}
		}

		public PrivateMessageType PrivateMessageType
		{
			get
			{
				object value = Context.Current.InternalViewstate[privateMessageTypeKey];
				if (value == null)
					return PrivateMessageType.Unset;
				else
					return (PrivateMessageType) value;
			}
			set
			{
				Context.Current.InternalViewstate[privateMessageTypeKey] = value;
			}
		}

		public int PrivateMessageID
		{
			get
			{
				object value = Context.Current.InternalViewstate[privateMessageIDKey];
				if (value == null)
					return Settings.Current.NullIntID;
				else
					return (int) value;
			}
			set
			{
				Context.Current.InternalViewstate[privateMessageIDKey] = value;
			}
		}

		public bool Editing
		{
			get
			{
				object value = Context.Current.InternalViewstate[editingKey];
				if (value == null)
					return false;
				else
					return (bool) value;
			}
			set
			{
				Context.Current.InternalViewstate[editingKey] = value;
			}
		}

		public bool Quote
		{
			get
			{
				object value = Context.Current.InternalViewstate[quoteKey];
				if (value == null)
					return false;
				else
					return (bool) value;
			}
			set
			{
				Context.Current.InternalViewstate[quoteKey] = value;
			}
		}

		public int CategoryID
		{
			get
			{
				object value = Context.Current.InternalViewstate[categoryKey];
				if (value == null)
					return Settings.Current.NullIntID;
				else
					return (int) value;
			}
			set
			{
				Context.Current.InternalViewstate[categoryKey] = value;
			}
		}

		public int ForumID
		{
			get
			{
				object value = Context.Current.InternalViewstate[forumKey];
				if (value == null)
					return Settings.Current.NullIntID;
				else
					return (int) value;
			}
			set
			{
				Context.Current.InternalViewstate[forumKey] = value;
			}
		}

		public int TopicID
		{
			get
			{
				object value = Context.Current.InternalViewstate[topicKey];
				if (value == null)
					return Settings.Current.NullIntID;
				else
					return (int) value;
			}
			set
			{
				Context.Current.InternalViewstate[topicKey] = value;
			}
		}

		public int MessageID
		{
			get
			{
				object value = Context.Current.InternalViewstate[messageKey];
				if (value == null)
					return Settings.Current.NullIntID;
				else
					return (int) value;
			}
			set
			{
				Context.Current.InternalViewstate[messageKey] = value;
			}
		}

		public int AttachmentID
		{
			get
			{
				object value = Context.Current.InternalViewstate[attachmentKey];
				if (value == null)
					return Settings.Current.NullIntID;
				else
					return (int) value;
			}
			set
			{
				Context.Current.InternalViewstate[attachmentKey] = value;
			}
		}
        
		public int SDSessionID
		{
			get
			{
				return this._sessionID;
			}
		}

		public bool Unwatch
		{
			get
			{
				return this._unwatch;
			}
			set
			{
				this._unwatch = value;
			}
		}

		public bool Watched
		{
			get
			{
				object value = Context.Current.InternalViewstate[watchedKey];
				if (value == null)
					return false;
				else
					return (bool) value;
			}
			set
			{
				Context.Current.InternalViewstate[watchedKey] = value;
			}
		}

		public bool Unread
		{
			get
			{
				object value = Context.Current.InternalViewstate[unreadKey];
				if (value == null)
					return false;
				else
					return (bool) value;
			}
			set
			{
				Context.Current.InternalViewstate[unreadKey] = value;
			}
		}

		public bool AwaitingModeration
		{
			get
			{
				object value = Context.Current.InternalViewstate[awaitingModerationKey];
				if (value == null)
					return false;
				else
					return (bool) value;
			}
			set
			{
				Context.Current.InternalViewstate[awaitingModerationKey] = value;
			}
		}

		public string ForumAction
		{
			get
			{
				return Context.Current.InternalViewstate[forumActionKey] as string;
			}
			set
			{
				Context.Current.InternalViewstate[forumActionKey] = value;
			}
		}

		#region Current Objects
		public virtual Category CurrentCategory
		{
			get
			{
				// The cached category is reused only while its ID matches CategoryID. Otherwise
				// the category is reloaded and stored under the same key, and the result is
				// whatever InsertIntoCache returns, cast with as.
				Category c = (Category) Settings.Current.GetFromCache(currentCategoryDataKey);
				if ((c != null) && (c.ID == this.CategoryID))
					return c;
				else
					return Settings.Current.InsertIntoCache(currentCategoryDataKey, Category.LoadCategory(CategoryID)) as Category;
			}
		}

		public virtual Forum CurrentForum
		{
			get
			{
				// Same cache-and-compare pattern as CurrentCategory, keyed on ForumID.
				Forum f = (Forum) Settings.Current.GetFromCache(currentForumDataKey);
				if ((f != null) && (f.ID == this.ForumID))
					return f;
				else
					return Settings.Current.InsertIntoCache(currentForumDataKey, Forum.LoadForum(ForumID)) as Forum;
			}
		}

		public virtual Topic CurrentTopic
		{
			get
			{
				// Same pattern keyed on TopicID, so changing TopicID makes the next read load the
				// new topic.
				Topic t = (Topic) Settings.Current.GetFromCache(currentTopicDataKey);
				if ((t != null) && (t.ID == this.TopicID))
					return t;
				else
					return Settings.Current.InsertIntoCache(currentTopicDataKey, Topic.LoadTopic(TopicID)) as Topic;
			}
		}
		#endregion

		public string SwapMessageIDForTopicID()
		{
			// Without both IDs the current URL comes back as is. Otherwise the URL passes through
			// Globals.ModifyQueryValue twice, first with an empty value for p and then with t set
			// to TopicID. For example, ?p=42 with TopicID 7 becomes a URL carrying t=7.
			if ((this.MessageID == Settings.Current.NullIntID) || (this.TopicID == Settings.Current.NullIntID))
				return HttpContext.Current.Request.Url.ToString();
			else
				return Globals.ModifyQueryValue(Globals.ModifyQueryValue(HttpContext.Current.Request.Url.ToString(), ForumContext.MessageIDQueryStringKey, string.Empty), ForumContext.TopicIDQueryStringKey, this.TopicID.ToString());
		}

		public string BuildUrl(string url)
		{
			// The th parameter is copied onto the given URL only when the current request carries
			// it; otherwise the URL comes back unchanged.
			if (HttpContext.Current.Request[ForumThemeIDQueryStringKey] != null)
			{
				UriBuilder b = new UriBuilder(url);
				if(b.Query == null || b.Query == string.Empty)
				{
					b.Query = string.Format("{0}={1}", ForumContext.ForumThemeIDQueryStringKey, HttpContext.Current.Request[ForumThemeIDQueryStringKey]);
				}
				else
				{
					// UriBuilder.Query includes the leading question mark, so it is stripped
					// before appending. For example, query ?x=1 with th=5 becomes x=1&th=5, and
					// the setter adds the question mark again.
					b.Query = string.Format("{2}&{0}={1}", ForumContext.ForumThemeIDQueryStringKey, HttpContext.Current.Request[ForumThemeIDQueryStringKey], b.Query.Remove(0, 1));
				}

				url = b.ToString();
			}

			return url;
		}

		/// <summary>
		/// Gets the url of the attachment with the passed <paramref name="attachmentID"/>.
		/// </summary>
		public string GetAttachmentLink( int attachmentID )
		{
			// For example, user 7 and attachment 15 give attach.aspx?u=7&at=15&vh= followed by the
			// URL-encoded hash. The hash is computed for the current user, so a link is built for
			// whoever is making the request.
			return string.Format(
				"{0}?{1}={2}&{3}={4}&{5}={6}",
				Globals.UriHelper("~\\attach.aspx"),
				ForumContext.UserIDQueryStringKey,
				RalbeTo.Security.User.CurrentUser.ID,
				ForumContext.AttachmentIDQueryStringKey,
				attachmentID,
				ForumContext.ValidationHashQueryStringKey,
				HttpUtility.UrlEncode(Attachment.GetValidationHash(RalbeTo.Security.User.CurrentUser, attachmentID))
				);
		}

		/// <summary>
		/// Gets a dictionary built from instances of the <see cref="ForumContext"/> class for storing information during the processing of a single request.
		/// </summary>
		#region Custom Items
		public IDictionary Data
		{
			get
			{
				// Because the instance lives in HttpContext.Items, items added here last only for
				// the current request.
				if (this._items == null)
					this._items = new Hashtable();
				return this._items;
			}
		}
		#endregion

		#region User Permissions
		public ForumPermission Permissions
		{
			get
			{
				// Root users get a new ForumPermission constructed with true on every read; it is
				// not stored in Data.
				if (RalbeTo.Security.User.CurrentUser.IsRoot)
					return new ForumPermission(true);

				// Later reads in the same request reuse the stored object without another lookup.
				ForumPermission value = this.Data[permissionsDataKey] as ForumPermission;
				if (value != null)
					return value;

				// Computed for ForumID at first read and then reused, so read Permissions only
				// after InitFromQueryString has settled ForumID; a later change to ForumID does
				// not refresh the stored value.
				value = ForumPermission.GetForUser(RalbeTo.Security.User.CurrentUser.ID, this.ForumID);
				this.Data[permissionsDataKey] = value;

				return value;
			}
		}
		#endregion
	}
}
