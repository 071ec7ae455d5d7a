/*
 * Attribute that marks a page class with its address; a class can carry it once and subclasses
 * don't inherit it.
 */
using System;

namespace RalbeTo.UI {

	/// <summary>
	/// This attribute links a page class to its address.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
	public class PageLinkAttribute:Attribute {

		#region Declarations
		/// <summary>
		/// AdminPageFactory only checks that this attribute is present and takes the path from
		/// PageBase.GetPageUri rather than from this value.
		/// </summary>
		private string _href;
		#endregion

		#region Constructors

		/// <summary>
		/// Creates a new instance of the class.
		/// </summary>
		/// <param name="href"></param>
		public PageLinkAttribute(string href) {
			this._href	= href;
		}
		#endregion

		#region Properties

		/// <summary>
		/// This gets/sets the address of the page.
		/// </summary>
		public string HREF {
			get {
				return this._href;
			}
			set {
				this._href	= value;
			}
		}
		#endregion
	}
}
