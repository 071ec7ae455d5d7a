/*
 * Builds an admin create/edit form as one HTML table whose rows derived classes declare as names
 * of their own private control fields, which the base class creates by reflection.
 * CreateChildControls writes the validation summary, the declared rows and the Action/Cancel
 * buttons, then on first build applies defaults and copies the edited component into the controls.
 * Button commands bubble up to OnBubbleEvent: Action copies control values into the component,
 * records it if invalid, saves it and raises Inserted or Updated, and Cancel raises Cancel. Mode,
 * object ID and the initialized flag survive postbacks through view state, and Initialize resets
 * them and rebuilds the controls. The derived classes edit categories, CSS sheets within a theme,
 * and forums.
 */
using System;
using System.Data;
using System.ComponentModel;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;

using System.Reflection;

using RalbeTo.Core;


namespace RalbeTo.UI
{
	internal abstract partial class CreateEditFormBase : ControlBase, INamingContainer
	{
		#region Constants & Initialization

		/// <summary>
		/// CSS class names written into the generated markup: TableClass goes on the table tag, the
		/// row and cell names on tr/td tags, and the last three are applied to inputs by
		/// SetDefaultControlProperties.
		/// </summary>
		public const string TableClass = "compositeTable";
		public const string DivClass = "compositeDiv";
		public const string ValidationSummaryRowClass = "validationSummary";
		public const string ButtonsRowClass = "buttons";
		public const string LabelCellClass = "label";
		public const string ControlCellClass = "control";
		public const string SingleControlCellClass = "singleControl";
		public const string HeaderRowClass = "header";
		public const string TextBoxClass = "textBox";
		public const string TextAreaClass = "multiTextBox";
		public const string ListBoxClass = "listBox";

		#endregion

		#region Fields

		/// <summary>
		/// Wraps the validation summary row so that Render can hide the whole row with one Visible
		/// switch.
		/// </summary>
		protected Panel validationPanel = null;
		protected ComponentValidationSummary validationSummary = null;
		protected Button actionButton = null;
		protected Button cancelButton = null;

		/// <summary>
		/// Set once defaults and component values have been pushed into the controls. It travels in
		/// view state, so a postback skips SetDefaultProperties and keeps the posted values.
		/// </summary>
		private bool _init = false;
		// The state of the control
		private CreateEditMode _mode = CreateEditMode.Unset;
		// The ID of the object being edited
		private int _objectID = Settings.Current.NullIntID;
		// The edited component
		private ComponentBase _com = null;
		// The invalid component
		private ComponentBase _invalidComponent = null;

		#endregion

		#region Table layout

		/// <summary>
		/// A panel that writes only its children, with no wrapping element of its own, so it can
		/// hold a table row inside the table markup while still giving one Visible switch; view
		/// state is always off.
		/// </summary>
		private class CompositePanel
			: Panel
		{
			public CompositePanel()
				: base()
			{ }

			public override bool EnableViewState
			{
				get { return false; }
				set { }
			}
			protected override void Render(HtmlTextWriter writer)
			{
				RenderChildren(writer);
			}
		}

		internal partial class CompositeRow
		{
			private string _label;
			private string[] _validators;
			private string[] _input;
			private string[] _properties;

			/// <summary>
			/// The property setters turn null arguments into empty arrays or an empty label, so
			/// callers may pass null and later code can read Length without checking.
			/// </summary>
			public CompositeRow(string label, string[] properties
				, string[] validators, string[] input)
			{
				Label = label;
				Properties = properties;
				Validators = validators;
				Input = input;
			}
			/// <summary>
			/// Passes null for label, properties and validators, so BuildControlRows renders this
			/// row as one cell spanning both columns.
			/// </summary>
			public CompositeRow(string input)
				: this(null, null, null, input)
			{
				
			}

			public string[] Properties
			{
				get { return _properties; }
				set 
				{
					if (value == null)
					{
						_properties = new string[0];
					}
					else
					{
						_properties = value;
					}
				}
			}
			/// <summary>
			/// Linear, case-insensitive match, so "Name" and "name" both count.
			/// </summary>
			public bool ContainsProperty(string property)
			{
				for (int i = 0; i < _properties.Length; i++)
				{
					if (String.Compare(property, _properties[i], true) == 0)
					{
						return true;
					}
				}
				return false;
			}
			public string Label
			{
				get { return _label; }
				set
				{
					if (value == null)
					{
						_label = String.Empty;
					}
					else
					{
						_label = value;
					}
				}
			}
			public string[] Validators
			{
				get { return _validators; }
				set 
				{
					if (value == null)
					{
						_validators = new string[0];
					}
					else
					{
						_validators = value;
					}
				}
			}
			public string[] Input
			{
				get { return _input; }
				set 
				{
					if (value == null)
					{
						_input = new string[0];
					}
					else
					{
						_input = value;
					}
				}
			}
			/// <summary>
			/// Same case-insensitive check as ContainsProperty, run against the input field names.
			/// </summary>
			public bool ContainsInput(string input)
			{
				for (int i = 0; i < _input.Length; i++)
				{
					if (String.Compare(input, _input[i], true) == 0)
					{
						return true;
					}
				}
				return false;
			}
		}
		/// <summary>
		/// Derived classes override this to declare the layout; with the default empty array the
		/// table holds only the summary and the buttons. The array is walked both when building and
		/// when applying defaults, so it must give the same names each time.
		/// </summary>
		protected virtual CompositeRow[] Rows { get { return new CompositeRow[0]; } }
		protected virtual void BuildValidationSummary()
		{
			validationPanel = new CompositePanel();
			Controls.Add(validationPanel);
			validationSummary = new ComponentValidationSummary();
			// The summary gets its own tr/td inside the CompositePanel, so hiding the panel
			// removes the whole row.
			validationPanel.Controls.Add(new LiteralControl(String.Format("<tr><td class=\"{0}\" colspan=\"2\">", ValidationSummaryRowClass)));
			validationPanel.Controls.Add(validationSummary);
			validationPanel.Controls.Add(new LiteralControl("</td></tr>"));
		}
		protected virtual void BuildButtons()
		{
			Controls.Add(new LiteralControl(String.Format("<tr><td class=\"{0}\" colspan=\"2\">", ButtonsRowClass)));
			// The buttons are created bare here. Their text and CommandName are set in
			// SetDefaultProperties, and OnBubbleEvent dispatches on those command names.
			actionButton = new Button();
			Controls.Add(actionButton);
			Controls.Add(new LiteralControl("&nbsp;"));
			cancelButton = new Button();
			Controls.Add(cancelButton);
			Controls.Add(new LiteralControl("</td></tr>"));
		}
		protected virtual void BuildControlRows()
		{
			foreach (CompositeRow row in Rows)
			{
				// A row with no inputs becomes a full-width header that shows only its label,
				// written into the markup without encoding.
				if (row.Input.Length == 0)
				{ // Header Row
					Controls.Add(new LiteralControl(String.Format("<tr class=\"{0}\"><td colspan=\"2\">{1}</td></tr>", HeaderRowClass, row.Label)));
				}
				else 
				{
					// The single-input constructor leaves the label empty (null reads as empty).
					if (row.Label.Length > 0)
					{
						// Append header and open column tag
						Controls.Add(new LiteralControl(String.Format("<tr><td class=\"{0}\">{1}&nbsp;", LabelCellClass, row.Label)));
						// Validators go in the label cell after the caption text, so their
						// asterisks appear next to the caption.
						foreach (string validator in row.Validators)
						{
							Controls.Add(InstantiateControl(validator));
						}
						Controls.Add(new LiteralControl(String.Format("</td><td class=\"{0}\">", ControlCellClass)));
					}
					else
					{
						// With no label, the inputs share one cell that spans both columns.
						Controls.Add(new LiteralControl(String.Format("<tr><td colspan=\"2\" class=\"{0}\">", SingleControlCellClass)));
					}
					foreach (string input in row.Input)
					{
						// Each name must match a non-public field of the derived class.
						// InstantiateControl creates the control and stores it in that field,
						// which is how derived methods can then use fields such as nameBox
						// directly.
						Controls.Add(InstantiateControl(input));
					}
					Controls.Add(new LiteralControl("</td></tr>"));
				}
			}
		}
		protected override void CreateChildControls()
		{
			Controls.Add(new LiteralControl(String.Format("<table cellpadding=\"0\" cellspacing=\"0\" class=\"{0}\">", TableClass)));
			BuildValidationSummary();
			BuildControlRows();
			BuildButtons();
			Controls.Add(new LiteralControl("</table>"));
			// Events are wired only after all rows exist, because overrides subscribe to fields
			// that InstantiateControl has just filled. This runs on every build, unlike the
			// defaults below.
			WireEvents();
			if (!Initialized)
			{ // Set default properties on controls
				// the initialized tag is used because if the control
				// has its own data cache it will get loaded. So, try and 
				// make sure the defaults don't override this loaded information.
				SetDefaultProperties();
			}
			// Marking the children as created keeps ASP.NET from running CreateChildControls
			// again, which would add the table a second time.
			ChildControlsCreated = true;
		}
		private void SetDefaultProperties()
		{
			// Without a mode the form is hidden and Initialized stays false, so a later build that
			// has a mode still applies the defaults.
			if (Mode == CreateEditMode.Unset)
			{
				Visible = false;
				return;
			}
			if (actionButton != null)
			{
				actionButton.CommandName = "Action";
				if (Mode == CreateEditMode.Create)
				{
					actionButton.Text = "Create";
				}
				if (Mode == CreateEditMode.Edit)
				{
					actionButton.Text = "Save";
				}
			}
			if (cancelButton != null)
			{
				cancelButton.Text = "Cancel";
				cancelButton.CommandName = "Cancel";
				cancelButton.CausesValidation = false;
			}
			// The derived hook runs before SetDefaultControlProperties so that any TextMode it
			// sets is seen there; for example, a description box switched to MultiLine gets
			// multiTextBox instead of textBox.
			SetDefaultProperties(Mode);
			// Go through and add non composite specific properties
			SetDefaultControlProperties();
			Initialized = true;
			// EditedComponent calls CreateComponent(ObjectID) on first access: the null ID gives a
			// new component and any other ID loads an existing one.
			SetFromComponent(EditedComponent);
		}
		private void SetDefaultControlProperties()
		{
			foreach (CompositeRow row in Rows)
			{
				foreach (string input in row.Input)
				{
					// GetControl reads back the field that InstantiateControl filled for this
					// name.
					Control control = GetControl(input);
					if (control != null)
					{
						if (control is TextBox)
						{
							if ((control as TextBox).TextMode == TextBoxMode.MultiLine)
							{
								(control as TextBox).CssClass = TextAreaClass;
							}
							else
							{
								(control as TextBox).CssClass = TextBoxClass;
							}
						}
						else if (control is ListBox)
						{
							(control as ListBox).CssClass = ListBoxClass;
						}
						
					}
				}
				foreach (string validator in row.Validators)
				{
					BaseValidator bv = GetControl(validator) as BaseValidator;
					if (bv != null)
					{
						// Validators show only an asterisk, validate on the server only, and take
						// up no space while they are valid.
						bv.Text = "*";
						bv.EnableClientScript = false;
						bv.Display = ValidatorDisplay.Dynamic;
					}
				}
			}
		}

		#endregion

		#region Properties

		[Bindable(false)]
		[Browsable(false)]
		protected bool Initialized
		{
			get { return _init; }
			set { _init = value; }
		}
		[Category("Behaviour")]
		[Bindable(true)]
		[PersistenceMode(PersistenceMode.Attribute)]
		[Description("The current mode of the control")]
		protected CreateEditMode Mode
		{
			get { return _mode; }
			set { _mode = value; }
		}
		[Category("Behaviour")]
		[Bindable(true)]
		[PersistenceMode(PersistenceMode.Attribute)]
		[Description("The unique identifier of the object being edited")]
		protected int ObjectID
		{
			get { return _objectID; }
			set { _objectID = value; }
		}
		/// <summary>
		/// Created from ObjectID on first read and cached until Initialize clears it, so every read
		/// within a request sees the same instance.
		/// </summary>
		protected ComponentBase EditedComponent
		{
			get
			{
				if (_com == null)
				{
					_com = CreateComponent(ObjectID);
				}
				return _com;
			}
		}
		/// <summary>
		/// ComponentPropertyValidationRenderer children read this while rendering to decide whether
		/// to mark their row.
		/// </summary>
		public ComponentBase InvalidComponent { get { return _invalidComponent; } }
		protected virtual void SetInvalidComponent(ComponentBase invalidComponent)
		{
			_invalidComponent = invalidComponent;
		}

		#endregion

		#region Events Wire-up

		/// <summary>
		/// The slot order must match SaveViewState: 0 is the initialized flag, 1 the mode, 2 the
		/// object ID and 3 the base state. Restoring these lets a postback rebuild the form in the
		/// same mode and for the same object.
		/// </summary>
		protected override void LoadViewState(object savedState)
		{
			object[] myState = savedState as object[];
			if (myState[0] != null)
			{
				_init = (bool)myState[0];
			}
			if (myState[1] != null)
			{
				_mode = (CreateEditMode) myState[1];
			}
			if (myState[2] != null)
			{
				_objectID = (int)myState[2];
			}
			if (myState[3] != null)
			{
				base.LoadViewState(myState[3]);
			}
		}
		protected override object SaveViewState()
		{
			// All four slots are always filled, even with default values, so LoadViewState finds
			// each one on the next postback.
			object[] myState = new object[4];
			myState[0] = _init;
			myState[1] = _mode;
			myState[2] = _objectID;
			myState[3] = base.SaveViewState();
			return myState;
		}
		protected virtual void WireEvents()
		{
			
		}

		#endregion

		#region Events

		// Events chained up to composite creation control
		private static object CancelEvent = new object();
		/// <summary>
		/// Handlers are kept in the control's Events list under static keys that all instances
		/// share.
		/// </summary>
		public event EventHandler Cancel
		{
			add { Events.AddHandler(CancelEvent, value); }
			remove { Events.RemoveHandler(CancelEvent, value); }
		}
		private static object InsertedEvent = new object();
		public event DataObjectEventHandler Inserted
		{
			add { Events.AddHandler(InsertedEvent, value); }
			remove { Events.RemoveHandler(InsertedEvent, value); }
		}
		private static object UpdatedEvent = new object();
		public event DataObjectEventHandler Updated
		{
			add { Events.AddHandler(UpdatedEvent, value); }
			remove { Events.RemoveHandler(UpdatedEvent, value); }
		}

		// Event Handlers
		protected virtual void OnCancel()
		{
			EventHandler cancelEvent = (EventHandler) Events[CancelEvent];
			if (cancelEvent != null)
			{
				cancelEvent(this, EventArgs.Empty);
			}
		}
		protected virtual void OnInserted(int id)
		{
			DataObjectEventHandler componentInsertedEvent = (DataObjectEventHandler)Events[InsertedEvent];
			if (componentInsertedEvent != null)
			{
				// The ID that GetID reads from the saved component reaches listeners through the
				// event argument.
				componentInsertedEvent(this, new DataObjectEventArg(id));
			}
		}
		protected virtual void OnUpdated(int id)
		{
			DataObjectEventHandler componentUpdatedEvent = (DataObjectEventHandler)Events[UpdatedEvent];
			if (componentUpdatedEvent != null)
			{
				componentUpdatedEvent(this, new DataObjectEventArg(id));
			}
		}
		/// <summary>
		/// Command events from the Action and Cancel buttons bubble up to here. Returning true
		/// stops them from going further up the control tree; any other event or command name
		/// returns false and keeps bubbling.
		/// </summary>
		protected override bool OnBubbleEvent(object source, EventArgs args)
		{
			if (args is CommandEventArgs)
			{
				switch ((args as CommandEventArgs).CommandName)
				{
					case "Cancel":
						{ // Component insertion/editing cancelled
							OnCancel();
							return true;
						}
					case "Action":
						{ // Insert or Update requested.
							OnAction();
							return true;
						}
				}
			}
			return false;
		}
		protected virtual void OnAction()
		{
			// If a page validator failed, the action stops before any values are copied into the
			// component.
			if (!Page.IsValid)
			{
				return;
			}
			// Save component
			ComponentBase component = ExtractComponent(EditedComponent);
			if (!component.IsValid)
			{
				// The component is recorded here for the per-row markers and in the request
				// context; saving below also depends on the context's AreComponentsValid.
				SetInvalidComponent(component);
				RalbeTo.Context.Current.AddInvalidComponent(component);
			}
			// In Unset mode neither branch runs, so nothing is saved.
			if (Mode == CreateEditMode.Create)
			{
				if (RalbeTo.Context.Current.AreComponentsValid)
				{
					if (Page.IsValid)
					{
						component.Save();
						OnInserted(GetID(component));
					}
				}
			}
			else if (Mode == CreateEditMode.Edit)
			{
				if (RalbeTo.Context.Current.AreComponentsValid)
				{
					if (Page.IsValid)
					{
						component.Save();
						OnUpdated(GetID(component));
					}
				}
			}

		}

		#endregion

		#region Initialization

		/// <summary>
		/// Passes the null ID, which the CreateComponent implementations treat as a request for a
		/// new component.
		/// </summary>
		public void Initialize(CreateEditMode mode)
		{
			// Parameter must be called from base method to
			// for the single parameter signagure
			Initialize(mode, Settings.Current.NullIntID);
		}
		public virtual void Initialize(CreateEditMode mode, int objectID)
		{
			// Clearing the flag makes the rebuild below apply the defaults and load values from
			// the new component.
			Initialized = false;
			// Reset child controls
			Mode = mode;
			ObjectID = objectID;
			// Dropping the cached component makes EditedComponent call CreateComponent with the
			// new ID.
			_com = null;
			// The old child state and controls are thrown away so that values from the previous
			// object are not restored into the new controls.
			ClearChildViewState();
			ChildControlsCreated = false;
			Controls.Clear();
			CreateChildControls();
		}
		private int GetID(object c)
		{
			// Reads a public ID property by reflection and unboxes it as int; if the component
			// type has no such property, this throws.
			return (int) c.GetType().GetProperty("ID").GetValue(c, new object[]{});
		}

		#endregion

		#region Rendering

		protected override void Render(HtmlTextWriter writer)
		{
			// wrapped because of GET request when nothing is available
			try
			{
				// The summary row stays visible only on a postback where a component or a page
				// validator failed. A first GET hides it, and so does the catch if reading
				// validity throws.
				if (!Page.IsPostBack || (RalbeTo.Context.Current.AreComponentsValid && Page.IsValid))
				{
					validationPanel.Visible = false;
				}
			}
			catch { validationPanel.Visible = false; }
			base.Render(writer);
		}

		#endregion

		#region Composites

		/// <summary>
		/// A marker control that flags component-level rule failures for a list of properties. It
		/// renders nothing unless its naming container is this form and that form holds an invalid
		/// component.
		/// </summary>
		internal sealed class ComponentPropertyValidationRenderer
			: ControlBase
		{
			private string[] _properties = null;
			
			internal ComponentPropertyValidationRenderer(string[] properties)
				: base()
			{
				_properties = properties;
			}

			public override bool EnableViewState
			{
				get { return false; }
				set { }
			}

			protected override void Render(HtmlTextWriter writer)
			{
				CreateEditFormBase parent = NamingContainer as CreateEditFormBase;
				if (parent == null || parent.InvalidComponent == null)
				{
					return;
				}
				// Only the properties named at construction are checked, so each marker answers
				// for its own row.
				if (!parent.InvalidComponent.BrokenRules.IsAffected(_properties))
				{
					return;
				}
				writer.Write("<span class=\"compositeValidator\">*&nbsp;</span>");
			}
		}

		#endregion

		#region Internal routing methods

		/// <summary>
		/// The hooks each derived form implements: copying a component into the controls, copying
		/// the controls back, per-mode control setup, and creating or loading the component for an
		/// ID.
		/// </summary>
		protected abstract void SetFromComponent(ComponentBase component);
		protected abstract ComponentBase ExtractComponent(ComponentBase component);
		protected abstract void SetDefaultProperties(CreateEditMode mode);
		protected abstract ComponentBase CreateComponent(int id);

		#endregion

		#region Reflection Routines

		private Control InstantiateControl(string name)
		{
			Type t = GetType();
			// Searches the runtime derived type's non-public instance fields, ignoring case. If no
			// field has this name, GetField returns null and the next line throws.
			FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
			// The concrete control type comes from the field's declared type, so a field declared
			// as TextBox gets a TextBox.
			Control c = Activator.CreateInstance(field.FieldType) as Control;
			// The ID equals the field name, which is why a validator's ControlToValidate can be
			// set from nameBox.ID.
			c.ID = name;
			field.SetValue(this, c);
			return c;
		}
		private Control GetControl(string name)
		{
			Type t = GetType();
			FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.IgnoreCase);
			// Returns what the field holds, or null if that is not a Control.
			return field.GetValue(this) as Control;
		}
		
		#endregion
	}
}

#region Derived classes

namespace RalbeTo.Forums.Admin.UI
{
	using RalbeTo.UI;

	/// <summary>
	/// Edits a forum category's name and description.
	/// </summary>
	internal class CreateEditCategory
		: CreateEditFormBase
	{
		// Static controls
		private TextBox nameBox = null;
		private TextBox descriptionBox = null;

		// Static roles
		private static CreateEditFormBase.CompositeRow[] _rows = new CreateEditFormBase.CompositeRow[]
		{
			new CreateEditFormBase.CompositeRow("Category Details", new string[]{}, new string[] { }, new string[]{ }),
			new CreateEditFormBase.CompositeRow("Name", new string[]{  }, "nameBox"),
			new CreateEditFormBase.CompositeRow("Description", new string[]{  }, "descriptionBox")
		};
		
		// Property overrides
		protected override CreateEditFormBase.CompositeRow[] Rows
		{
			get { return _rows; } 
		}
		protected override void SetDefaultProperties(CreateEditMode mode)
		{
			// Runs before the base class assigns CSS classes, so this box gets multiTextBox.
			descriptionBox.TextMode = TextBoxMode.MultiLine;
		}
		protected override void SetFromComponent(ComponentBase x)
		{
			Forums.Components.Category component = x as Forums.Components.Category;
			nameBox.Text = component.Name;
			descriptionBox.Text = component.Description;
		}
		protected override ComponentBase ExtractComponent(ComponentBase component)
		{
			Forums.Components.Category cat = (Forums.Components.Category)component;
			cat.Name = nameBox.Text;
			cat.Description = descriptionBox.Text;
			return cat;
		}
		/// <summary>
		/// The null ID gives a new category; any other ID loads the stored one.
		/// </summary>
		protected override ComponentBase CreateComponent(int id)
		{
			if (id == Settings.Current.NullIntID)
			{
				return Forums.Components.Category.NewCategory();
			}
			return Forums.Components.Category.LoadCategory(id);
		}
	}

	/// <summary>
	/// Edits one CSS sheet inside a theme whose ID comes from the query string. Sheets are
	/// identified by the hash code of their name, not by a stored ID.
	/// </summary>
	internal class CreateEditCssSheet
		: CreateEditFormBase
	{
		// Static controls
		TextBox nameBox = null;
		/// <summary>
		/// Both validators are named in the Name row's layout and are attached to nameBox in
		/// SetDefaultProperties.
		/// </summary>
		RequiredFieldValidator nameReqVal = null;
		CustomValidator nameUniqueVal = null;
		TextBox descriptionBox = null;
		TextBox contentBox = null;

		// Static roles
		private static CreateEditFormBase.CompositeRow[] _rows = new CreateEditFormBase.CompositeRow[]
		{
			new CreateEditFormBase.CompositeRow("CSS Sheet Details", new string[] { }, new string[]{ }, new string[]{ }),
			new CreateEditFormBase.CompositeRow("Name", new string[]{ "nameReqVal", "nameUniqueVal" }, "nameBox"),
			new CreateEditFormBase.CompositeRow("Description", new string[] { }, "descriptionBox"),
			new CreateEditFormBase.CompositeRow("Content", new string[] { }, "contentBox" )
		};

		// Property overrides
		protected override CreateEditFormBase.CompositeRow[] Rows
		{
			get { return _rows; }
		}
		protected override void SetDefaultProperties(CreateEditMode mode)
		{
			descriptionBox.TextMode = TextBoxMode.MultiLine;
			contentBox.TextMode = TextBoxMode.MultiLine;
			contentBox.Height = new Unit("500px");
			nameReqVal.ErrorMessage = "Name is a required field.";
			nameReqVal.ControlToValidate = nameBox.ID;
			nameUniqueVal.ErrorMessage = "Name is already used by another CSS Sheet.";
			nameUniqueVal.ControlToValidate = nameBox.ID;
		}
		protected override void WireEvents()
		{
			// Subscribed on every build, because each rebuild creates a new validator instance.
			nameUniqueVal.ServerValidate += new ServerValidateEventHandler(nameUniqueVal_ServerValidate);
			base.WireEvents ();
		}
		protected override void SetFromComponent(ComponentBase x)
		{
			Forums.Components.Theme.CssSheet component = x as Forums.Components.Theme.CssSheet;
			nameBox.Text = component.Name;
			descriptionBox.Text = component.Description;
			contentBox.Text = component.Content;
		}
		protected override ComponentBase ExtractComponent(ComponentBase component)
		{
			Forums.Components.Theme.CssSheet sheet = (Forums.Components.Theme.CssSheet)component;
			sheet.Name = nameBox.Text;
			sheet.Description = descriptionBox.Text;
			sheet.Content = contentBox.Text;
			return sheet;
		}
		protected override void OnAction()
		{
            if (!Page.IsValid)
            {
                return;
            }
			// Convert.ToInt32 returns 0 when the query string key is missing.
			int themeID = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
			Forums.Components.Theme.ForumTheme theme = Forums.Components.Theme.ForumTheme.Load(themeID);
			// A fresh sheet is filled from the controls instead of EditedComponent, and it is
			// saved through the theme, not on its own.
			Forums.Components.Theme.CssSheet css = (Forums.Components.Theme.CssSheet) ExtractComponent(new Forums.Components.Theme.CssSheet());
			// Remove old sheet if present; the new one goes in its place, or last.
			int at = theme.CssSheets.Count;
			for (int i = 0; i < theme.CssSheets.Count; i++)
			{
				// Example: with sheets [a, b, c] and ObjectID equal to b's name hash, b is removed
				// and at becomes 1, giving [a, new, c]. If no hash matches, at stays 3 and the new
				// sheet is appended.
				if (theme.CssSheets[i].Name.GetHashCode() == ObjectID)
				{
					theme.CssSheets.RemoveAt(i);
					at = i;
					break;
				}
			}
			((System.Collections.IList)theme.CssSheets).Insert(at, css);
			theme.Save();
            if (Mode == CreateEditMode.Create)
            {
                // The new name's hash is the identifier reported to listeners, so a renamed sheet
                // is reported under a different value than the ObjectID it was opened with.
                OnInserted(css.Name.GetHashCode());
            }
            else if (Mode == CreateEditMode.Edit)
            {
                OnUpdated(css.Name.GetHashCode());
            }
		}
		protected override ComponentBase CreateComponent(int id)
		{
			if (id == Settings.Current.NullIntID)
			{
				return new Forums.Components.Theme.CssSheet();
			}
			int themeID = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
			Forums.Components.Theme.ForumTheme theme = Forums.Components.Theme.ForumTheme.Load(themeID);
			for (int i = 0; i < theme.CssSheets.Count; i++)
			{
				// Same name-hash match as in OnAction. Null is returned when no sheet matches.
				if (theme.CssSheets[i].Name.GetHashCode() == ObjectID)
				{
					return theme.CssSheets[i];
				}
			}
			return null;
		}
		private void nameUniqueVal_ServerValidate(object source, ServerValidateEventArgs args)
		{
			int themeID = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
			Forums.Components.Theme.ForumTheme theme = Forums.Components.Theme.ForumTheme.Load(themeID);
			Forums.Components.Theme.CssSheet sheet = theme.GetCssSheet(args.Value.Trim());
			// Valid when no sheet has the trimmed name, or when the match is the sheet being
			// edited, so saving without a rename passes.
			args.IsValid = (sheet == null || sheet.Name.GetHashCode() == ObjectID);
		}
	}

	/// <summary>
	/// Edits a forum's name, description and category, with the category picked from a drop-down
	/// list.
	/// </summary>
	internal class CreateEditForum
		: CreateEditFormBase
	{
		// Static controls
		private TextBox nameBox = null;
		private TextBox descriptionBox = null;
		private DropDownList categoryBox = null;
		// Static roles
		private static CreateEditFormBase.CompositeRow[] _rows = new CreateEditFormBase.CompositeRow[]
		{
			new CreateEditFormBase.CompositeRow("Forum Details", new string[]{}, new string[]{ }, new string[]{ }),
			new CreateEditFormBase.CompositeRow("Name", new string[]{ }, "nameBox"),
			new CreateEditFormBase.CompositeRow("Description", new string[]{ }, "descriptionBox"),
			new CreateEditFormBase.CompositeRow("Category", new string[]{ }, "categoryBox")
		};
		// Property overrides
		protected override CreateEditFormBase.CompositeRow[] Rows
		{
			get { return _rows; }
		}
		protected override void SetDefaultProperties(CreateEditMode mode)
		{
			descriptionBox.TextMode = TextBoxMode.MultiLine;
			categoryBox.Items.Clear();
			// Item values are category IDs as strings, which ExtractComponent converts back to int
			// and SetFromComponent looks up with FindByValue.
			foreach (Forums.Components.Category.ReadOnlyCategory cat in Forums.Components.Category.ReadOnlyCategories)
			{
				categoryBox.Items.Add(new ListItem(cat.Name, cat.ID.ToString()));
			}
		}
		protected override ComponentBase ExtractComponent(ComponentBase component)
		{
			Forums.Components.Forum forum = (Forums.Components.Forum)component;
			forum.CategoryID = Convert.ToInt32(categoryBox.SelectedValue);
			forum.Name = nameBox.Text.Trim();
			forum.Description = descriptionBox.Text.Trim();
			return forum;
		}
		protected override void SetFromComponent(ComponentBase c)
		{
			Forums.Components.Forum cur = c as Forums.Components.Forum;
			nameBox.Text = cur.Name;
			descriptionBox.Text = cur.Description;
			// The forum's own category wins; otherwise the default from SetDefaultCategory is
			// used. Example: for a forum whose CategoryID is the null ID, after
			// SetDefaultCategory(5), the item with value "5" is selected if it exists.
			if (cur.CategoryID != Settings.Current.NullIntID)
			{
				_categoryID = cur.CategoryID;
			}
			if (_categoryID != Settings.Current.NullIntID)
			{
				categoryBox.ClearSelection();
				ListItem item = categoryBox.Items.FindByValue(_categoryID.ToString());
				if (item != null)
				{
					item.Selected = true;
				}
			}
		}
		// Internal
		private int _categoryID = Settings.Current.NullIntID;
		/// <summary>
		/// Takes effect only if called before the form applies its defaults, because
		/// SetFromComponent reads the value at that point.
		/// </summary>
		public void SetDefaultCategory(int categoryID)
		{
			_categoryID = categoryID;
		}
		protected override ComponentBase CreateComponent(int id)
		{
			// The null ID gives a new forum; any other ID loads the stored one.
			if (id == Settings.Current.NullIntID)
			{
				return Forums.Components.Forum.NewForum();
			}
			else
			{
				return Forums.Components.Forum.LoadForum(id);
			}
		}
	}
}

#endregion
