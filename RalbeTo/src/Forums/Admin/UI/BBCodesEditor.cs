/*
 * Edits the list of BBCode definitions stored on a forum theme, as a composite control with one
 * EditBBCode child per definition plus save, cancel and add controls. The public Initialize loads
 * the theme named in the query string and binds its definitions. On later postbacks the same
 * number of children is rebuilt from the count kept in view state. Adding and removing both
 * extract every child's current values into a new collection, change it, rebuild the children and
 * rebind. Saving extracts the values, rejects duplicate names, replaces the theme's definitions,
 * saves the theme and raises Updated, while Cancel only raises its event.
 */
namespace RalbeTo.Forums.Admin.UI
{
	using System;
	using System.ComponentModel;
	using System.Web;
	using System.Web.UI;
	using System.Web.UI.WebControls;
	using RalbeTo.Forums.Components.Theme;
	using RalbeTo.UI;

	internal class BBCodesEditor : ControlBase, INamingContainer
	{
        #region Constructor

		public BBCodesEditor()
		{
		}

		#endregion

        #region State

        /// <summary>
        /// Expects the two-slot array built by SaveViewState. Slot 0 restores bbcodeCount so the
        /// rebuilt children match the number of editors rendered last time, and slot 1 goes to the
        /// base class.
        /// </summary>
        protected override void LoadViewState(object savedState)
        {
            object[] _saved = (object[])savedState;

            if (_saved[0] != null)
            {
                bbcodeCount = (int)_saved[0];
            }

            base.LoadViewState(_saved[1]);	
        }

        /// <summary>
        /// Stores bbcodeCount beside the base state. Without it a postback would rebuild no
        /// EditBBCode children, and their posted values and bubbled commands would be lost.
        /// </summary>
        protected override object SaveViewState()
        {
            object[] _toSave = new object[2];

            _toSave[0] = bbcodeCount;
            _toSave[1] = base.SaveViewState();

            return _toSave;
        }
    
        #endregion

		#region Methods

        /// <summary>
        /// Used for a first display. The theme ID comes from the request, and a missing key gives
        /// null, which Convert.ToInt32 turns into 0. The loaded theme's own collection is then
        /// passed to the private overload.
        /// </summary>
        public virtual void Initialize()
        {
			// get the id the created queries use from the querystring
			int forumThemeID = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);

			// load the theme
			ForumTheme forumTheme = ForumTheme.Load(forumThemeID);

			Initialize(forumTheme.BBCodes);

        }

        /// <summary>
        /// The count is set first because CreateChildControls builds one EditBBCode per counted
        /// entry. Child i then receives definition i and the index i. The collection must hold at
        /// least bbcodeCount items.
        /// </summary>
        private void Initialize(BBCodeDefinition.BBCodeDefinitionCollection bbcodeParameters)
        {
            bbcodeCount = bbcodeParameters.Count;

            // recreate child controls
            CreateChildControls();

            // control properties
            cancelBtn.Text = "Cancel";
            // Cancel and add must post back even when the entered definitions fail validation.
            cancelBtn.CausesValidation = false;
            addBBCodeBtn.Text = "Add BBCode"; 
            addBBCodeBtn.CausesValidation = false;

            // validation
            nameUniqueVal.EnableClientScript = false;
            // The uniqueness validator starts with an empty message and checks on the server only.
            // saveBtn_Click fills in the message when it finds a duplicate name.
            nameUniqueVal.ErrorMessage = string.Empty;
            nameUniqueVal.Text = "*";
            nameUniqueVal.Display = ValidatorDisplay.Dynamic;

            saveBtn.Text = "Save";
            
            // binding
            for(int i = 0; i < bbcodeCount; ++i)
            {
                ((EditBBCode)bbCodeCtrls[i]).Initialize(bbcodeParameters[i], i);
            }

            // The flag is kept in view state, so it survives postbacks.
            Initialized = true;
        }

        /// <summary>
        /// Rebuilds every child from scratch, so it can run again after bbcodeCount changes.
        /// Editors are created in order so that bbCodeCtrls[i] matches definition i, and the fixed
        /// controls are recreated and rewired.
        /// </summary>
        protected override void CreateChildControls()
        {
            Controls.Clear();
            bbCodeCtrls.Clear();

            // dynamic controls
            for(int i = 0; i < bbcodeCount; ++i)
            {
                EditBBCode bbCodeControl = new EditBBCode();

                this.Controls.Add(bbCodeControl);
                bbCodeCtrls.Add(bbCodeControl);
            }

            // create the controls
            nameUniqueVal = new CustomValidator();
            saveBtn = new Button();
            cancelBtn = new Button();
            addBBCodeBtn = new LinkButton();
            validationSummary = new ComponentValidationSummary();

            // add to child constrols collection
            Controls.Add(validationSummary);
            Controls.Add(saveBtn);
            Controls.Add(cancelBtn);
            Controls.Add(addBBCodeBtn);
            Controls.Add(nameUniqueVal);

            // ids
            saveBtn.ID = "saveBtn";
            cancelBtn.ID = "cancelBtn";
            addBBCodeBtn.ID = "addBBCodeBtn";

            // event assignment
            cancelBtn.Click += new EventHandler(cancelBtn_Click);
            addBBCodeBtn.Click += new EventHandler(addBBCodeBtn_Click);
            // Handlers are attached on every rebuild because each call creates new button
            // instances.
            saveBtn.Click += new EventHandler(saveBtn_Click);

            // mark that we are setup
            ChildControlsCreated = true;
        }

		#endregion

		#region Events

		#region Cancel

        /// <summary>
        /// Shared key under which each instance stores its Cancel handlers in the base Events list;
        /// UpdatedEvent works the same way.
        /// </summary>
        private static object CancelEvent = new object ();

        public event EventHandler Cancel
        {
            add
            {
                base.Events.AddHandler(BBCodesEditor.CancelEvent, value);
            }

            remove
            {
                base.Events.RemoveHandler(BBCodesEditor.CancelEvent, value);
            }
        }

		#endregion

		#region Updated

        private static object UpdatedEvent = new Object();

		/// <summary>
		/// Occurs when data in the system has been changed.
		/// </summary>
		public event DataObjectEventHandler Updated
		{
			add
			{
				base.Events.AddHandler(BBCodesEditor.UpdatedEvent, value);
			}
			remove
			{
				base.Events.RemoveHandler(BBCodesEditor.UpdatedEvent, value);
			}
		}

		#endregion

		#endregion

		#region State

		[Browsable(false), Bindable(false)]
		protected bool Initialized
		{
			get
			{
				// Reads false until Initialize has run for this control.
				if (ViewState["initialized"] == null)
				{
					return false;
				}
				return (bool)ViewState["initialized"];
			}
			set
			{
				ViewState["initialized"] = value;
			}
		}

		#endregion

		#region Event Handlers

        protected virtual void OnCancel()
        {
    	    EventHandler e = (EventHandler)base.Events[BBCodesEditor.CancelEvent];

	        if (e != null)
	        {
		        e(this, EventArgs.Empty);
	        }
        }

        /// <summary>
        /// Passes the saved theme's ID to the Updated listeners.
        /// </summary>
        protected virtual void OnUpdated(int id)
        {
    	    DataObjectEventHandler e = (DataObjectEventHandler)base.Events[BBCodesEditor.UpdatedEvent];

	        if (e != null)
	        {
		        e(this, new DataObjectEventArg(id));
	        }
        }

		#endregion

		#region Control Event Handlers

        private void cancelBtn_Click(object sender, System.EventArgs e)
        {
            OnCancel();
        }

        /// <summary>
        /// Edits made so far are kept: each editor's values are extracted before a blank definition
        /// is appended. For example, two editors give a three-item list and a bbcodeCount of 3, and
        /// the new blank editor comes last.
        /// </summary>
        private void addBBCodeBtn_Click(object sender, System.EventArgs e)
        {
			BBCodeDefinition.BBCodeDefinitionCollection newBBCodeList = new BBCodeDefinition.BBCodeDefinitionCollection();

			for(int i = 0; i < bbCodeCtrls.Count; ++i)
			{
				BBCodeDefinition updated = new BBCodeDefinition();

				((EditBBCode)bbCodeCtrls[i]).Extract(updated);

				newBBCodeList.Add(updated);
			}

            // add another bbcode for editing
			newBBCodeList.Add(new BBCodeDefinition());
            bbcodeCount += 1;

            // recreate child controls
            CreateChildControls();

            // rebind to acount for new parameters
            Initialize(newBBCodeList);
        }


        /// <summary>
        /// Handles commands bubbled up from the EditBBCode children. Only a "remove"
        /// CommandEventArgs is consumed here; everything else goes on to the base class.
        /// </summary>
        protected override bool OnBubbleEvent(object source, EventArgs args)
        {
            CommandEventArgs cArg =  args as CommandEventArgs;

            if (cArg == null) 
            {
                return base.OnBubbleEvent (source, args);
            }

            if (cArg.CommandName == "remove")
            {
			    // The command argument is read as a position in the extracted list. With three
			    // editors and argument "1", the middle definition is dropped, and two editors are
			    // rebuilt and rebound with indexes 0 and 1.
			    BBCodeDefinition.BBCodeDefinitionCollection updatedBBCodeList = new BBCodeDefinition.BBCodeDefinitionCollection();

			    for(int i = 0; i < bbCodeCtrls.Count; ++i)
			    {
				    BBCodeDefinition updated = new BBCodeDefinition();

				    ((EditBBCode)bbCodeCtrls[i]).Extract(updated);

				    updatedBBCodeList.Add(updated);
			    }

                // remove for editing
                updatedBBCodeList.RemoveAt(Convert.ToInt32(cArg.CommandArgument));
                bbcodeCount -= 1;

                // recreate child controls
                CreateChildControls();

                // rebind to acount for removed entitys
                Initialize(updatedBBCodeList);

                // Returning true stops the command from bubbling further up.
                return true;
            }

            return base.OnBubbleEvent (source, args);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            // Lays the children out by hand in one table: the validation summary, the add link,
            // every editor in list order, then the save and cancel buttons.
            writer.Write("<div class=\"{1}\"><table cellpadding=\"0\" cellspacing=\"0\" class=\"{0}\">", "compositeTable", "compositeDiv");

            writer.Write("<tr class=\"{0}\"><td colspan=\"2\">", "validationSummary");
            validationSummary.RenderControl(writer);
            writer.Write("</td></tr>");

            writer.Write("<tr><td class=\"{0}\">&nbsp;</td><td class=\"{1}\">", "label", "control");
            addBBCodeBtn.RenderControl(writer);
            writer.Write("</td></tr>");

            foreach(EditBBCode t in bbCodeCtrls)
            {
                t.RenderControl(writer);
            }

            writer.Write("<tr class=\"{0}\"><td colspan=\"2\">", "buttons");
            saveBtn.RenderControl(writer);
            writer.Write("&nbsp;");
            cancelBtn.RenderControl(writer);
            writer.Write("</td></tr>");
            writer.Write("</table></div>");
        }

        /// <summary>
        /// If page validation fails, the handler returns and nothing is written to the theme.
        /// </summary>
        private void saveBtn_Click(object sender, System.EventArgs e)
        {
	        // the validation has to be done from code,
	        // since we have created lots of these text areas, etc.

	        if (!Page.IsValid)
            {
		        return;
            }

			// Collects the edited definitions in editor order, so position i matches
			// bbCodeCtrls[i].
			BBCodeDefinition.BBCodeDefinitionCollection updatedBBCodeList = new BBCodeDefinition.BBCodeDefinitionCollection();

			for(int i = 0; i < bbCodeCtrls.Count; ++i)
			{
				BBCodeDefinition updated = new BBCodeDefinition();

				((EditBBCode)bbCodeCtrls[i]).Extract(updated);

				updatedBBCodeList.Add(updated);
			}

			// validate that the names are unique
			for(int i = 0; i < updatedBBCodeList.Count; ++i)
			{
				for(int j = 0; j < updatedBBCodeList.Count; ++j)
				{
					// Every ordered pair is compared case-insensitively, so "Quote" and "quote"
					// clash. The first clash marks nameUniqueVal invalid, puts item i's name in
					// the message and returns before anything is saved.
					if ((i != j) && (string.Compare(updatedBBCodeList[i].Name, updatedBBCodeList[j].Name, true) == 0))
					{
						nameUniqueVal.IsValid = false;
						nameUniqueVal.ErrorMessage = string.Format("{0} is already being used as the name of another parameter.", updatedBBCodeList[i].Name);

						return;
					}
				}
			}

			// get the id the created queries use from the querystring
			int forumThemeID = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);

			// get the current theme
			ForumTheme forumTheme = ForumTheme.Load(forumThemeID);

			// remove outdated items and merge
			forumTheme.BBCodes.Clear();
			// The collection is emptied first, so definitions removed in the editor are gone from
			// the saved theme.
			forumTheme.BBCodes.Merge(updatedBBCodeList);

			// save
			forumTheme.Save();
			
			// raise the Updated event
			OnUpdated(forumThemeID);
        }

		#endregion

		#region Fields

        protected ComponentValidationSummary validationSummary;
        protected CustomValidator nameUniqueVal;
        protected Button saveBtn;
        protected Button cancelBtn;
        protected LinkButton addBBCodeBtn;
        /// <summary>
        /// Number of editors to build. It must equal bbCodeCtrls.Count and is carried across
        /// postbacks in view state.
        /// </summary>
        protected int bbcodeCount = 0;
        /// <summary>
        /// EditBBCode children in display order, also held in Controls and rebuilt by
        /// CreateChildControls.
        /// </summary>
        private System.Collections.ArrayList bbCodeCtrls = new System.Collections.ArrayList();

		#endregion
	}
}
