using System;
using System.Collections;
using System.Data;
using System.Configuration;
using System.Data.SqlClient;
using System.Reflection;

using RalbeTo.Core;
using RalbeTo.Core.Settings;
using RalbeTo.Licensing;


namespace RalbeTo
{
	/// <summary>
	/// Class which merges the custom settings from the application-level configuration with defaults.
	/// </summary>
	[Permission("Manage Settings", "The ability to manage configuration settings.", Settings.ManagePermission)]
	public class Settings
	{
		/// <summary>
		/// Name of the table that the settings are located in.
		/// </summary>
		public const string tableName = "Settings";

		/// <summary>
		/// Unique Identifier for the permission to manage settings.
		/// </summary>
		public const string ManagePermission = "8b668062-7ae5-4129-a0e8-65a1a31967ec";

		private const string settingCacheKey = "d8131121-6f63-4896-be1d-b476bc640d86";

		private static string _versionString;
		private static Settings _settings;
		private Hashtable _settingValues = null;
		private CategoryCollection _categories = null;
		private string _dbTableName = null;
		private string _dbConnection = null;
		private bool _installing = false;


		private Settings()
		{
			this.BuildSettings();
		}

		public string GetValue(Guid id)
		{
			string key = string.Format("{0}-{1}", settingCacheKey, id.ToString());
			string ret = null;

			if(Context.Current != null)
				ret = Context.Current.Data[key] as string;

			if(ret != null)
				return ret;

			ret = GetSettingValue(id);
			if(ret == null || ret.Trim() == string.Empty)
				ret = (_settingValues[id] as Setting).DefaultValue;

			if(Context.Current != null)
				Context.Current.Data[key] = ret;

			return ret;
		}

		public void SetValue(Guid id, string value)
		{
            SetSettingValue(id, value);
			// The request's cached value is dropped, so a later read sees the saved one.
			if(Context.Current != null)
				Context.Current.Data.Remove(string.Format("{0}-{1}", settingCacheKey, id.ToString()));
		}

		private string GetSettingValue(Guid id)
		{
			object val = null;

			using(SqlConnection conn = new SqlConnection(DBConnection))
			{
				conn.Open();
				SqlTransaction sqlTrans = conn.BeginTransaction(IsolationLevel.ReadCommitted);
				try
				{
					using(SqlCommand sqlComm = conn.CreateCommand())
					{
						sqlComm.Transaction = sqlTrans;
						sqlComm.CommandText = string.Format("select settingsValue from {0} where id = @id",
							FormatTableName(tableName));
						sqlComm.Parameters.Add("@id", id);

						val = sqlComm.ExecuteScalar();
					}
					sqlTrans.Commit();
				}
				catch
				{
					sqlTrans.Rollback();
					throw;
				}
			}


			if(val == null)
				return null;

			if(Convert.IsDBNull(val))
				return null;

			return val.ToString();
		}

		private void SetSettingValue(Guid id, string value)
		{
			using(SqlConnection conn = new SqlConnection(DBConnection))
			{
				conn.Open();

				SqlTransaction sqlTrans = conn.BeginTransaction(IsolationLevel.Serializable);
				try
				{
					using(SqlCommand sqlComm = conn.CreateCommand())
					{
						sqlComm.Transaction = sqlTrans;
						sqlComm.CommandText = string.Format("delete from {0} where id = @id; insert into {0} (id, settingsValue) VALUES (@id, @settingsValue);",
							FormatTableName(tableName));
						sqlComm.Parameters.Add("@id", id);
						sqlComm.Parameters.Add("@settingsValue", value);

						sqlComm.ExecuteNonQuery();
					}

					sqlTrans.Commit();
				}
				catch
				{
					sqlTrans.Rollback();
					throw;
				}
			}
		}

		private void BuildSettings()
		{
			ArrayList allCategoryDescriptors = new ArrayList();
			Hashtable descriptorsByCategory = new Hashtable();

			foreach(Assembly ass in RalbeTo.Globals.GetLinkedAssemblies())
			{
				foreach(Type t in ass.GetTypes())
				{
					if(t.GetInterface("ISettingsProvider", true) == null)
						continue;
			
					RalbeTo.Core.Settings.ISettingsProvider provider = (RalbeTo.Core.Settings.ISettingsProvider) Activator.CreateInstance(t);
					SettingsDescriptor[] descriptors = provider.GetSettingsDescriptors();
					SettingsCategoryDescriptor[] cd = provider.GetSettingsCategoryDescriptors();
					
					allCategoryDescriptors.AddRange(cd);

					foreach(SettingsDescriptor d in descriptors)
					{
						if(descriptorsByCategory.ContainsKey(d.CategoryID))
							(descriptorsByCategory[d.CategoryID] as ArrayList).Add(d);
						else
						{
							ArrayList descriptorSet = new ArrayList();
							descriptorSet.Add(d);

							descriptorsByCategory.Add(d.CategoryID, descriptorSet);
						}
					}
				}
			}

			allCategoryDescriptors.Sort();

			CategoryCollection categories = new CategoryCollection();
			foreach(SettingsCategoryDescriptor cd in allCategoryDescriptors)
			{
				Category newCat = new Category(cd.Name, cd.Description);

				if(descriptorsByCategory.ContainsKey(cd.ID))
				{
					(descriptorsByCategory[cd.ID] as ArrayList).Sort();
					foreach(SettingsDescriptor d in descriptorsByCategory[cd.ID] as ArrayList)
						newCat.Settings.Add(new Setting(d.ID, d.Name, d.Description, d.DefaultValue, d.EditorType));
				}

				categories.Add(newCat);
			}

			_categories = categories;
			_settingValues = new Hashtable();

			foreach(ArrayList descriptorSet in descriptorsByCategory.Values)
			{
				foreach(SettingsDescriptor d in descriptorSet)
					_settingValues[d.ID] = new Setting(d.ID, d.Name, d.Description, d.DefaultValue, d.EditorType);
			}
		}
			

		#region Global Settings
		
		/// <summary>
		/// Returns the .NET style version of the forums.
		/// </summary>
		static public string CurrentVersion
		{
			get
			{
				return _versionString;
			}
		}


		/// <summary>
		/// Get the current collection of setting categories that are present and configureable.
		/// </summary>
		public CategoryCollection SettingCategories
		{
			get
			{
				return _categories;
			}
		}
			
		#endregion
		

		private static void InitSettings()
		{
			_settings = new Settings();
			_versionString = _settings.GetType().Assembly.GetName().Version.ToString();
		}

		/// <summary>
		/// Formats the given table name using the database table name format given in web.config.
		/// </summary>
		/// <param name="tblName">The table name to format.</param>
		/// <returns>The formatted table name.</returns>
		public string FormatTableName(string tblName)
		{
			string format = null;

			if(_dbTableName != null)
				format = _dbTableName;
			else
				format = ConfigurationSettings.AppSettings["DBTableNameFormat:RalbeTo.Forums"];

			if(format == null || format.Trim() == string.Empty)
				return tblName;


			return String.Format(format, tblName);
		}


		/// <summary>
		/// Sets the format to use when formatting table names.  Useful for table
		/// prefixing.
		/// </summary>
		/// <param name="format">The table name format.</param>
		public void SetTableNameFormat(string format)
		{
			_dbTableName = format;
		}


		/// <summary>
		/// Resets the table name format.
		/// </summary>
		public void ClearTableNameFormat()
		{
			_dbTableName = null;
		}


		/// <summary>
		/// Sets the database connection string to use.
		/// </summary>
		/// <param name="dbConnection">A connection string.</param>
		public void SetDBConnection(string dbConnection)
		{
			_dbConnection = dbConnection;
		}


		/// <summary>
		/// Resets the database connection to the values defined in web.config.
		/// </summary>
		public void ClearDBConnection()
		{
			_dbConnection = null;
		}

		private string GetDBConnection(string dbName)
		{
			return ConfigurationSettings.AppSettings[string.Format("DB:{0}", dbName)];
		}


		/// <summary>
		/// Gets the connection string for the database (ie, "Data Source=localhost;Initial Catalog=test;Trusted_Connection=true").
		/// </summary>
		public string DBConnection
		{
			get
			{
				if(_dbConnection != null)
					return _dbConnection;

				return GetDBConnection("RalbeTo.Forums");
			}
		}


		/// <summary>
		/// Gets the setting which determines if we are in the process of installing.
		/// </summary>
		public bool Installing
		{
			get
			{
				return _installing;
			}

			set
			{
				_installing = value;
			}
		}


		/// <summary>
		/// Gets the current implementation of Settings.
		/// </summary>
		public static Settings Current
		{
			get
			{
				if(_settings == null)
					InitSettings();

				return _settings;
			}
		}


		public DateTime InstallDate
		{
			get
			{
				long ticks = Convert.ToInt64(this.GetValue(CoreSettingsProvider.InstallDateKey));
				return new DateTime(ticks);
			}
		}


		public License License
		{
			get
			{
				License ret = this.GetFromCache("____________SD__________LICENSE") as License;
				if(ret != null)
					return ret;

				return this.InsertIntoCache("____________SD__________LICENSE", new License(this.GetValue(CoreSettingsProvider.LicenseKey))) as License;
			}
		}

		#region Helper Functions

		/// <summary>
		/// Gets the default null ID.
		/// </summary>
		public virtual int NullIntID
		{
			get
			{
				return 0;
			}
		}

		/// <summary>
		/// Gets the date stored in place of a null date (January 1, 3000).
		/// </summary>
		public virtual DateTime NullDateTime
		{
			get
			{
				return new DateTime(3000, 1, 1, 0, 0, 0);
			}
		}

		/// <summary>
		/// Gets a value from the cache of the current request.
		/// </summary>
		/// <param name="key">The key of the value.</param>
		/// <returns>The cached value, or null if none is found.</returns>
		public virtual object GetFromCache(object key)
		{
			if(Context.Current == null)
				return null;

			return Context.Current.Data[key];
		}


		/// <summary>
		/// Stores a value in the cache of the current request.
		/// </summary>
		/// <param name="key">The key of the value.</param>
		/// <param name="value">The value to store.</param>
		/// <returns>The given value.</returns>
		public virtual object InsertIntoCache(object key, object value)
		{
			if(Context.Current == null)
				return value;

			Context.Current.Data[key] = value;
			return value;
		}


		/// <summary>
		/// Removes a value from the cache of the current request.
		/// </summary>
		/// <param name="key">The key of the value.</param>
		public virtual void RemoveFromCache(object key)
		{
			if(!Context.Current.Data.Contains(key))
				return;

			Context.Current.Data.Remove(key);
		}
		#endregion
	}
}

namespace RalbeTo.Core.Settings
{
	#region Setting Collections

	/// <summary>
	/// Collection of <see cref="Category"/> objects.
	/// </summary>
	public class CategoryCollection : System.Collections.CollectionBase
	{
		/// <summary>
		/// Creates a new instance of the <see cref="CategoryCollection"/> class.
		/// </summary>
		public CategoryCollection()
		{
		}


		/// <summary>
		/// Adds a category to the collection.
		/// </summary>
		/// <param name="category">The category.</param>
		/// <returns>The number of items in the collection.</returns>
		public int Add(Category category)
		{
			return base.InnerList.Add(category);
		}


		/// <summary>
		/// Gets or sets the <see cref="Category"/> object at the given
		/// index within the collection.
		/// </summary>
		public Category this[int i]
		{
			get
			{
				return (Category)base.InnerList[i];
			}

			set
			{
				base.InnerList[i] = value;
			}
		}
	}

	/// <summary>
	/// Object which holds a categorical structure for a
	/// collection of <see cref="Setting"/> objects.
	/// </summary>
	public class Category
	{
		private string _name;
		private string _description;
		private SettingCollection _settings = new SettingCollection();


		/// <summary>
		/// Returns a new instance of the <see cref="Category"/>
		/// class.
		/// </summary>
		/// <param name="name">Name of the category.</param>
		/// <param name="description">Description of the category.</param>
		public Category(string name, string description)
		{
			_name = name;
			_description = description;
		}


		/// <summary>
		/// Gets the name of the category.
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
		}

		/// <summary>
		/// Gets the category description.
		/// </summary>
		public string Description
		{
			get
			{
				return _description;
			}
		}

		/// <summary>
		/// Gets a collection of the settings for this category.
		/// </summary>
		public SettingCollection Settings
		{
			get
			{
				return _settings;
			}
		}
	}

	/// <summary>
	/// Collection of <see cref="Setting"/> objects.
	/// </summary>
	public class SettingCollection : System.Collections.CollectionBase
	{
		/// <summary>
		/// Creates a new instance of the <see cref="SettingCollection"/> class.
		/// </summary>
		public SettingCollection()
		{
		}


		/// <summary>
		/// Adds a setting to the collection.
		/// </summary>
		/// <param name="setting">The setting.</param>
		/// <returns>The number of items in the collection.</returns>
		public int Add(Setting setting)
		{
			return base.InnerList.Add(setting);
		}


		/// <summary>
		/// Gets or sets the <see cref="Setting"/> object at the given
		/// index within the collection.
		/// </summary>
		public Setting this[int i]
		{
			get
			{
				return (Setting)base.InnerList[i];
			}

			set
			{
				base.InnerList[i] = value;
			}
		}
	}

	/// <summary>
	/// A configuration Setting that can be defined at the
	/// application level.
	/// </summary>
	public class Setting
	{
		private Guid _id;
		private string _name;
		private string _description;
		private string _defaultValue;
		private Type _editorType;


		/// <summary>
		/// Returns a new instance of the <see cref="Setting"/>
		/// class.
		/// </summary>
		/// <param name="id">A unique Identifier for this setting.</param>
		/// <param name="name">Name of the setting.</param>
		/// <param name="description">Description of the setting.</param>
		/// <param name="defaultValue">Default value of the setting if none is defined.</param>
		/// <param name="editorType">The <see cref="Type"/> of the UI control which will be used to edit this setting.</param>
		public Setting(Guid id, string name, string description, string defaultValue, Type editorType)
		{
			_id = id;
			_name = name;
			_description = description;
			_defaultValue = defaultValue;
			_editorType = editorType;
		}


		/// <summary>
		/// Gets the unique Identifier of the setting.
		/// </summary>
		public Guid ID
		{
			get
			{
				return _id;
			}
		}

		/// <summary>
		/// Gets the name of the setting.
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
		}

		/// <summary>
		/// Gets the setting description.
		/// </summary>
		public string Description
		{
			get
			{
				return _description;
			}
		}

		/// <summary>
		/// Gets the default value if none is defined.
		/// </summary>
		public string DefaultValue
		{
			get
			{
				return _defaultValue;
			}
		}

		/// <summary>
		/// Gets the <see cref="Type"/> of the UI control which
		/// will be used during configuration changes.
		/// </summary>
		public Type EditorType
		{
			get
			{
				return _editorType;
			}
		}
	}

	#endregion
}
