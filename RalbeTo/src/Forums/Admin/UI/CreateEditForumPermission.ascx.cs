/*
 * Binds one forum permission record, identified by a role and a forum, to an edit form of
 * read-only labels and yes/no choices. CreateComponent loads the record from the two IDs kept in
 * view state, SetFromComponent copies its values into the controls, and ExtractComponent copies
 * the chosen values back onto the same object. The role and forum are shown but never written
 * back, so the form changes only the flags of an existing pairing.
 */
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RalbeTo.Forums.Admin.UI
{
	internal class CreateEditForumPermission : RalbeTo.UI.CreateEditFormBase
	{
		/// <summary>
		/// Each row pairs a caption with a list of validator names and the name of a control field
		/// declared below. These strings match those field names exactly, so rename both together.
		/// The first row has no control name and carries only a caption. No row lists a validator,
		/// and SetDefaultProperties sets none up.
		/// </summary>
		private static CompositeRow[] _rows = new CompositeRow[]{
																	 new CompositeRow("Forum Permissions Details", new string[]{}, new string[]{}, new string[]{}), 
																	 new CompositeRow("Forum", new string[]{}, "forumBox"), 
																	 new CompositeRow("Role", new string[]{}, "roleBox"), 
																	 new CompositeRow("Can View Posts", new string[]{}, "canViewBox"), 
																	 new CompositeRow("Can Read Individual Posts", new string[]{}, "canReadBox"), 
																	 new CompositeRow("Can Create Posts", new string[]{}, "canPostBox"), 
																	 new CompositeRow("Can Reply To Posts", new string[]{}, "canReplyBox"), 
																	 new CompositeRow("Can Attach Files", new string[]{}, "canAttachBox"), 
																	 new CompositeRow("Can Edit Own Posts", new string[]{}, "canEditBox"), 
																	 new CompositeRow("Can Delete Own Posts", new string[]{}, "canDeleteBox"), 
																	 new CompositeRow("Can Create Sticky Posts", new string[]{}, "canStickyBox"), 
																	 new CompositeRow("Can Create Announcements", new string[]{}, "canAnnounceBox"), 
																	 new CompositeRow("Can Create Polls", new string[]{}, "canCreatePollBox"), 
																	 new CompositeRow("Can Delete Polls", new string[]{}, "canDeletePollBox"), 
																	 new CompositeRow("Can Vote", new string[]{}, "canVoteBox"), 
																	 new CompositeRow("Can Moderate Posts", new string[]{}, "canModerateBox"), 
																	 new CompositeRow("Can Edit Posts Created By Others", new string[]{}, "canEditOthersBox")
																 };

		/// <summary>
		/// These two are labels rather than inputs. SetFromComponent fills them from the record,
		/// and ExtractComponent never reads them back.
		/// </summary>
		private Label forumBox = null;
		private Label roleBox = null;
		private RalbeTo.UI.YesNoRadioList canViewBox = null;
		private RalbeTo.UI.YesNoRadioList canReadBox = null;
		private RalbeTo.UI.YesNoRadioList canPostBox = null;
		private RalbeTo.UI.YesNoRadioList canReplyBox = null;
		private RalbeTo.UI.YesNoRadioList canAttachBox = null;
		private RalbeTo.UI.YesNoRadioList canEditBox = null;
		private RalbeTo.UI.YesNoRadioList canDeleteBox = null;
		private RalbeTo.UI.YesNoRadioList canStickyBox = null;
		private RalbeTo.UI.YesNoRadioList canAnnounceBox = null;
		private RalbeTo.UI.YesNoRadioList canCreatePollBox = null;
		private RalbeTo.UI.YesNoRadioList canDeletePollBox = null;
		private RalbeTo.UI.YesNoRadioList canVoteBox = null;
		private RalbeTo.UI.YesNoRadioList canModerateBox = null;
		private RalbeTo.UI.YesNoRadioList canEditOthersBox = null;

		protected override CompositeRow[] Rows
		{
			get { return _rows; }
		}

		/// <summary>
		/// The value is kept in view state, so a value set on the first request survives postbacks,
		/// when CreateComponent needs it again. Before it is set, the getter returns
		/// Settings.Current.NullIntID.
		/// </summary>
		public int RoleID
		{
			get
			{
				object value = this.ViewState["RoleID"];
				if (value != null) return (int)value;
				else return Settings.Current.NullIntID;
			}
			set
			{
				this.ViewState["RoleID"] = value;
			}
		}

		public int ForumID
		{
			get
			{
				object value = this.ViewState["ForumID"];
				if (value != null) return (int)value;
				else return Settings.Current.NullIntID;
			}
			set
			{
				this.ViewState["ForumID"] = value;
			}
		}

		/// <summary>
		/// The id argument is ignored. The record is keyed by the RoleID and ForumID pair, so set
		/// both before this runs, or NullIntID is passed for the missing one.
		/// </summary>
		protected override RalbeTo.Core.ComponentBase CreateComponent(int id)
		{
			return Forums.Components.ForumPermission.Load(this.RoleID, this.ForumID);
		}

		protected override void SetDefaultProperties(RalbeTo.UI.CreateEditMode mode)
		{
		}

		/// <summary>
		/// c must be a ForumPermission. For any other type the as cast yields null, and the first
		/// assignment then throws. The object is updated in place and returned with only its
		/// fourteen flags changed, so Role and Forum keep their loaded values.
		/// </summary>
		protected override RalbeTo.Core.ComponentBase ExtractComponent(RalbeTo.Core.ComponentBase c)
		{
			Forums.Components.ForumPermission fp = c as Forums.Components.ForumPermission;
			fp.CanView = canViewBox.SelectedValue;
			fp.CanRead = canReadBox.SelectedValue;
			fp.CanPost = canPostBox.SelectedValue;
			fp.CanReply = canReplyBox.SelectedValue;
			fp.CanAttach = canAttachBox.SelectedValue;
			fp.CanEdit = canEditBox.SelectedValue;
			fp.CanDelete = canDeleteBox.SelectedValue;
			fp.CanSticky = canStickyBox.SelectedValue;
			fp.CanAnnounce = canAnnounceBox.SelectedValue;
			fp.CanCreatePoll = canCreatePollBox.SelectedValue;
			fp.CanDeletePoll = canDeletePollBox.SelectedValue;
			fp.CanVote = canVoteBox.SelectedValue;
			fp.CanModerate = canModerateBox.SelectedValue;
			fp.CanEditOthers = canEditOthersBox.SelectedValue;
			return fp;
		}

		/// <summary>
		/// This mirrors ExtractComponent field for field, plus the two labels. When adding a
		/// permission, add its row, its field and a line in both methods.
		/// </summary>
		protected override void SetFromComponent(RalbeTo.Core.ComponentBase c)
		{
            Components.ForumPermission fp = c as Components.ForumPermission;
            roleBox.Text = fp.Role;
            forumBox.Text = fp.Forum;
            canViewBox.SelectedValue = fp.CanView;
            canReadBox.SelectedValue = fp.CanRead;
            canPostBox.SelectedValue = fp.CanPost;
            canReplyBox.SelectedValue = fp.CanReply;
            canAttachBox.SelectedValue = fp.CanAttach;
            canEditBox.SelectedValue = fp.CanEdit;
            canDeleteBox.SelectedValue = fp.CanDelete;
            canStickyBox.SelectedValue = fp.CanSticky;
            canAnnounceBox.SelectedValue = fp.CanAnnounce;
            canCreatePollBox.SelectedValue = fp.CanCreatePoll;
            canDeletePollBox.SelectedValue = fp.CanDeletePoll;
            canVoteBox.SelectedValue = fp.CanVote;
            canModerateBox.SelectedValue = fp.CanModerate;
            canEditOthersBox.SelectedValue = fp.CanEditOthers;

       	}
	}
}
