/*
 * Paged admin list of forum users, with an account-status filter shown in an extra header row. The
 * base list asks this class for its columns, its rows, each cell's value and whether a row may be
 * edited or deleted. Rows are User.ReadOnlyUser objects fetched one page at a time for the chosen
 * status. When the filter's drop-down changes, its handler stores the new status and resets paging
 * to the first page. The status and an initialised flag both live in view state, so they survive
 * postbacks.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo.Security;

namespace RalbeTo.UI {
	/// <summary>
	/// This class is used to list the users within the forum.
	/// </summary>
	internal class UserList:EditDeleteListBase {

		#region Constants
		/// <summary>
		/// Column IDs that GetValue switches on; they must stay in step with the columns added in
		/// BuildColumnCollection.
		/// </summary>
		private const int UsernameColumn	= 1;
		private const int EmailColumn		= 2;
		private const int LastLoggedInColumn= 3;
		#endregion

		#region Declarations
		/// <summary>
		/// Shared by every instance and built once on first use, so it holds no per-control state.
		/// </summary>
		private static ListColumnCollection columns	= null;
		private DropDownList _accountStatusBox		= null;
		#endregion

		#region Constructors

		/// <summary>
		/// This creates a new instance of the class.
		/// </summary>
		public UserList() {
		}
		#endregion

		#region Implementation

		/// <summary>
		/// Build the collection of columns for this list.
		/// </summary>
		private static void BuildColumnCollection() {
			// Create the collection
			columns	= new ListColumnCollection();

			// Add the columns
			columns.Add(new ListColumn(UsernameColumn	, "Username"		, "", "35%"));
			columns.Add(new ListColumn(EmailColumn		, "Email"			, "", "40%"));
			columns.Add(new ListColumn(LastLoggedInColumn, "Last Logged In"	, "", "21%"));
		}

		/// <summary>
		/// This returns the columns of this list.
		/// </summary>
		protected override ListColumnCollection Columns {
			get {
				if(columns == null) {
					BuildColumnCollection();
				}
				return columns;
			}
		}

		/// <summary>
		/// This creates the child controls needed by this control.
		/// </summary>
		protected override void CreateChildControls() {
			base.CreateChildControls();

			// Create the status box
			this._accountStatusBox	= new DropDownList();
			// The box is recreated on every pass, and its change handler is wired again at the end
			// because event wiring isn't kept between requests. On a postback the box's items come
			// back from view state, which is why they are only added on the first load.
			this.Controls.Add(this._accountStatusBox);

			// Initialize
			if(!this.Initialized) {
				// AutoPostBack makes a new choice post the page back at once, which raises
				// SelectedIndexChanged.
				this._accountStatusBox.AutoPostBack	= true;
				this._accountStatusBox.Items.Clear();
				// "All" carries Unset, which is also what AccountStatus returns when nothing has
				// been chosen.
				this._accountStatusBox.Items.Add(new ListItem("All"				, UserAccountStatus.Unset.ToString()));
				this._accountStatusBox.Items.Add(new ListItem("Approved"		, UserAccountStatus.Approved.ToString()));
				this._accountStatusBox.Items.Add(new ListItem("Pending Approval", UserAccountStatus.PendingApproval.ToString()));
				this._accountStatusBox.Items.Add(new ListItem("Disapproved"		, UserAccountStatus.Disapproved.ToString()));
				this._accountStatusBox.Items.Add(new ListItem("Banned"			, UserAccountStatus.Banned.ToString()));
				this.Initialized	= true;
			}

			// Add hooks
			this._accountStatusBox.SelectedIndexChanged += new EventHandler(this._accountStatusBox_SelectedIndexChanged);
		}

		/// <summary>
		/// This tells whether or not the control is initialized.
		/// </summary>
		private bool Initialized {
			get {
				object test	= this.ViewState["initialized"];
				// A missing entry counts as not initialised.
				return (test != null && (bool)test);
			}
			set {
				this.ViewState["initialized"]	= value;
			}
		}
		#endregion

		#region Properties

		public UserAccountStatus AccountStatus {
			get {
				this.EnsureChildControls();
				object test	= this.ViewState["AccountStatus"];
				// Defaults to Unset, the "All" choice.
				return (test != null) ? (UserAccountStatus)test : UserAccountStatus.Unset;
			}
			set {
				this.EnsureChildControls();
				// Changing the filter goes back to the first page, since the old page number may
				// not exist in the new result set.
				this.CurrentPage					= 0;
				this.ViewState["AccountStatus"]		= value;
			}
		}

		/// <summary>
		/// This returns the message to use when no users are found.
		/// </summary>
		protected override string NoItemsFoundMessage {
			get {
				return "No users were found.";
			}
		}

		/// <summary>
		/// This returns a collection of rows for this list.
		/// </summary>
		protected override System.Collections.ICollection DataRows {
			get {
				this.EnsureChildControls();
				int total;
				// Fetches one page of users for the current status and page, and records the total
				// so the base list can page.
				User.UserCollection coll	= User.GetPagedList(this.AccountStatus, this.CurrentPage, Application.DefaultPageSize, out total);
				this.TotalCount				= total;
				return coll;
			}
		}
		#endregion

		#region Methods

		/// <summary>
		/// This returns a column's value.
		/// </summary>
		/// <param name="row"></param>
		/// <param name="column"></param>
		/// <returns></returns>
		protected override object GetValue(object row, ListColumn column) {
			switch(column.ID) {
				case UsernameColumn		: return ((User.ReadOnlyUser)row).Username;
				// Guests have no email shown; "-" stands in its place.
				case EmailColumn		: return (((User.ReadOnlyUser)row).IsGuest) ? "-" : ((User.ReadOnlyUser)row).Email;
				case LastLoggedInColumn	: {
					// A guest, or a user whose last login equals the null date, shows "-" instead
					// of a time.
					if(((User.ReadOnlyUser)row).IsGuest || ((User.ReadOnlyUser)row).LastLoggedIn == Settings.Current.NullDateTime) {
						return "-";
					} else {
						return String.Format("{0} {1}"
							, RalbeTo.Context.Current.FormatDate(((User.ReadOnlyUser)row).LastLoggedIn)
							, RalbeTo.Context.Current.FormatTime(((User.ReadOnlyUser)row).LastLoggedIn)
							);
					}
				}
				default	: return null;
			}
		}

		protected override void RenderBeginTag(HtmlTextWriter writer) {
			base.RenderBeginTag(writer);
			// The filter row spans every column, plus one each for the delete and edit columns
			// when present. For example, the three data columns with both extra columns give a
			// colspan of 5.
			writer.Write("<tr><td style=\"border-width:0px\" colspan=\"{0}\">", Columns.Count + ((this.HasDeleteColumn) ? 1 : 0) + ((this.HasEditColumn) ? 1 : 0));
			writer.Write("Account Status:&nbsp;");
			this._accountStatusBox.RenderControl(writer);
			writer.Write("</td></tr>");
		}

		/// <summary>
		/// This returns a value indicating if the specified row can be deleted.
		/// </summary>
		/// <param name="row"></param>
		/// <returns></returns>
		protected override bool CanDeleteRow(object row) {
			// Only a user who has never logged in and is neither root nor the guest can be
			// deleted.
			if(((User.ReadOnlyUser)row).LastLoggedIn != Settings.Current.NullDateTime || ((User.ReadOnlyUser)row).IsRoot || ((User.ReadOnlyUser)row).IsGuest) {
				// You can't delete users with a last logged in time
				// You can't delete the root user
				// You can't delete the guest user
				return false;
			}
			return true;
		}

		protected override bool CanEditRow(object row) {

			User.ReadOnlyUser roUser	= row as User.ReadOnlyUser;
			// Root and guest rows are editable only when the current user is root; every other row
			// can always be edited.
			if(roUser.IsGuest || roUser.IsRoot) {
				// You can't edit the root or the guest user unless you are root
				if(!User.CurrentUser.IsRoot) {
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// This returns the id of the specified row.
		/// </summary>
		/// <param name="row"></param>
		/// <returns></returns>
		protected override object GetID(object row) {
			return ((User.ReadOnlyUser)row).ID;
		}
		#endregion

		#region Event Handlers

		private void _accountStatusBox_SelectedIndexChanged(object sender, EventArgs e) {
			// Parsing ignores case and relies on the item values being enum names; the setter then
			// resets paging.
			this.AccountStatus	= (UserAccountStatus)Enum.Parse(typeof(UserAccountStatus), (sender as DropDownList).SelectedValue, true);
		}
		#endregion

	}
}
