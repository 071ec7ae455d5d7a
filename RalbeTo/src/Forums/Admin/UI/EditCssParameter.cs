/*
 * Edits one CSS parameter of a forum theme as three table rows: the name with a required-field
 * check, the value, and a remove link. Initialize rebuilds the child controls from scratch, fills
 * them from the parameter and records Initialized in view state. Extract copies the name and value
 * back. The remove link raises a "remove" command whose argument is the parameter's index, with
 * validation turned off so a blank name does not block removal.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using RalbeTo.Forums.Components.Theme;
using RalbeTo.UI;
namespace RalbeTo.Forums.Admin.UI
{
    internal class EditCssParameter : ControlBase, INamingContainer 
    {
        protected RequiredFieldValidator nameReqVal;
        protected TextBox nameBox;
        protected TextBox valueBox;
        protected LinkButton removeBtn;
        public EditCssParameter()
        {

        }

        protected override void CreateChildControls()
        {
            nameReqVal = new RequiredFieldValidator();
            removeBtn = new LinkButton();

            nameBox = new TextBox();
            valueBox = new TextBox();

            Controls.Add(nameBox);
            Controls.Add(valueBox);
            Controls.Add(removeBtn);
            Controls.Add(nameReqVal);

            // Only the name box needs an ID, because the validator refers to its target by ID.
            nameBox.ID = "nameBox";
            // Stops the framework from calling CreateChildControls again over the controls that
            // Initialize filled.
            ChildControlsCreated = true;            
        }

        public virtual void Initialize(CssParameter parameter, int index)
        {
            // Clear, then rebuild, so repeated calls leave a single set of children.
            Controls.Clear();  
            
            CreateChildControls();

            removeBtn.CausesValidation = false;            
            removeBtn.Text = "Remove Parameter";
            removeBtn.ToolTip = "Delete CSS parameter from forum theme";
            removeBtn.CommandName = "remove";
            // The index lets whoever handles the remove command find this parameter in its list.
            removeBtn.CommandArgument = index.ToString();

            nameBox.Text = parameter.Name;
            valueBox.Text = parameter.Value;

            nameBox.CssClass = "textBox";
            valueBox.CssClass = "textBox";

            nameReqVal.EnableClientScript = false;
            nameReqVal.ErrorMessage = "Name is a required field.";
            nameReqVal.Text = "*";
            nameReqVal.Display = ValidatorDisplay.Dynamic;
            nameReqVal.ControlToValidate = nameBox.ID;

            Initialized = true;                     
        }

        [System.ComponentModel.Browsable(false), System.ComponentModel.Bindable(false)]
        protected bool Initialized
        {
            get
            {
                // Defaults to false when nothing has been stored.
                object value = ViewState["initialized"];
                return value == null ? false : (bool)value;
            }

            set
            {
                ViewState["initialized"] = value;
            }
        }

        protected override void Render(HtmlTextWriter writer)
        {                          
            // Only table rows are emitted; the surrounding table element comes from the container.
            writer.Write("<tr class=\"{0}\"><td colspan=\"2\">Parameter Details</td></tr>", "header");

            writer.Write("<tr><td class=\"{0}\">Name ", "label");
            nameReqVal.RenderControl(writer);
            writer.Write("</td><td class=\"{0}\">", "control");
            nameBox.RenderControl(writer);
            writer.Write("</td></tr>");

            writer.Write("<tr><td class=\"{0}\">Value", "label");
            writer.Write("</td><td class=\"{0}\">", "control");
            valueBox.RenderControl(writer);
            writer.Write("</td></tr>");

            writer.Write("<tr><td class=\"{0}\">&nbsp;</td><td class=\"{1}\">", "label", "control");
            removeBtn.RenderControl(writer);
            writer.Write("</td></tr>");
        }

        public void Extract(CssParameter parameter)
        {         
            parameter.Name = nameBox.Text.Trim();
            // Both values are trimmed, so leading and trailing spaces typed into the value box are
            // dropped.
            parameter.Value = valueBox.Text.Trim();
        }
    }
}
