/*
 * Event data carrying one Category, set at construction and exposed read-only through the Category
 * property.
 */
using System;
using RalbeTo.Forums.Components;

namespace RalbeTo.Forums.UI
{
  
	class CategorySelectedEventArgs : EventArgs
	{
		private Category _category = null;
		public CategorySelectedEventArgs(Category category)
		{
			_category = category;
		}
		public Category Category
		{
			get { return _category; }
		}
	}
}
