using System;
using System.Web.UI;

namespace RalbeTo.UI
{
	/// <summary>
	///		Base class of the controls that show and edit one value of an inline edited list.
	/// </summary>
	internal abstract class ListColumnControl : ControlBase
	{
		private CreateEditMode _controlMode;

		protected ListColumnControl( CreateEditMode controlMode )
		{
			_controlMode = controlMode;
		}

		/// <summary>
		///		The mode the control shows its value in: <see cref="CreateEditMode.Unset"/> only displays it.
		/// </summary>
		public CreateEditMode ControlMode
		{
			get { return _controlMode; }
		}

		/// <summary>
		///		Width of the editor (a CSS width).
		/// </summary>
		public abstract string Width { set; }

		/// <summary>
		///		Empties the editor.
		/// </summary>
		public abstract void Clear();

		/// <summary>
		///		The value shown or entered.
		/// </summary>
		public abstract object Value { get; set; }
	}
}
