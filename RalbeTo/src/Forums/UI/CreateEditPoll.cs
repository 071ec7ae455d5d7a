/*
 * Poll editor whose option rows are dynamic child controls. optionCount is kept in view state so
 * CreateChildControls can rebuild one TextBox and one remove LinkButton per row, IDs option_i and
 * remove_i, before posted values and events are applied. Insert appends a row and remove shifts
 * texts up and drops the last row; both adjust optionCount so the next rebuild matches. Render
 * hands each control to the SD_CreateEditPoll layout.
 */
using System;
using System.Collections;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RalbeTo;
using RalbeTo.UI;

namespace RalbeTo.Forums.UI
{
	class CreateEditPoll : ControlBase, INamingContainer
	{
		protected TextBox questionBox;
		protected TextBox newOptionBox;
		protected LinkButton insertButton;
		
		/// <summary>
		/// Parallel lists: index i holds row i's option box and remove button, and each change
		/// keeps both at optionCount entries.
		/// </summary>
		protected ArrayList optionBoxes = new ArrayList();
		protected ArrayList removeButtons = new ArrayList();

		protected int optionCount = 0;
		
		public CreateEditPoll() { }
		
		protected override void LoadViewState(object savedState)
		{
			// Slots must match SaveViewState: slot 0 is optionCount and slot 1 the base state. A
			// null slot 0 leaves the count at 0.
			object[] objs = (object[])savedState;
			if (objs[0] != null)
			{
				optionCount = (int)objs[0];
			}
			base.LoadViewState(objs[1]);
		}
		protected override object SaveViewState()
		{
			object[] objs = new object[2];
			objs[0] = optionCount;
			objs[1] = base.SaveViewState();
			return objs;
		}
		protected override void CreateChildControls()
		{
			questionBox = new TextBox();
			newOptionBox = new TextBox();
			insertButton = new LinkButton();

			Controls.Add(questionBox);
			Controls.Add(newOptionBox);
			Controls.Add(insertButton);
			// Rows are rebuilt with the IDs they had when created, so posted text and view state
			// map back onto them.
			for(int i=0;i<optionCount;i++)
			{
				TextBox box = new TextBox();
				box.ID = "option_" + i.ToString();
				LinkButton btn = new LinkButton();
				btn.ID = "remove_" + i.ToString();
				Controls.Add(box);
				Controls.Add(btn);
				optionBoxes.Add(box);
				removeButtons.Add(btn);
			}
			insertButton.Click += new EventHandler(insertButton_Click);
			insertButton.ID = "insert";
			newOptionBox.ID = "newOptionBox";
			questionBox.ID = "questionBox";
			insertButton.Text = "Insert";
			insertButton.CausesValidation = false;
			foreach (LinkButton btn in removeButtons)
			{
				btn.CausesValidation = false;
				btn.Text = "Remove";
				// The row index comes from the ID, e.g. remove_3 gives CommandArgument "3".
				btn.CommandArgument = btn.ID.Split('_')[1];
				btn.Command += new CommandEventHandler(remove_Command);
			}
		}
		private void insertButton_Click(object sender, EventArgs e)
		{
			// Blank or whitespace-only input adds no row.
			if (newOptionBox.Text.Trim() != String.Empty)
			{
				TextBox box = new TextBox();
				box.ID = "option_" + optionCount;
				LinkButton btn = new LinkButton();
				btn.ID = "remove_" + optionCount;
				Controls.Add(box);
				Controls.Add(btn);
				optionBoxes.Add(box);
				removeButtons.Add(btn);
				box.Text = newOptionBox.Text;
				newOptionBox.Text = String.Empty;
				btn.CausesValidation = false;
				btn.Text = "Remove";
				btn.CommandArgument = optionCount.ToString();
				// The count is raised only after the IDs used it, e.g. with 2 rows the new
				// controls are option_2 and remove_2.
				optionCount++;
			}
		}
		/// <summary>
		/// Removes the option at the posted index: the later texts move up one box and the last box
		/// goes, so the IDs stay those CreateChildControls rebuilds.
		/// </summary>
		private void remove_Command(object sender, CommandEventArgs e)
		{
			// E.g. with 3 rows and index 0: the count drops to 2, rows 1 and 2 move their texts to
			// rows 0 and 1, and the row-2 controls are removed.
			int index = Convert.ToInt32(e.CommandArgument);
			optionCount--;
			for (int i = index; i < optionCount; i++)
				((TextBox)optionBoxes[i]).Text = ((TextBox)optionBoxes[i + 1]).Text;
			Controls.Remove((Control)optionBoxes[optionCount]);
			Controls.Remove((Control)removeButtons[optionCount]);
			optionBoxes.RemoveAt(optionCount);
			removeButtons.RemoveAt(optionCount);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			IDictionary parameters = GetLayoutProvider().GetParameterSet();
			AddToParameters(parameters, "QuestionBox", questionBox);
			ArrayList options = new ArrayList();
			for (int i = 0; i < optionCount; i++)
			{
				IDictionary option = GetLayoutProvider().GetParameterSet();
				AddToParameters(option, "OptionBox", optionBoxes[i] as System.Web.UI.Control);
				AddToParameters(option, "RemoveButton", removeButtons[i] as System.Web.UI.Control);
				options.Add(option);
			}
			parameters["Options"] = options;

			AddToParameters(parameters, "NewOptionBox", newOptionBox);
			AddToParameters(parameters, "InsertButton", insertButton);
			writer.Write(GetLayout("SD_CreateEditPoll").ApplySection("Layout", parameters));
		}

		public string Question
		{
			get
			{
				EnsureChildControls();
				return questionBox.Text;
			}
			set
			{
				EnsureChildControls();
				questionBox.Text = value;
			}
		}
		public string[] Options
		{
			get
			{
				EnsureChildControls();
				// Non-blank text still in the new-option box counts as one more option at the end,
				// returned untrimmed, e.g. rows A and B with C typed give A, B, C.
				if (newOptionBox.Text.Trim().Length > 0)
				{
					string[] options = new string[optionCount + 1];
					int i = 0;
					foreach (TextBox box in optionBoxes)
					{
						options[i++] = box.Text;
					}
					options[i] = newOptionBox.Text;
					return options;
				}
				else
				{
					string[] options = new string[optionCount];
					int i = 0;
					foreach (TextBox box in optionBoxes)
					{
						options[i++] = box.Text;
					}
					return options;
				}
			}
			set
			{
				EnsureChildControls();
				int i = 0;
				// Fills the existing boxes in order without adding rows, so value needs at least
				// as many entries as there are boxes; extra entries are ignored.
				foreach (TextBox box in optionBoxes)
				{
					box.Text = value[i++];
				}
			}
		}
	}
}
