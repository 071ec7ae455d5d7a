/*
 * Edits a theme's text labels as a table of EditTextLabel rows plus save, cancel and add buttons.
 * Initialize loads the theme whose ID is in the query string and builds one row per label. On a
 * postback, the view-state count lets CreateChildControls rebuild the same rows. Adding or
 * removing a row reads every row back into a fresh collection, changes it, then rebuilds and
 * reinitializes from it. Save rejects names that match ignoring case, replaces the theme's labels,
 * saves the theme and raises Updated with its ID.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections;

namespace RalbeTo.Forums.Admin.UI
{
	/// <summary>
	/// Edits the text labels of the theme chosen in the query string. The number of rows
	/// lives in view state so the same child controls can be rebuilt on postback.
	/// </summary>
	internal class TextLabelEditor : RalbeTo.UI.ControlBase, INamingContainer
	{
		protected RalbeTo.UI.ComponentValidationSummary validationSummary ;
		protected CustomValidator nameUniqueVal;
		protected Button saveBtn;
		protected Button cancelBtn = null;
		protected LinkButton addLabelBtn = null;
		protected int labelCount = 0;

		private ArrayList LabelCtrls = new ArrayList();

		#region constructor, view state, etc.
        /// <summary>
        /// The saved state is a pair: index 0 holds labelCount and index 1 holds the base state.
        /// This must stay in step with SaveViewState.
        /// </summary>
        protected override void LoadViewState(object savedState)
        {
            // A null count leaves labelCount at its field value, so the rebuilt control has no
            // label rows.
            object[] _state = (object[])savedState;
            if (_state[0] != null)
                this.labelCount = (int)_state[0];
            base.LoadViewState(_state[1]);
        }


        /// <summary>
        /// labelCount must be restored before the child controls are rebuilt, or posted values land
        /// on the wrong number of rows.
        /// </summary>
        protected override object SaveViewState()
        {
            object[] _state = new object[2];
            // Stored boxed as int, matching the (int) unboxing in LoadViewState.
            _state[0] = this.labelCount;
            _state[1]=base.SaveViewState();
            return _state;
        }

		public virtual void Initialize()
		{
			// A missing query value converts to 0, so theme 0 is loaded.
			int themeID = Convert.ToInt32(this.Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
			Forums.Components.Theme.ForumTheme theme = Forums.Components.Theme.ForumTheme.Load(themeID);

			this.Initialize(theme.TextLabels);
		}

		private void Initialize(Forums.Components.Theme.TextLabel.TextLabelCollection coll)
		{
			// Set before CreateChildControls so exactly coll.Count rows exist for the loop below,
			// which indexes LabelCtrls up to labelCount.
			this.labelCount = coll.Count;
			this.CreateChildControls();
			this.cancelBtn.Text = "Cancel";
			this.cancelBtn.CausesValidation = false ;
			this.addLabelBtn.Text = "Add Label";
			this.addLabelBtn.CausesValidation = false;
			// Client script is off and the text is a bare "*", because saveBtn_Click sets IsValid
			// and ErrorMessage directly after its own duplicate check.
			this.nameUniqueVal.EnableClientScript = false;
			this.nameUniqueVal.ErrorMessage = string.Empty;
			this.nameUniqueVal.Text = "*";
			this.nameUniqueVal.Display = ValidatorDisplay.Dynamic;

			// set up save button
			this.saveBtn.Text = "Save";
			

			// Each row receives its position i; the "remove" branch of OnBubbleEvent uses the
			// command argument as an index into the same ordering.
			for (int i = 0 ; i < labelCount; i++)
				(this.LabelCtrls[i] as EditTextLabel).Initialize(coll[i], i);
	
			this.Initialized = true;
		}
		#endregion

		#region control composition
		/// <summary>
		/// Clears both lists first, so each call rebuilds from labelCount without duplicating rows.
		/// It also replaces the buttons and validator, whose text and settings only Initialize
		/// restores.
		/// </summary>
		protected override void CreateChildControls()
		{
			this.Controls.Clear();
			this.LabelCtrls.Clear();
			for (int i = 0 ; i < this.labelCount; i++)
			{
				EditTextLabel ctrl = new EditTextLabel();
				this.Controls.Add(ctrl);
				this.LabelCtrls.Add(ctrl);
			}

			this.nameUniqueVal = new CustomValidator();
			this.saveBtn = new Button();
			this.cancelBtn = new Button();
			this.addLabelBtn = new LinkButton();
			this.validationSummary = new RalbeTo.UI.ComponentValidationSummary();

			this.Controls.Add(this.validationSummary);
			this.Controls.Add(this.saveBtn);
			this.Controls.Add(this.cancelBtn);
			this.Controls.Add(this.addLabelBtn);
			this.Controls.Add(this.nameUniqueVal);

			// Fixed IDs let a posted click reach the matching button after the controls are
			// rebuilt.
			this.saveBtn.ID = "saveBtn";
			this.cancelBtn.ID = "cancelBtn";
			this.addLabelBtn.ID = "addLabelBtn";
			
			cancelBtn.Click += new EventHandler(this.cancelBtn_Click);
			addLabelBtn.Click += new EventHandler(this.addLabelBtn_Click);
			saveBtn.Click += new EventHandler(this.saveBtn_Click);
			

			// Marks the children as created, so the framework's EnsureChildControls does not build
			// them a second time.
			this.ChildControlsCreated = true;

		}
		#endregion

		[ Bindable(false), Browsable(false)]
		protected bool Initialized
		{
			get 
			{
				// A missing entry reads as false.
				object obj = ViewState["initialized"];
				return ((null != obj) && (bool)obj);
			}
			set { ViewState["initialized"] = value; }
		}

		#region event handlers
		/// <summary>
		/// Static keys for the Events list, one per event, shared by every instance.
		/// </summary>
		private static readonly object CancelEvent = new object();
		public event EventHandler Cancel
		{
			add { Events.AddHandler(CancelEvent, value); }
			remove { Events.RemoveHandler(CancelEvent, value); }
		}

		private static readonly object UpdatedEvent = new object();
		public event RalbeTo.UI.DataObjectEventHandler Updated
		{
			add { Events.AddHandler(UpdatedEvent, value); }
			remove { Events.RemoveHandler(UpdatedEvent, value); }
		}


		protected virtual void OnCancel()
		{
			EventHandler handler = (EventHandler)Events[CancelEvent];
			if (handler != null) handler(this, EventArgs.Empty);
		}

		protected virtual void OnUpdated(int id)
		{
			RalbeTo.UI.DataObjectEventHandler handler = (RalbeTo.UI.DataObjectEventHandler)Events[UpdatedEvent];
			if (handler != null) handler(this, new RalbeTo.UI.DataObjectEventArg(id));
			
		}

		private void cancelBtn_Click(object sender, EventArgs e)
		{
			this.OnCancel();
		}

		/// <summary>
		/// The collection is taken from the rows' current values, so unsaved edits survive. For
		/// example, 3 rows give a collection of 4 with a blank last label, and labelCount becomes 4
		/// before the rebuild.
		/// </summary>
		private void addLabelBtn_Click(object sender, EventArgs e)
		{
			Forums.Components.Theme.TextLabel.TextLabelCollection coll = new RalbeTo.Forums.Components.Theme.TextLabel.TextLabelCollection();
			for (int i = 0; i < this.LabelCtrls.Count ; i++)
			{
				Forums.Components.Theme.TextLabel label = new RalbeTo.Forums.Components.Theme.TextLabel();
				(this.LabelCtrls[i] as EditTextLabel).Extract(label);
				coll.Add(label);
			}

			Forums.Components.Theme.TextLabel newLabel = new RalbeTo.Forums.Components.Theme.TextLabel();
			newLabel.Value = string.Empty ;
			newLabel.Name = string.Empty;
			coll.Add(newLabel);
			this.labelCount++;
			this.CreateChildControls() ;
			this.Initialize(coll);

		}

		/// <summary>
		/// Handles "remove" commands bubbled up from the rows. For example, with rows 0 to 3, the
		/// argument "1" drops the second label, labelCount becomes 3, and the remaining rows are
		/// renumbered 0 to 2. Returning true stops the bubbling; any other event goes to the base.
		/// </summary>
		protected override bool OnBubbleEvent(object source, EventArgs args)
		{
			CommandEventArgs e = args as CommandEventArgs;
			if (null == e)
			{
				return base.OnBubbleEvent(source, args);
			}
			else
			{
				if (e.CommandName == "remove")
				{
					Forums.Components.Theme.TextLabel.TextLabelCollection coll = new RalbeTo.Forums.Components.Theme.TextLabel.TextLabelCollection();
					for (int i = 0; i < this.LabelCtrls.Count ; i++)
					{
						Forums.Components.Theme.TextLabel label = new RalbeTo.Forums.Components.Theme.TextLabel();
						(this.LabelCtrls[i] as EditTextLabel).Extract(label);
						coll.Add(label);
					}
					coll.RemoveAt(Convert.ToInt32(e.CommandArgument));
					this.labelCount--;
					this.CreateChildControls();
					this.Initialize(coll);
					
					return true;
				}
				return base.OnBubbleEvent (source, args);
			}
		}

		protected override void Render(HtmlTextWriter writer)
		{
			

			// Argument {0} is the table's class and {1} is the div's class.
			writer.Write("<div class=\"{1}\"><table cellpadding=\"0\" cellspacing=\"0\" class=\"{0}\">", 
				"compositeTable",
				"compositeDiv");

			writer.Write("<tr class=\"{0}\"><td colspan=\"2\">", "validationSummary");
			this.validationSummary.RenderControl(writer) ;
			writer.Write("</td></tr>");

			writer.Write("<tr><td class=\"{0}\">&nbsp;</td><td class=\"{1}\">",
				"label",
				"control");
			this.addLabelBtn.RenderControl(writer);
			writer.Write("</td></tr>");



			// labels
			foreach(EditTextLabel p in this.LabelCtrls)
			{
				// Label rows render between the add-button row and the save/cancel row, in
				// LabelCtrls order.
				p.RenderControl(writer);
			}

			writer.Write("<tr class=\"{0}\"><td colspan=\"2\">","buttons");
			this.saveBtn.RenderControl(writer);
			writer.Write("&nbsp;");
			this.cancelBtn.RenderControl(writer);
			writer.Write("</td></tr>");

			writer.Write("</table></div>");    
		}

		private void saveBtn_Click(object sender, EventArgs e)
		{
			// If any validator on the page fails, nothing is read or saved.
			if (!Page.IsValid)
				return ;

			// get values
			Forums.Components.Theme.TextLabel.TextLabelCollection coll = new RalbeTo.Forums.Components.Theme.TextLabel.TextLabelCollection();
			for (int i = 0; i < this.LabelCtrls.Count; i++)
			{
				Forums.Components.Theme.TextLabel label = new RalbeTo.Forums.Components.Theme.TextLabel();
				(this.LabelCtrls[i] as EditTextLabel).Extract(label);
				coll.Add(label);
			}
			
			// make sure names are unique
			for (int i = 0; i < coll.Count ;i++)
				for (int j = 0; j < coll.Count ; j++)
					if (i != j)
						if (string.Compare(coll[i].Name, coll[j].Name, true) == 0)
						{
							// Stops at the first pair whose names match ignoring case, such as
							// "Title" and "title", and leaves the theme unsaved.
							this.nameUniqueVal.IsValid = false ;
							this.nameUniqueVal.ErrorMessage = string.Format("{0} is already being used as the name of another label.", coll[i].Name);
							return ;
						}

			// save labels to theme object and theme object to repository
			int themeID = Convert.ToInt32(this.Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
			// The theme is reloaded and its labels are cleared before merging, so the saved set is
			// exactly the rows on screen.
			Forums.Components.Theme.ForumTheme theme = Forums.Components.Theme.ForumTheme.Load(themeID);
			theme.TextLabels.Clear();
			theme.TextLabels.Merge(coll);

			theme.Save();
			
			// Raised only after Save returns, so handlers see the stored labels.
			this.OnUpdated(themeID);
		}


		#endregion

	}
}
