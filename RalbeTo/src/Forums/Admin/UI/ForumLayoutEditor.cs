/*
 * Edits the sections of one layout in a forum theme. Initialize(int) builds the theme named by the
 * request, finds the layout whose UniqueID hash equals the given id, and creates one
 * EditLayoutSection per section plus Save and Cancel buttons. The section count is kept in view
 * state so the same children can be rebuilt on postback. Saving rebuilds the theme, finds the
 * layout again by the stored ObjectID, has each section control write back into its section, saves
 * the theme and raises Updated. Cancel only raises Cancel.
 */
using System;
using System.ComponentModel;
using System.Collections;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo;
using RalbeTo.UI;
using RalbeTo.Forums;
using RalbeTo.Forums.Components.Theme;
using RalbeTo.Components.Theme;

namespace RalbeTo.Forums.Admin.UI {
    #region Editor
    internal class ForumLayoutEditor : ControlBase, INamingContainer {
        protected Button saveBtn;
        protected Button cancelBtn;

        /// <summary>
        /// Number of section controls to build; it is saved in view state so a postback recreates
        /// as many children as the page was sent with.
        /// </summary>
        protected int sectionCount = 0;
        /// <summary>
        /// Section controls in section order, so entry i edits section i of the layout.
        /// </summary>
        ArrayList sectionCtrls = new ArrayList();
        public ForumLayoutEditor() {
        }
        /// <summary>
        /// Expects the two-slot array from SaveViewState: slot 0 holds the count and slot 1 holds
        /// the base state.
        /// </summary>
        protected override void LoadViewState(object savedState) {
            object[] states = (object[])savedState;

            if(states[0] != null)
                this.sectionCount = (int)states[0];

            base.LoadViewState(states[1]);
        }
        protected override object SaveViewState() {
            object[] states = new object[2];
            states[0] = this.sectionCount;
            states[1] = base.SaveViewState();

            return states;
        }
        #region Events and handling
        /// <summary>
        /// Event used to reference the <c>Cancel</c> event of the page
        /// </summary>
        public event EventHandler Cancel {
            add { Events.AddHandler(CancelEvent, value); }
            remove { Events.RemoveHandler(CancelEvent, value); }
        }
        /// <summary>
        /// Handling method for cancel event
        /// </summary>
        protected virtual void OnCancel() {
            // The handler is looked up by the static key object and is null when nobody
            // subscribed.
            EventHandler handler = (EventHandler)Events[CancelEvent];
            if (handler != null) handler(this, EventArgs.Empty);
        }
        private void cancelBtn_Click(object sender, EventArgs e) {
            OnCancel();
        }
        private static readonly object CancelEvent = new Object();
        /// <summary>
        /// Event used to reference the <c>Updated</c> event of the page
        /// </summary>
        public event DataObjectEventHandler Updated {
            add { Events.AddHandler(UpdatedEvent, value); }
            remove { Events.RemoveHandler(UpdatedEvent, value); }
        }
        /// <summary>
        /// Handling method for the updated event
        /// </summary>
        protected virtual void OnUpdated(int id) {
            DataObjectEventHandler handler = (DataObjectEventHandler)Events[UpdatedEvent];
            if (handler != null) handler(this, new DataObjectEventArg(id));
        }
        private static readonly object UpdatedEvent = new Object();
        #endregion Events and handling

        #region Properties

        /// <summary>
        /// Reads false when the flag was never stored.
        /// </summary>
        [BindableAttribute(false), BrowsableAttribute(false)]
        protected bool Initialized {
            get {
                object val = ViewState["initialized"];
                return (val != null) && (bool)val;
            }
            set {
                ViewState["initialized"] = value;
            }
        }
        /// <summary>
        /// Current object id
        /// </summary>
        [BindableAttribute(false), BrowsableAttribute(false)]
        protected int ObjectID {
            // Falls back to Settings.Current.NullIntID until an id has been stored.
            get {
                object val = ViewState["ObjectID"];
                if (val != null) return (int)val;
                return Settings.Current.NullIntID;
            }
            set {
                ViewState["ObjectID"] = value;
            }
        }
        #endregion Properties

        #region Methods
        /// <summary>
        /// Selects an object to be edited
        /// </summary>
        /// <param name="objectID">Object to be edited</param>
        public virtual void Initialize(int objectID) {
            // get the theme entry
            int themeID = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
            ForumTheme theme = ForumTheme.BuildTheme(themeID);

            // find the entry with the given objectid
            for (int i = 0; i < theme.Layouts.Count; i++) {
                // Layouts are matched by the hash of their UniqueID, and the first match wins;
                // when none matches, no section controls are built.
                if (theme.Layouts[i].UniqueID.GetHashCode() == objectID) {
                    Initialize(theme.Layouts[i].Sections);
                    break;
                }
            }

            // Stored even when no layout matched, so a later save searches for the same hash.
            ObjectID = objectID;
        }

        private void Initialize(RalbeTo.Components.Theme.Layout.SectionCollection sections) {
            this.sectionCount = sections.Count;
            // Called directly so the buttons and section controls exist before their text is set;
            // sectionCount must already be set at this point.
            this.CreateChildControls();

            this.cancelBtn.Text = "Cancel";
            this.cancelBtn.CausesValidation = false;
            this.saveBtn.Text = "Save";

            // For example, with three sections, controls 0, 1 and 2 each receive the section and
            // index at the same position.
            for (int i = 0; i < this.sectionCount; i++) {
                (this.sectionCtrls[i] as EditLayoutSection).Initialize(sections[i], i);
            }

            this.Initialized = true;
        }

        protected override void CreateChildControls() {
            // Both lists are cleared together so that Controls and sectionCtrls stay in step when
            // the children are rebuilt.
            this.Controls.Clear();
            this.sectionCtrls.Clear();

            for (int i = 0; i < this.sectionCount; i++) {
                EditLayoutSection sectionCtrl = new EditLayoutSection();
                this.Controls.Add(sectionCtrl);
                this.sectionCtrls.Add(sectionCtrl);
            }

            saveBtn = new Button();
            cancelBtn = new Button();
            this.Controls.Add(saveBtn);
            this.Controls.Add(cancelBtn);

            // Fixed IDs inside this naming container give the buttons the same names on every
            // request, so postback clicks reach the recreated buttons.
            saveBtn.ID = "saveBtn";
            cancelBtn.ID = "cancelBtn";

            cancelBtn.Click += new EventHandler(cancelBtn_Click);
            saveBtn.Click += new EventHandler(saveBtn_Click);

            // mark this control as having child controls already
            this.ChildControlsCreated = true;
        }

        protected override void Render(HtmlTextWriter writer) {
            // Only the section controls and the two buttons are rendered, in that order, inside a
            // hand-written table.
            writer.Write("<table class=\"{0}\" cellpadding=\"0\" cellspacing=\"0\">", "compositeTable");
            foreach (EditLayoutSection sectionCtrl in this.sectionCtrls) {
                sectionCtrl.RenderControl(writer);
            }
            writer.Write("<tr class=\"{0}\"><td colspan=\"2\">", "buttons");
            saveBtn.RenderControl(writer);
            writer.Write("&nbsp;");
            cancelBtn.RenderControl(writer);
            writer.Write("</td></tr>");
            writer.Write("</table>");
        }
        private void saveBtn_Click(object sender, EventArgs e) {
            // Save stops when any validator fails; cancel sets CausesValidation to false, so it is
            // not blocked this way.
            if (!Page.IsValid)
                return;

            // get the theme entry
            int themeID = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
            ForumTheme theme = ForumTheme.BuildTheme(themeID);

            // find the entry with the given objectid
            for (int i = 0; i < theme.Layouts.Count; i++) {
                if (theme.Layouts[i].UniqueID.GetHashCode() == this.ObjectID) {
                    // Indexes sectionCtrls by section position, so sectionCtrls must hold at least
                    // as many entries as this layout has sections.
                    for (int j = 0; j < theme.Layouts[i].Sections.Count; j++) {
                        // extract the layout
                        (this.sectionCtrls[j] as EditLayoutSection).Extract(theme.Layouts[i].Sections[j]);
                    }
                    break;
                }
            }

            // Runs even when no layout matched, so the theme is saved and Updated is raised with
            // the stored id either way.
            theme.Save();
            this.OnUpdated(this.ObjectID);
        }
        #endregion Methods
    }
    #endregion Editor
}
