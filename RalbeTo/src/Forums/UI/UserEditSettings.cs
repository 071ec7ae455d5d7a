/*
 * Edits the signed-in user's account and profile. CreateChildControls builds the form and, on the
 * first request only, fills it from User.CurrentUser and UserProfile.LoadForUser; later postbacks
 * keep what was typed. Render hands every control to the SD_UserEditSettings layout.
 * saveButton_Click loads the user and profile again, copies the form into them, and adds either
 * one that fails its own validation as an invalid component. It saves both only when the whole
 * context is valid.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Security;

namespace RalbeTo.Forums.UI
{
	/// <summary>
	/// Edits the current user's account (email, password), profile, display preferences and
	/// avatar. Guests are refused.
	/// </summary>
	internal class UserEditSettings : ControlBase, INamingContainer
	{
		protected RalbeTo.UI.ComponentValidationSummary validationSummary;
		protected TextBox emailBox;
		protected TextBox passwordBox;
		protected TextBox confirmPasswordBox;
		protected CompareValidator confirmPasswordValidator;
		protected TextBox aliasBox;
		protected TextBox publicEmailBox;
		protected TextBox locationBox;
		protected TextBox occupationBox;
		protected GenderRadioList genderBox;
		protected TextBox interestsBox;
		protected TextBox webAddressBox;
		protected TextBox blogBox;
		protected TextBox msnBox;
		protected TextBox aolBox;
		protected TextBox yahooBox;
		protected TextBox icqBox;
		protected CheckBox displayInMembersListBox;
		protected DateFormatDropDownList dateFormatBox;
		protected TimeFormatDropDownList timeFormatBox;
		protected TimeZoneDropDownList timeZoneBox;
		protected DateSortDropDownList dateSortBox;
		protected AvatarCreateEdit avatarEditor;
		protected Button saveButton;
		/// <summary>
		/// A plain field, not view state, so it is true only in the request where saveButton_Click
		/// saved, and the notice shows once.
		/// </summary>
		private bool _saved = false;

		public UserEditSettings()
		{
		}

		protected override void OnLoad( EventArgs e )
		{
			// The children must exist before Load ends, so that posted values and the Save click
			// reach them and the form is filled before events run.
			EnsureChildControls();
			base.OnLoad(e);
		}

		/// <summary>
		/// Creates a TextBox with the given ID and adds it to Controls, so the control order
		/// follows the order of the calls.
		/// </summary>
		private TextBox AddTextBox( string id )
		{
			TextBox box = new TextBox();
			box.ID = id;
			Controls.Add(box);
			return box;
		}

		/// <summary>
		/// Sets the value only when the list holds it; otherwise the list keeps its current
		/// selection, because setting SelectedValue to a value missing from the list would throw.
		/// </summary>
		private static void Select( ListControl list, string value )
		{
			ListItem item = list.Items.FindByValue(value);
			if (item != null)
				list.SelectedValue = value;
		}

		protected override void CreateChildControls()
		{
			// Guests have no account to edit; this check is repeated in Render and in the Save
			// handler.
			if (User.CurrentUser.IsGuest)
				throw new SecurityViolationException();

			this.validationSummary = new ComponentValidationSummary();
			Controls.Add(this.validationSummary);
			this.emailBox = AddTextBox("emailBox");
			this.passwordBox = AddTextBox("passwordBox");
			this.confirmPasswordBox = AddTextBox("confirmPasswordBox");
			this.confirmPasswordValidator = new CompareValidator();
			Controls.Add(this.confirmPasswordValidator);
			this.aliasBox = AddTextBox("aliasBox");
			this.publicEmailBox = AddTextBox("publicEmailBox");
			this.locationBox = AddTextBox("locationBox");
			this.occupationBox = AddTextBox("occupationBox");
			this.genderBox = new GenderRadioList();
			this.genderBox.ID = "genderBox";
			Controls.Add(this.genderBox);
			this.interestsBox = AddTextBox("interestsBox");
			this.webAddressBox = AddTextBox("webAddressBox");
			this.blogBox = AddTextBox("blogBox");
			this.msnBox = AddTextBox("msnBox");
			this.aolBox = AddTextBox("aolBox");
			this.yahooBox = AddTextBox("yahooBox");
			this.icqBox = AddTextBox("icqBox");
			this.displayInMembersListBox = new CheckBox();
			this.displayInMembersListBox.ID = "displayInMembersListBox";
			Controls.Add(this.displayInMembersListBox);
			this.dateFormatBox = new DateFormatDropDownList();
			this.dateFormatBox.ID = "dateFormatBox";
			Controls.Add(this.dateFormatBox);
			this.timeFormatBox = new TimeFormatDropDownList();
			this.timeFormatBox.ID = "timeFormatBox";
			Controls.Add(this.timeFormatBox);
			this.timeZoneBox = new TimeZoneDropDownList();
			this.timeZoneBox.ID = "timeZoneBox";
			Controls.Add(this.timeZoneBox);
			this.dateSortBox = new DateSortDropDownList();
			this.dateSortBox.ID = "dateSortBox";
			Controls.Add(this.dateSortBox);
			this.avatarEditor = new AvatarCreateEdit();
			this.avatarEditor.ID = "avatarEditor";
			Controls.Add(this.avatarEditor);
			this.saveButton = new Button();
			this.saveButton.ID = "saveButton";
			Controls.Add(this.saveButton);

			this.passwordBox.TextMode = TextBoxMode.Password;
			this.confirmPasswordBox.TextMode = TextBoxMode.Password;
			// With client script off, the match is checked only on the server, through
			// Page.IsValid in the Save handler.
			this.confirmPasswordValidator.EnableClientScript = false;
			this.confirmPasswordValidator.ControlToValidate = "confirmPasswordBox";
			this.confirmPasswordValidator.ControlToCompare = "passwordBox";
			this.confirmPasswordValidator.ErrorMessage = "The passwords do not match.";
			// Display None leaves the mismatch message to the validation summary alone.
			this.confirmPasswordValidator.Display = ValidatorDisplay.None;
			this.saveButton.Text = "Save";
			this.saveButton.Click += new EventHandler(saveButton_Click);

			// Initialized is kept in view state, which is already loaded when OnLoad calls this
			// method, so the form is filled from stored data only once.
			if (!Initialized) {
				User user = User.CurrentUser;
				UserProfile profile = UserProfile.LoadForUser(user.ID);

				this.emailBox.Text = user.Email;
				this.aliasBox.Text = profile.Alias;
				this.publicEmailBox.Text = profile.PublicEmail;
				this.locationBox.Text = profile.Location;
				this.occupationBox.Text = profile.Occupation;
				// Enum and number values are matched by their ToString text, so the gender entry
				// is found by the enum name.
				Select(this.genderBox, profile.Gender.ToString());
				this.interestsBox.Text = profile.Interests;
				this.webAddressBox.Text = profile.WebAddress;
				this.blogBox.Text = profile.Blog;
				this.msnBox.Text = profile.MsnIM;
				this.aolBox.Text = profile.AolIM;
				this.yahooBox.Text = profile.YahooIM;
				this.icqBox.Text = profile.Icq;
				this.displayInMembersListBox.Checked = profile.DisplayInMembersList;
				Select(this.dateFormatBox, user.DateFormat);
				Select(this.timeFormatBox, user.TimeFormat);
				Select(this.timeZoneBox, user.TimeZoneID.ToString());
				Select(this.dateSortBox, profile.SortOrder.ToString());
				this.avatarEditor.AvatarID = profile.AvatarID;

				// Set last, so if any step above throws, the form is filled again on the next
				// request.
				this.Initialized = true;
			}
		}

		protected override void Render( HtmlTextWriter writer )
		{
			if (User.CurrentUser.IsGuest)
				throw new SecurityViolationException();

			IDictionary set = GetLayoutProvider().GetParameterSet();
			set["Saved"] = _saved;
			this.AddToParameters(set, "ValidationSummary", this.validationSummary);
			this.AddToParameters(set, "EmailBox", this.emailBox);
			this.AddToParameters(set, "PasswordBox", this.passwordBox);
			this.AddToParameters(set, "ConfirmPasswordBox", this.confirmPasswordBox);
			this.AddToParameters(set, "AliasBox", this.aliasBox);
			this.AddToParameters(set, "PublicEmailBox", this.publicEmailBox);
			this.AddToParameters(set, "LocationBox", this.locationBox);
			this.AddToParameters(set, "OccupationBox", this.occupationBox);
			this.AddToParameters(set, "GenderBox", this.genderBox);
			this.AddToParameters(set, "InterestsBox", this.interestsBox);
			this.AddToParameters(set, "WebAddressBox", this.webAddressBox);
			this.AddToParameters(set, "BlogBox", this.blogBox);
			this.AddToParameters(set, "MsnBox", this.msnBox);
			this.AddToParameters(set, "AolBox", this.aolBox);
			this.AddToParameters(set, "YahooBox", this.yahooBox);
			this.AddToParameters(set, "IcqBox", this.icqBox);
			this.AddToParameters(set, "DisplayInMembersListBox", this.displayInMembersListBox);
			this.AddToParameters(set, "DateFormatBox", this.dateFormatBox);
			this.AddToParameters(set, "TimeFormatBox", this.timeFormatBox);
			this.AddToParameters(set, "TimeZoneBox", this.timeZoneBox);
			this.AddToParameters(set, "DateSortBox", this.dateSortBox);
			this.AddToParameters(set, "AvatarEditor", this.avatarEditor);
			this.AddToParameters(set, "SaveButton", this.saveButton);

			writer.Write(GetLayout("SD_UserEditSettings").ApplySection("Layout", set));
		}

		[System.ComponentModel.Bindable(false)]
		[System.ComponentModel.Browsable(false)]
		public bool Initialized{
			get{
				// A missing entry reads as false, which is the state on the first request.
				object o = this.ViewState["initialized"];
				return o != null && (bool)o;
			}
			set{
				this.ViewState["initialized"] = value;
			}
		}

		private void saveButton_Click( object sender, EventArgs e )
		{
			if (User.CurrentUser.IsGuest)
				throw new SecurityViolationException();
			if (!this.Page.IsValid)
				return;

			// The user is loaded again by ID and edited here, and nothing is written until the
			// Save calls below.
			User user = User.LoadUser(User.CurrentUser.ID);
			UserProfile profile = UserProfile.LoadForUser(user.ID);

			user.Email = this.emailBox.Text;
			// An empty password box keeps the password.
			if (this.passwordBox.Text != String.Empty)
				user.Password = this.passwordBox.Text;
			user.DateFormat = this.dateFormatBox.SelectedValue;
			user.TimeFormat = this.timeFormatBox.SelectedValue;
			// Convert.ToInt32 turns the selected value back into the number whose ToString
			// selected it.
			user.TimeZoneID = Convert.ToInt32(this.timeZoneBox.SelectedValue);

			profile.Alias = this.aliasBox.Text;
			profile.PublicEmail = this.publicEmailBox.Text;
			profile.Location = this.locationBox.Text;
			profile.Occupation = this.occupationBox.Text;
			// Enum.Parse reverses the ToString that chose the entry; the sort order below works
			// the same way.
			profile.Gender = (Gender)Enum.Parse(typeof(Gender), this.genderBox.SelectedValue);
			profile.Interests = this.interestsBox.Text;
			profile.WebAddress = this.webAddressBox.Text;
			profile.Blog = this.blogBox.Text;
			profile.MsnIM = this.msnBox.Text;
			profile.AolIM = this.aolBox.Text;
			profile.YahooIM = this.yahooBox.Text;
			profile.Icq = this.icqBox.Text;
			profile.DisplayInMembersList = this.displayInMembersListBox.Checked;
			profile.SortOrder = (DateSortOrder)Enum.Parse(typeof(DateSortOrder), this.dateSortBox.SelectedValue);

			// Both objects are checked before any return, so the summary lists the problems of the
			// user and the profile together.
			if (!user.IsValid)
				RalbeTo.Context.Current.AddInvalidComponent(user);
			if (!profile.IsValid)
				RalbeTo.Context.Current.AddInvalidComponent(profile);

			// The avatar ID is read from the editor before the validity check, but it is stored on
			// the profile only when everything is valid.
			int avatarID = this.avatarEditor.AvatarID;
			if (!RalbeTo.Context.Current.AreComponentsValid)
				return;

			profile.AvatarID = avatarID;
			this.avatarEditor.AvatarID = avatarID;
			// The user is saved first, then the profile; _saved is set only after both saves
			// return.
			user.Save();
			profile.Save();
			_saved = true;
		}
	}
}
