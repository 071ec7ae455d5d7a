/*
 * Edits the content of one layout section as two table rows: a header with the section name, and a
 * row pairing its description with a multi-line box. Initialize rebuilds the box and stores the
 * name and description in view state, so Render can still show them on a postback without the
 * section object. Render writes both HTML-encoded, and Extract copies the box's text back
 * untouched.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo.Components.Theme;
using RalbeTo.UI;
namespace RalbeTo.Forums.Admin.UI
{
    /// <summary>
    /// Row of the layout editor for one section: its name and description, and its content in a
    /// multi-line box.
    /// </summary>
    internal class EditLayoutSection : ControlBase, INamingContainer 
    {
        protected TextBox contentBox;
        public EditLayoutSection()
        {

        }

        protected override void CreateChildControls()
        {
            contentBox = new TextBox();
            // A fixed ID keeps the posted value mapped to this box across postbacks.
            contentBox.ID = "contentBox";
            contentBox.TextMode = TextBoxMode.MultiLine;
            contentBox.CssClass = "multiTextBox";
            contentBox.Height = new Unit("200px");
            Controls.Add(contentBox);
            ChildControlsCreated = true;            
        }

        public virtual void Initialize(Layout.Section section, int index)
        {
            // Clearing before rebuilding leaves a single content box after repeated calls.
            Controls.Clear();  
            
            CreateChildControls();

            contentBox.Text = section.Content;
            // Kept in view state because Render needs the name and description on later requests,
            // when Initialize is not called.
            SectionName = section.Name;
            SectionDescription = section.Description;

            Initialized = true;                     
        }

        [System.ComponentModel.Browsable(false), System.ComponentModel.Bindable(false)]
        protected bool Initialized
        {
            get
            {
                object value = ViewState["initialized"];
                return value == null ? false : (bool)value;
            }

            set
            {
                ViewState["initialized"] = value;
            }
        }

        private string SectionName
        {
            get { return ViewState["name"] as string; }
            set { ViewState["name"] = value; }
        }

        private string SectionDescription
        {
            get { return ViewState["description"] as string; }
            set { ViewState["description"] = value; }
        }

        protected override void Render(HtmlTextWriter writer)
        {                          
            writer.Write("<tr class=\"{0}\"><td colspan=\"2\">", "header");
            // The name is encoded straight into the writer, so markup in it shows as text.
            HttpUtility.HtmlEncode(SectionName, writer);
            writer.Write("</td></tr>");

            writer.Write("<tr><td class=\"{0}\">", "label");
            HttpUtility.HtmlEncode(SectionDescription, writer);
            writer.Write("</td><td class=\"{0}\">", "control");
            contentBox.RenderControl(writer);
            writer.Write("</td></tr>");
        }

        public void Extract(Layout.Section section)
        {         
            // Content is stored exactly as typed, whitespace included, unlike the trimmed fields
            // of the other editors.
            section.Content = contentBox.Text;
        }
    }
}
