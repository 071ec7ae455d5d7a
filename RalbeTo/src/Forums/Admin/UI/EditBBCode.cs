/*
 * Renders the editor for one BB code definition as table rows inside a table that its container
 * writes, and copies the edited values back. Initialize clears the children, rebuilds them through
 * CreateChildControls, fills them from the definition and records Initialized in view state.
 * Extract later reads the same controls back into a definition. The remove link raises a "remove"
 * command carrying the row index, without validation, so the container can tell which definition
 * to drop even when the name is blank.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo.Forums.Components.Theme;
using RalbeTo.UI;
namespace RalbeTo.Forums.Admin.UI
{
    /// <summary>
    /// Rows of the BB codes editor for one BB code definition: name, style, attribute name,
    /// fixed value, opening and closing HTML, and a remove link.
    /// </summary>
    internal class EditBBCode : ControlBase, INamingContainer 
    {
        protected RequiredFieldValidator nameReqVal;
        protected TextBox nameBox;
        protected DropDownList styleBox;
        protected TextBox attributeNameBox;
        protected TextBox fixedValueBox;
        protected TextBox openTagBox;
        protected TextBox closeTagBox;
        protected LinkButton removeBtn;
        public EditBBCode()
        {

        }

        protected override void CreateChildControls()
        {
            // New controls on every call, so Initialize gets a clean set after Controls.Clear.
            nameReqVal = new RequiredFieldValidator();
            removeBtn = new LinkButton();

            nameBox = new TextBox();
            styleBox = new DropDownList();
            attributeNameBox = new TextBox();
            fixedValueBox = new TextBox();
            openTagBox = new TextBox();
            closeTagBox = new TextBox();

            Controls.Add(nameBox);
            Controls.Add(styleBox);
            Controls.Add(attributeNameBox);
            Controls.Add(fixedValueBox);
            Controls.Add(openTagBox);
            Controls.Add(closeTagBox);
            Controls.Add(removeBtn);
            Controls.Add(nameReqVal);

            // Only nameBox gets an ID because the validator finds its target by ID; inside this
            // naming container the ID stays distinct across rows.
            nameBox.ID = "nameBox";
            // Option values equal the BBCodeStyle enum names, so Extract can turn the selected
            // value back into the enum with Enum.Parse.
            foreach (string style in Enum.GetNames(typeof(BBCodeStyle)))
                styleBox.Items.Add(new ListItem(style, style));
            // Setting this stops the framework from calling CreateChildControls again and
            // replacing the controls that Initialize filled.
            ChildControlsCreated = true;            
        }

        public virtual void Initialize(BBCodeDefinition definition, int index)
        {
            // Clearing first means repeated calls to Initialize leave one set of controls, not
            // two.
            Controls.Clear();  
            
            CreateChildControls();

            removeBtn.CausesValidation = false;            
            removeBtn.Text = "Remove BB Code";
            removeBtn.ToolTip = "Delete BB code from forum theme";
            removeBtn.CommandName = "remove";
            // The definition's position in the caller's list, handed back as the command argument
            // when the link is clicked.
            removeBtn.CommandArgument = index.ToString();

            nameBox.Text = definition.Name;
            // The value must be one of the enum names added in CreateChildControls; a value
            // missing from the list makes the drop-down throw.
            styleBox.SelectedValue = definition.Style.ToString();
            attributeNameBox.Text = definition.AttributeName;
            fixedValueBox.Text = definition.FixedValue;
            openTagBox.Text = definition.OpenTag;
            closeTagBox.Text = definition.CloseTag;

            nameBox.CssClass = "textBox";
            attributeNameBox.CssClass = "textBox";
            fixedValueBox.CssClass = "textBox";
            openTagBox.CssClass = "textBox";
            closeTagBox.CssClass = "textBox";

            nameReqVal.EnableClientScript = false;
            nameReqVal.ErrorMessage = "Name is a required field.";
            nameReqVal.Text = "*";
            nameReqVal.Display = ValidatorDisplay.Dynamic;
            // Server-side check of the name box only, shown as an asterisk beside the Name label.
            nameReqVal.ControlToValidate = nameBox.ID;

            Initialized = true;                     
        }

        [System.ComponentModel.Browsable(false), System.ComponentModel.Bindable(false)]
        protected bool Initialized
        {
            get
            {
                // Reads false until Initialize has stored true, including on a fresh control with
                // nothing in view state.
                object value = ViewState["initialized"];
                return value == null ? false : (bool)value;
            }

            set
            {
                ViewState["initialized"] = value;
            }
        }

        private void RenderRow(HtmlTextWriter writer, string label, Control input)
        {
            writer.Write("<tr><td class=\"{0}\">{1}</td><td class=\"{2}\">", "label", label, "control");
            input.RenderControl(writer);
            writer.Write("</td></tr>");
        }

        protected override void Render(HtmlTextWriter writer)
        {                          
            // Only tr elements are written, so the control must sit inside a table element that
            // its container provides.
            writer.Write("<tr class=\"{0}\"><td colspan=\"2\">BB Code Details</td></tr>", "header");

            writer.Write("<tr><td class=\"{0}\">Name ", "label");
            nameReqVal.RenderControl(writer);
            writer.Write("</td><td class=\"{0}\">", "control");
            nameBox.RenderControl(writer);
            writer.Write("</td></tr>");

            RenderRow(writer, "Style", styleBox);
            RenderRow(writer, "Attribute Name", attributeNameBox);
            RenderRow(writer, "Fixed Value", fixedValueBox);
            RenderRow(writer, "Open Tag", openTagBox);
            RenderRow(writer, "Close Tag", closeTagBox);
            RenderRow(writer, "&nbsp;", removeBtn);
        }

        public void Extract(BBCodeDefinition definition)
        {         
            // Name, attribute name and fixed value are trimmed, while the open and close tags keep
            // their whitespace exactly as typed.
            definition.Name = nameBox.Text.Trim();
            definition.Style = (BBCodeStyle)Enum.Parse(typeof(BBCodeStyle), styleBox.SelectedValue);
            definition.AttributeName = attributeNameBox.Text.Trim();
            definition.FixedValue = fixedValueBox.Text.Trim();
            definition.OpenTag = openTagBox.Text;
            definition.CloseTag = closeTagBox.Text;
        }
    }
}
