/*
 * Provides a table list whose rows can be edited in place. Each data row becomes an InlineRow
 * showing either display or edit controls, and a final row of editors inserts a new record. The
 * image buttons raise commands that bubble up to OnBubbleEvent, which calls the derived Insert,
 * Update or Delete. It then clears child view state and rebuilds all child controls so the table
 * reflects the change. Which row is being edited, and whether one-time setup has run, are kept in
 * ViewState across postbacks; row ids travel in button arguments through ListBase.SerializeID and
 * DeserializeID.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Web.UI;
using System.Web.UI.WebControls;
using RalbeTo;

namespace RalbeTo.UI {
	/// <summary>
	///		An base class for lists that will enable rows 
	///		to be edited inline.
	///	</summary>
	/// <remarks>
	///		Derived classes must implement 
	///		<see cref='RalbeTo.UI.ListBase.GetID'/> , 
	///		<see cref='RalbeTo.UI.ListBase.GetValue'/> , and
	///		<see cref='RalbeTo.UI.ListBase.DataRows'/>,
	///		<see cref='RalbeTo.UI.InlineEditListBase.Insert'/>,
	///		<see cref='RalbeTo.UI.InlineEditListBase.Update'/> and
	///		<see cref='RalbeTo.UI.InlineEditListBase.Delete'/>
	/// </remarks>
	internal abstract class InlineEditListBase : ListBase
	{
		public InlineEditListBase() {
		}

		#region Protected abstract/virtual members
		/// <summary>
		///		Called when the insert (add new row) button is clicked.
		/// </summary>
		/// <param name="values">
		///		New values for insert - will be a 
		///		<see cref="IDictionary">dictionary</see> with the 
		///		keys being a <see cref="ListColumn.ID"/> for the column,
		///		and the value of the row.
		///	</param>
		/// <returns>
		///		<b>true</b> if insert was successful, otherwise <b>false</b>.
		/// </returns>
    protected abstract bool Insert( IDictionary values );

		/// <summary>
		///		Called when a single row's save button is clicked.
		/// </summary>
		/// <param name="id">Identifier of the row to be updated.</param>
		/// <param name="values">
		///		New values for insert - will be a 
		///		<see cref="IDictionary">dictionary</see> with the 
		///		keys being a <see cref="ListColumn.ID"/> for the column,
		///		and the value of the row.
		///	</param>
		/// <returns>
		///		<b>true</b> if update was successful, otherwise <b>false</b>.
		/// </returns>
    protected abstract bool Update( object id , IDictionary values );

		/// <summary>
		///		Called when a single rows delete button is clicked (with confirmation).
		/// </summary>
		/// <param name="id">Identifier of the row to be deleted.</param>
    protected abstract void Delete( object id );
		#endregion

		/// <summary>
		/// Icon URLs used by each InlineRow's edit and delete buttons.
		/// </summary>
		private const string EditIcon = "images/editIcon.gif.aspx";
		private const string DeleteIcon = "images/deleteIcon.gif.aspx";

		/// <summary>
		/// Holds the insert-row editors, one per column in Columns order, so editors[i] pairs with
		/// Columns[i].
		/// </summary>
		private ArrayList editors = null;
		private ArrayList inlineRows = null;
		private ImageButton insertButton = null;
		private ComponentValidationSummary validationSummary = null;
		/// <summary>
		/// Width of each of the two button columns; the header and every row always add two such
		/// cells.
		/// </summary>
		protected string ButtonColumnWidth = "2%";

		/// <summary>
		///		Checks if the <see cref="InlineEditListBase"/> has been initialized.
		/// </summary>
		private bool Initialized
		{
			get
			{
				// An absent entry reads as false, so setup runs on a first request.
				object obj = this.ViewState[ "initialized" ];
				return obj != null && ( bool ) obj;
			}
			set
			{
				this.ViewState[ "initialized" ] = value;
			}
		}
		/// <summary>
		///		Identifier of the object that is being edited.
		/// </summary>
		private object EditID
		{
			get
			{
				// Null means no row is in edit mode. Otherwise it is compared with GetID(row)
				// through Equals, so a boxed int 5 restored from ViewState matches a row whose id
				// is 5.
				return this.ViewState[ "EditID" ];
			}
			set
			{
				this.ViewState[ "EditID" ] = value;
			}
		}

		/// <summary>
		/// Lets derived lists see which row is being edited.
		/// </summary>
		protected object GetEditID()
		{
			return EditID;
		}

		#region Child Control Creation

		/// <summary>
		///		Creates necessary control tree.
		/// </summary>
		protected override void CreateChildControls()
		{
			// Children are added in a fixed order: rows, insert editors, insert button, then
			// summary. ASP.NET restores a dynamically added child's view state by its position, so
			// this order must be the same on every postback.
			ICollection dataRows = DataRows;

			inlineRows = new ArrayList( dataRows.Count );
			foreach( object row in DataRows )
			{
				// Only the row whose id equals EditID is built in edit mode.
				InlineRow rowCtrl = new InlineRow( this , row , EditID != null && EditID.Equals( GetID( row ) ) );
				this.Controls.Add( rowCtrl );
				inlineRows.Add( rowCtrl );
			}

			editors = new ArrayList();
			for( int i = 0; i < Columns.Count; i++ )
			{
				ListColumnControl ctrl = Columns[ i ].GetEditControlInstance( CreateEditMode.Create );
				this.Controls.Add( ctrl );
				editors.Add( ctrl );
			}
			insertButton = new ImageButton();
			this.Controls.Add( insertButton );

			//create validation summary for errors
			validationSummary = new ComponentValidationSummary();
			this.Controls.Add( validationSummary );
			// Setup sets these properties only when not yet initialized; on other postbacks the
			// button and editor settings come back from view state.
			if( ! Initialized )
			{
				//prepare icons
				insertButton.AlternateText = "Insert";
				insertButton.ImageUrl = "images/insertIcon.jpg.aspx";
				insertButton.CommandName = "insert";

				//prepare edit controls
				for( int i = 0; i < Columns.Count; i++ )
				{
					( editors[i] as ListColumnControl ).Width = "100%";
				}
			}

			//let base do stuff
			base.CreateChildControls ();
		}
		#endregion

		/// <summary>
		///		Overridable method to render the header row.
		/// </summary>
		protected virtual void RenderHeader( HtmlTextWriter writer )
		{
			foreach( ListColumn column in Columns )
			{
				// The format slots are {0} name, {1} description as a tooltip, and {2} width.
				writer.Write( "<th style=\"width:{2}\"><div title=\"{1}\">{0}</div></th>" , column.Name , column.Description , column.Width );
			}
			// These two empty header cells line up with the two button cells every row renders.
			writer.Write( "<th style=\"width:{0}\">&nbsp;</th>" , ButtonColumnWidth );
			writer.Write( "<th style=\"width:{0}\">&nbsp;</th>" , ButtonColumnWidth );
		}

		#region Render

		/// <summary>
		///		Called to render the list.
		/// </summary>
		protected override void Render( HtmlTextWriter writer )
		{
			//start table render
			writer.Write( "<table cellspacing=\"0\" cellpadding=\"0\" class=\"{0}\"><tr>" , TableClass );
			//write header row
			this.RenderHeader( writer );
			writer.Write( "</tr>" );

			// Errors go in one cell spanning every column; with two data columns, colspan is 2 + 2
			// = 4.
			if( ! RalbeTo.Context.Current.AreComponentsValid )
			{
				//put validation errors above the list
				writer.Write( "<tr><td colspan=\"{0}\" class=\"{1}\">" , Columns.Count + 2 , ValidationSummaryClass );
				validationSummary.RenderControl( writer );
				writer.Write( "</td></tr>" );
			}

			//render each row -- these are a special class because they 
			//don't perform rendering of children controls from here
			foreach( InlineRow row in inlineRows )
			{
				// Each InlineRow writes its own whole table row, cells included.
				row.RenderControl( writer );
			}

			//render the insert row only if not editing.
			if( this.EditID == null )
			{
				writer.Write( "<tr>" );
				foreach( ListColumnControl editctrl in editors )
				{
					writer.Write( "<td>" );
					editctrl.RenderControl( writer );
					writer.Write( "</td>" );
				}
				writer.Write( "<td>" );
				insertButton.RenderControl( writer );
				writer.Write( "</td>" );
				writer.Write( "<td>&nbsp;</td></tr>" );
			}
			
			//end table render
			writer.Write( "</table>" );
		}
		#endregion

		#region Event Handling
		protected override bool OnBubbleEvent(object source, EventArgs args)
		{
			// Every command is consumed here by returning true, even one with an unknown name;
			// other events bubble on through the base.
			if( args is CommandEventArgs )
			{
				CommandEventArgs cmd = args as CommandEventArgs;
				switch( cmd.CommandName )
				{
					case "edit":
						// Edit, save and delete carry the serialized row id in CommandArgument;
						// insert and cancel need none.
						this.HandleEdit( DeserializeID( cmd.CommandArgument.ToString() ) );
						break;
					case "insert":
						this.HandleInsert();
						break;
					case "save":
						this.HandleUpdate( DeserializeID( cmd.CommandArgument.ToString() ) );
						break;
					case "delete":
						this.HandleDelete( DeserializeID( cmd.CommandArgument.ToString() ) );
						break;
					case "cancel":
						this.HandleCancel();
						break;
				}
				return true;
			}
			return base.OnBubbleEvent (source, args);
		}

		/// <summary>
		///		Handle editing a row.
		/// </summary>
		private void HandleEdit( object id )
		{
			// Resetting Initialized and clearing child view state lets the rebuilt row in edit
			// mode take fresh values from GetValue instead of the old posted state.
			this.EditID = id;
			this.Initialized = false;
			base.ClearChildViewState();
			this.Controls.Clear();
			this.CreateChildControls();
		}
		
		/// <summary>
		///		Handles inserting a new row.
		/// </summary>
		private void HandleInsert()
		{
			// Keys are column IDs, so a derived Insert reads each entry as values[column ID].
			IDictionary values = new ListDictionary();
			for( int i = 0; i < Columns.Count; i++ )
				values[ Columns[ i ].ID ] = (editors[ i ] as ListColumnControl).Value;
			// On false nothing is cleared or rebuilt, so the entered values stay in the editors
			// for correction.
			if( this.Insert( values ) )
			{
				//clear 'em out
				foreach( ListColumnControl ctrl in editors )
					ctrl.Clear();
				this.Initialized = false;
				base.ClearChildViewState();
				this.Controls.Clear();
				this.CreateChildControls();
			}
		}

		/// <summary>
		///		Handles updating a row, and then turning of edit mode for the row.
		/// </summary>
		private void HandleUpdate( object id )
		{
			InlineRow row = null;
			// The row is found by EditID, not by the id argument, and if several match the last
			// one wins. When Update returns false, the row stays in edit mode with its entered
			// values.
			foreach( InlineRow irow in this.inlineRows )
			{
				if( irow.ObjectID.Equals( this.EditID ) )
					row = irow;
			}

			// A row no longer listed (deleted meanwhile) has nothing to save, so edit mode just ends.
			if( row == null || this.Update( id , row.GetValues() ) )
			{
				//turn off edit mode
				this.EditID = null;
				this.Initialized = false;
				base.ClearChildViewState();
				this.Controls.Clear();
				this.CreateChildControls();
			}
		}

		/// <summary>
		///		Handles deletion of a row.
		/// </summary>
		private void HandleDelete( object id )
		{
			// Delete returns nothing, so the list is always rebuilt afterwards.
			this.Delete( id );
			this.Initialized = false;
			base.ClearChildViewState();
			this.Controls.Clear();
			this.CreateChildControls();
		}

		/// <summary>
		///		Handles a cancel, sets back to unedit mode, but doesn't update the current row.
		/// </summary>
		private void HandleCancel()
		{
			// Edit mode ends without calling Update, so the rebuild discards the row's entered
			// values.
			this.EditID = null;
			this.Initialized = false;
			base.ClearChildViewState();
			this.Controls.Clear();
			this.CreateChildControls();
		}
		#endregion

		#region InlineRow
		/// <summary>
		///		Inner class that represents a row that will suppor inline updating.
		/// </summary>
		private class InlineRow : ControlBase , INamingContainer
		{
			#region Member variables and constructors
			/// <summary>
			/// The row is a naming container, so its buttons and editors get IDs scoped to the row
			/// and do not collide with those of other rows.
			/// </summary>
			private InlineEditListBase _parent = null;
			private object _row = null;
			private bool _isEditing = false;
			private ArrayList editors = null;
			ImageButton deleteButton;
			ImageButton editButton;
			ImageButton cancelButton;
			ImageButton saveButton;

			/// <summary>
			///		Creates new instance of <see cref="InlineRow"/>.
			/// </summary>
			/// <param name="parent"><see cref="InlineEditListBase">Parent instance</see>.</param>
			/// <param name="row">Item of <see cref="InlineEditListBase.DataRows">DataRows</see> being rendered.</param>
			public InlineRow( InlineEditListBase parent , object row , bool isEditing )
			{
				this._parent = parent;
				this._row = row;
				this._isEditing = isEditing;
			}
			#endregion

			#region Child Control creation
			protected override void CreateChildControls()
			{
				// Editors are in Edit mode for the editing row and Unset otherwise. They are kept
				// in Columns order so GetValues can pair them by index.
				editors = new ArrayList();

				for( int i = 0; i < _parent.Columns.Count; i++ )
				{
					ListColumn col = _parent.Columns[i];
					ListColumnControl ctrl = col.GetEditControlInstance( _isEditing ? CreateEditMode.Edit : CreateEditMode.Unset );
					this.Controls.Add( ctrl );
					editors.Add( ctrl );
				}

				// All four buttons are added whatever the mode, so the child list has the same
				// shape in both modes; Render chooses two of them.
				deleteButton = new ImageButton();
				editButton = new ImageButton();
				cancelButton = new ImageButton();
				saveButton = new ImageButton();

				this.Controls.Add( deleteButton );
				this.Controls.Add( editButton );
				this.Controls.Add( cancelButton );
				this.Controls.Add( saveButton );

				if( ! Initialized )
				{
					//prepare icons
					deleteButton.AlternateText = "Delete";
					// Setting CausesValidation to false lets delete and cancel post even when
					// editor content would fail validation.
					deleteButton.CausesValidation = false;
					deleteButton.ImageUrl = InlineEditListBase.DeleteIcon;
					deleteButton.CommandName = "delete";
					// Each button carries the serialized row id, which OnBubbleEvent deserializes
					// to pick the row.
					deleteButton.CommandArgument = _parent.SerializeID( _parent.GetID( _row ) );
					
					editButton.AlternateText = "Edit";
					editButton.ImageUrl = InlineEditListBase.EditIcon;
					editButton.CommandName = "edit";
					editButton.CommandArgument = _parent.SerializeID( _parent.GetID( _row ) );

					cancelButton.AlternateText = "Cancel";
					cancelButton.CausesValidation = false;
					cancelButton.ImageUrl = "images/cancelIcon.jpg.aspx";
					cancelButton.CommandName = "cancel";
					cancelButton.CommandArgument = _parent.SerializeID( _parent.GetID( _row ) );

					saveButton.AlternateText = "Save";
					saveButton.ImageUrl = "images/saveIcon.jpg.aspx";
					saveButton.CommandName = "save";
					saveButton.CommandArgument = _parent.SerializeID( _parent.GetID( _row ) );
					
					//prepare edit controls
					for( int i = 0; i < _parent.Columns.Count; i++ )
					{
						( editors[i] as ListColumnControl ).Value = _parent.GetValue( _row , _parent.Columns[ i ] );
						(editors[i] as ListColumnControl).Width = "100%";
					}
				}

				//let base do stuff
				base.CreateChildControls ();
			}
			#endregion

			#region GetValues
			
			/// <summary>
			///		Gets the current values in the editors.
			/// </summary>
			public IDictionary GetValues()
			{
				// Reads the editors, so it needs this row's CreateChildControls to have run. The
				// Hashtable is keyed by column ID, like HandleInsert's dictionary.
				IDictionary values = new Hashtable();
				for( int i = 0; i < _parent.Columns.Count; i++ )
					values[ _parent.Columns[ i ].ID ] = (editors[ i ] as ListColumnControl).Value;
				return values;
			}

			#endregion

			/// <summary>
			///		Gets the identifier key for the row.
			/// </summary>
			public object ObjectID
			{
				get
				{
					// Computed on each read from the stored row through the parent's GetID.
					return this._parent.GetID( this._row );
				}
			}
			private bool Initialized
			{
				get
				{
					object obj = this.ViewState[ "initialized" ];
					return obj != null && ( bool ) obj;
				}
				set
				{
					this.ViewState[ "initialized" ] = value;
				}
			}
			#region RENDER
			/// <summary>
			///		Called to render the row.
			/// </summary>
			protected override void Render(HtmlTextWriter writer)
			{
				writer.Write( "<tr>" );
				foreach( ListColumnControl editctrl in editors )
				{
					writer.Write( "<td>" );
					editctrl.RenderControl( writer );
					writer.Write( "</td>" );
				}
				// An editing row shows save and cancel; any other row shows edit and delete,
				// always two cells to match the header.
				if( _isEditing )
				{
					writer.Write( "<td>" );
					saveButton.RenderControl( writer );
					writer.Write( "</td>" );
					writer.Write( "<td>" );
					cancelButton.RenderControl( writer );
					writer.Write( "</td>" );
				}
				else
				{
					writer.Write( "<td>" );
					editButton.RenderControl( writer );
					writer.Write( "</td>" );
					writer.Write( "<td>" );
					deleteButton.RenderControl( writer );
					writer.Write( "</td>" );
				}
				writer.Write( "</tr>" );
			}

			#endregion
		}
		#endregion
	}
}
