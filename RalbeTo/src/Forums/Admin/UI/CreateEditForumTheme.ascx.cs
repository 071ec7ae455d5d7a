using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace RalbeTo.Forums.Admin.UI
{
	internal class CreateEditForumTheme : RalbeTo.UI.CreateEditFormBase
	{
		private static CompositeRow[] _rows = new CompositeRow[]
            {
                new CompositeRow("Forum Theme Details", new string[]{}, new string[]{}, new string[]{}),
                new CompositeRow("Name", new string[]{"nameReqVal", "nameUniqueVal"}, "nameBox"),
                new CompositeRow("Description", new string[]{}, "descriptionBox"),
                new CompositeRow("Author", new string[]{}, "authorBox"),
                new CompositeRow("Copyright", new string[]{}, "copyrightBox")
            };

		private TextBox nameBox = null;
		private RequiredFieldValidator nameReqVal = null;
		private CustomValidator nameUniqueVal = null;
		private TextBox descriptionBox = null;
		private TextBox authorBox = null;
		private TextBox copyrightBox = null;

		protected override CompositeRow[] Rows
		{
			get { return _rows; }
		}

		/// <summary>
		/// Both validators are tied to the name box by its ID. The uniqueness message starts empty,
		/// and the server check fills it in with the clashing name.
		/// </summary>
		protected override void SetDefaultProperties(RalbeTo.UI.CreateEditMode mode)
		{
			this.descriptionBox.TextMode = TextBoxMode.MultiLine;

			this.nameReqVal.ErrorMessage = "Name is a required field.";
			this.nameReqVal.ControlToValidate = this.nameBox.ID;
			this.nameUniqueVal.ErrorMessage = "";
			this.nameUniqueVal.ControlToValidate = this.nameBox.ID;
		}

		/// <summary>
		/// Attaches the uniqueness check, then lets the base class do its own wiring.
		/// </summary>
		protected override void WireEvents()
		{
			this.nameUniqueVal.ServerValidate += new ServerValidateEventHandler(nameUniqueVal_ServerValidate);
			base.WireEvents ();
		}

		protected override void SetFromComponent(RalbeTo.Core.ComponentBase x)
		{
			Forums.Components.Theme.ForumTheme ft = x as Forums.Components.Theme.ForumTheme;
			this.nameBox.Text = ft.Name;
			this.descriptionBox.Text = ft.Description;
			this.authorBox.Text = ft.Author;
			this.copyrightBox.Text = ft.Copyright;
		}

		/// <summary>
		/// Unlike SetFromComponent, this uses a direct cast, so a component of another type throws
		/// InvalidCastException here instead of yielding null.
		/// </summary>
		protected override RalbeTo.Core.ComponentBase ExtractComponent(RalbeTo.Core.ComponentBase component)
		{
			Forums.Components.Theme.ForumTheme ft = (Forums.Components.Theme.ForumTheme)component;
			ft.Name = this.nameBox.Text;
			ft.Description = this.descriptionBox.Text;
			ft.Author = this.authorBox.Text;
			ft.Copyright = this.copyrightBox.Text;
			return ft;
		}

		/// <summary>
		/// Settings.Current.NullIntID marks a theme not yet saved, so a fresh theme is built
		/// instead of loaded.
		/// </summary>
		protected override RalbeTo.Core.ComponentBase CreateComponent(int id)
		{
			if (id == Settings.Current.NullIntID)
			{
				return Forums.Components.Theme.ForumTheme.NewForumTheme();
			}			
			else
			{
				return Forums.Components.Theme.ForumTheme.Load(id);
			}
		}

		/// <summary>
		/// Scans every theme and fails on the first name that matches, ignoring case, and does not
		/// belong to the theme being edited. For example, while editing theme 5 named Blue,
		/// entering blue matches only theme 5 and passes. If theme 7 is also named Blue, the check
		/// fails with a message naming Blue. With no match, args.IsValid is left as it came in.
		/// </summary>
		private void nameUniqueVal_ServerValidate(object source, ServerValidateEventArgs args)
		{
			foreach (Forums.Components.Theme.ForumTheme.ReadOnlyForumTheme rft in Forums.Components.Theme.ForumTheme.GetThemes())
			{
				if (string.Compare(rft.Name, args.Value, true) == 0 && this.ObjectID != rft.ID)
				{
					this.nameUniqueVal.ErrorMessage = string.Format("{0} is already used as a name for another theme.", rft.Name);
					args.IsValid = false;
					return;
				}
			}
		}
	}
}
