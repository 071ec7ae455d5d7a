/*
 * Defines a menu entry tied to a container type, the attribute that declares it on a class, and
 * the per-category collection that holds entries. The entry's command is computed once at
 * construction by calling the container's static GetPageUri(Type) through reflection. Its category
 * is looked up by GUID on each access.
 */
using System;
using System.Collections;
using System.Reflection;
using RalbeTo.Core;

namespace RalbeTo.Menu
{
	internal class MenuItem
	{
		private string _name;
		private string _description;
		private string _guid;
		private string _menuCategoryGUID;
		private Type _containerType;
		private string _defaultCommand;
		internal int _order;
		internal MenuDisplayCallback _displayCallback = null;

		internal MenuItem(string name, string description, string GUID, string menuCategoryGUID, int order, Type containerType)
		{
			_name = name;
			_description = description;
			_guid = GUID;
			_menuCategoryGUID = menuCategoryGUID;
			_order = order;
			_containerType = containerType;

			// Invoke the GetPageUri to optimize menu generation (prevent it from being invoked later...)
			MethodInfo uriMeth = containerType.GetMethod("GetPageUri", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.FlattenHierarchy, null, new Type[]{typeof(Type)}, null);
			// If no such method exists or it does not return string, DefaultCommand stays null.
			if(uriMeth != null && uriMeth.ReturnType == typeof(string))
			{
				// The container type itself is passed, so an inherited GetPageUri receives the
				// derived type rather than its own.
				_defaultCommand = (string)uriMeth.Invoke(null, new object[]{containerType});
			}
		}

		public string Name
		{
			get {return _name;}
		}

		public string Description
		{
			get {return _description;}
		}

		public string GUID
		{
			get {return _guid;}
		}

		public MenuCategory Category
		{
			get {return MenuCategory.GetCategory(_menuCategoryGUID);}
		}

		public Type ContainerType
		{
			get {return _containerType;}
		}

		public string DefaultCommand
		{
			get{return _defaultCommand;}
		}

		public MenuDisplayCallback DisplayCallback
		{
			get {return _displayCallback;}
		}
	}

	/// <summary>
	/// AllowMultiple lets one class appear as several items, for example in different categories,
	/// each with its own GUID.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited=false, AllowMultiple=true)]
	internal class MenuItemAttribute : Attribute
	{
		private string _name;
		private string _description;
		private string _GUID;
		private string _menuCategoryGUID;
		private int _order;

        /// <summary>
        /// Items declared without an order get -1 and sort ahead of those with order 0 or higher.
        /// </summary>
        public MenuItemAttribute(string name, string description, string GUID, string menuCategoryGUID) : this(name, description, GUID, menuCategoryGUID, -1) {}
		private Type _displayCallbackType = null;
		private string _displayCallbackName = null;

		public MenuItemAttribute(string name, string description, string GUID, string menuCategoryGUID, int order)
		{
			_name = name;
			_description = description;
			_GUID = GUID;
			_menuCategoryGUID = menuCategoryGUID;
			_order = order;
		}

		public Type DisplayCallbackType
		{
			get{return _displayCallbackType;}
			set{_displayCallbackType = value;}
		}

		public string DisplayCallbackName
		{
			get {return _displayCallbackName;}
			set{_displayCallbackName = value;}
		}

		public virtual string Name
		{
			get{return _name;}
			set{_name = value;}
		}

		public virtual string Description
		{
			get{return _description;}
			set{_description = value;}
		}

		public virtual string MenuCategoryGUID
		{
			get{return _menuCategoryGUID;}
			set{_menuCategoryGUID = value;}
		}

		public virtual string GUID
		{
			get{return _GUID;}
			set{_GUID = value;}
		}

		public virtual int Order
		{
			get{return _order;}
			set{_order = value;}
		}
	}

	internal sealed class MenuItemCollection : CollectionBase
	{
		internal MenuItemCollection()
		{}

		/// <summary>
		/// A second item with a GUID already in this category is dropped and -1 is returned; the
		/// same GUID may still appear in other categories.
		/// </summary>
		internal int Add(MenuItem o)
		{
			for(int i = 0; i < InnerList.Count; i++)
			{
				if(this[i].GUID == o.GUID)
					return -1;
			}
			return InnerList.Add(o);
		}

		public MenuItem this[int index]
		{
			get {return InnerList[index] as MenuItem;}
		}

		internal void Sort()
		{
			InnerList.Sort(new MenuItemComparer());
		}

		private class MenuItemComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				MenuItem item1 = x as MenuItem;
				MenuItem item2 = y as MenuItem;

				// Sorts ascending by Order, as the category comparer does.
				return item1._order - item2._order;
			}
		}
	}
}
