/*
 * Builds a process-wide menu tree once, when the class is first used, by reflection over every
 * assembly already loaded in the AppDomain. Assembly-level MenuCategoryAttribute entries become
 * categories. Then each type implementing an interface named IMenuItemContainer contributes one
 * MenuItem per MenuItemAttribute, attached to the category whose GUID it names. Categories, and
 * the items in each category, are then sorted by Order. MenuDisplayEventArgs carries a category's
 * or item's name, description, command and display flag.
 */
using System;
using System.Collections;
using System.Reflection;
using RalbeTo.Core;

namespace RalbeTo.Menu
{
	internal sealed class MenuCategory
	{
		static MenuCategory()
		{
			// Both tables must exist before any MenuCategory is constructed, because the
			// constructor registers itself in MenuCategories.
			MenuCategories = new Hashtable();
			categories = new MenuCategoryCollection();

			// Create Categories
			foreach (Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
			{
				MenuCategoryAttribute[] catAttrs = (MenuCategoryAttribute[])a.GetCustomAttributes(typeof(MenuCategoryAttribute), false);
				for(int i = 0; i < catAttrs.Length; i++)
				{
					MenuCategory cat = new MenuCategory(catAttrs[i].Name, catAttrs[i].Description, catAttrs[i].GUID, catAttrs[i].ParentGUID, catAttrs[i].Order);
					// A callback is bound only when both type and name are set. The lookup ignores
					// case and accepts public or non-public static methods, and when no method
					// matches, the category simply has no callback. Delegate.CreateDelegate throws
					// if the method's signature does not match MenuDisplayCallback.
					if(catAttrs[i].DisplayCallbackType != null && catAttrs[i].DisplayCallbackName != null)
					{
						// load the method...
						MethodInfo info = catAttrs[i].DisplayCallbackType.GetMethod(catAttrs[i].DisplayCallbackName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
						if(info != null)
						{
							cat._displayCallback = (MenuDisplayCallback)Delegate.CreateDelegate(typeof(MenuDisplayCallback), info);
						}
					}
					categories.Add(cat);
				}
			}

			// Create Menu Items
			foreach(Assembly a in System.AppDomain.CurrentDomain.GetAssemblies())
			{
				// Items are created only after every category exists, so GetCategory can resolve a
				// category declared in any assembly.
				foreach(Type t in a.GetTypes())
				{
					// The interface is matched by its simple name, so any interface with that name
					// qualifies regardless of namespace.
					if(t.GetInterface("IMenuItemContainer") != null)
					{
						MenuItemAttribute[] miAttrs = (MenuItemAttribute[])t.GetCustomAttributes(typeof(MenuItemAttribute), false);
						for(int i = 0; i < miAttrs.Length; i++)
						{
							MenuItem mi = new MenuItem(miAttrs[i].Name, miAttrs[i].Description, miAttrs[i].GUID, miAttrs[i].MenuCategoryGUID, miAttrs[i].Order, t);
							if(miAttrs[i].DisplayCallbackType != null && miAttrs[i].DisplayCallbackName != null)
							{
								// load the method...
								MethodInfo info = miAttrs[i].DisplayCallbackType.GetMethod(miAttrs[i].DisplayCallbackName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
								if(info != null)
								{
									mi._displayCallback = (MenuDisplayCallback)Delegate.CreateDelegate(typeof(MenuDisplayCallback), info);
								}
							}
							MenuCategory.GetCategory(miAttrs[i].MenuCategoryGUID).Items.Add(mi);
						}
					}
				}
			}

			// Sort Categories and MenuItems
			categories.Sort();
			// Each category's items are sorted after all items are added; like the category sort,
			// this is ascending by Order, and ties have no guaranteed relative order.
			for(int i = 0; i < categories.Count; i++)
			{
				categories[i].Items.Sort();
			}
		}

		// Static area
		private static Hashtable MenuCategories;
		private static MenuCategoryCollection categories;

		// Instance area
		private string _name;
		private string _description;
		private string _GUID;
		private string _parentGUID;
		internal int _order;
		private MenuItemCollection _items = new MenuItemCollection();
		internal MenuDisplayCallback _displayCallback = null;

		internal MenuCategory(string name, string description, string GUID, string parentGUID, int order)
		{
			_name = name;
			_description = description;
			_GUID = GUID;
			_parentGUID = parentGUID;
			_order = order;
			
			// Registering by GUID here makes the category findable through GetCategory and
			// ParentCategory as soon as it is constructed.
			MenuCategories[GUID] = this;
		}

		public string Name
		{
			get {return _name;}
		}

		public string Description
		{
			get {return _description;}
		}

		public MenuCategory ParentCategory
		{
			// Resolved on each access; a category with the default empty ParentGUID gets null
			// unless a category was registered under an empty GUID.
			get {return GetCategory(_parentGUID);}
		}

		public string GUID
		{
			get {return _GUID;}
		}						 

		public MenuItemCollection Items
		{
			get {return _items;}
		}

		public MenuDisplayCallback DisplayCallback
		{
			get {return _displayCallback;}
		}

		internal static MenuCategory GetCategory(string guid)
		{
			if(MenuCategories.Contains(guid))
				return (MenuCategories[guid] as MenuCategory);
			return null;
		}

		public static MenuCategoryCollection Categories
		{
			get {return categories;}
		}
	}

	[AttributeUsage(AttributeTargets.Assembly, Inherited=false, AllowMultiple=true)]
	internal class MenuCategoryAttribute : Attribute
	{
		private int _order = 0;
		private string _parentGUID = string.Empty;
		private string _GUID = string.Empty;
		private string _name = string.Empty;
		private string _description = string.Empty;
		private Type _displayCallbackType = null;
		private string _displayCallbackName = null;

		public MenuCategoryAttribute(string name, string description, string GUID, string parentGUID, int order)
		{
			_name = name;
			_description = description;
			_GUID = GUID;
			_parentGUID = parentGUID;
			_order = order;
		}

		/// <summary>
		/// Categories declared without an order get -1, which places them before any with order 0
		/// or higher.
		/// </summary>
		public MenuCategoryAttribute(string name, string description, string GUID) : this(name, description, GUID, string.Empty, -1) {}

		public MenuCategoryAttribute(string name, string description, string GUID, int order) : this(name, description, GUID, string.Empty, order) {}

		public Type DisplayCallbackType
		{
			get {return _displayCallbackType;}
			set {_displayCallbackType = value;}
		}

		public string DisplayCallbackName
		{
			get {return _displayCallbackName;}
			set {_displayCallbackName = value;}
		}

		public virtual int Order {get{return _order;} set{_order = value;}}
		public virtual string ParentGUID {get{return _parentGUID;} set{_parentGUID = value;}}
		public virtual string GUID {get{return _GUID;} set{_GUID = value;}}
		public virtual string Name{get{return _name;} set{_name = value;}}
		public virtual string Description{get{return _description;} set{_description = value;}}
	}

	internal sealed class MenuCategoryCollection : CollectionBase
	{
		internal MenuCategoryCollection()
		{}

		/// <summary>
		/// Returns -1 and keeps the existing entry when a category with the same GUID is already
		/// present; otherwise returns the new index. The check is a linear scan.
		/// </summary>
		internal int Add(MenuCategory o)
		{
			for(int i = 0; i < InnerList.Count; i++)
			{
				if(this[i].GUID == o.GUID)
					return -1;
			}
			return InnerList.Add(o);
		}

		public MenuCategory this[int index]
		{
			get {return InnerList[index] as MenuCategory;}
		}

		internal void Sort()
		{
			InnerList.Sort(new MenuCategoryComparer());
		}

		private class MenuCategoryComparer : IComparer
		{
			public int Compare(object x, object y)
			{
				MenuCategory cat1 = x as MenuCategory;
				MenuCategory cat2 = y as MenuCategory;

				// The result is negative, zero or positive as x's Order is below, equal to or
				// above y's.
				return cat1._order - cat2._order;
			}
		}
	}
	
	internal class MenuDisplayEventArgs : EventArgs
	{
		private string _name;
		private string _description;
		private string _command;
		private bool _display;
		
		public MenuDisplayEventArgs(string name, string description, string command, bool display)
		{
			_name = name;
			_description = description;
			_command = command;
			_display = display;
		}

		/// <summary>
		/// Categories carry no command, so Command is empty; Display starts as true in both
		/// shorthand constructors.
		/// </summary>
		public MenuDisplayEventArgs(MenuCategory category) : this(category.Name, category.Description, string.Empty, true)
		{}

		public MenuDisplayEventArgs(MenuItem item) : this(item.Name, item.Description, item.DefaultCommand, true)
		{}

		public string Name
		{
			get{return _name;}
			set{_name = value;}
		}

		public string Description
		{
			get{return _description;}
			set{_description = value;}
		}

		public string Command
		{
			get {return _command;}
			set {_command = value;}
		}

		public bool Display
		{
			get{return _display;}
			set{_display = value;}
		}
	}
}
