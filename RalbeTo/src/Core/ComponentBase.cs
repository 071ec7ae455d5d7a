using System;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace RalbeTo.Core
{
	/// <summary>
	/// Provides basic caching infrastructure and rules
	/// </summary>
	[Serializable()]
	public abstract class ComponentBase : ICloneable
	{
		private bool _isNew = true;
		
		/// <summary>
		/// Determines if the Object needs to be saved to get properly in-sync
		/// with other systems
		/// </summary>
		/// <remarks>
		/// it is assumed that all objects start out as IsDirty by default, since we
		/// can't tell on construction if all the default values need to be set.  So,
		/// be sure that any derived-class default constructors call MarkDirty() at
		/// the last point to ensure that isDirty = true and that a final ComponentBase.Save()
		/// call will perform an INSERT because of isNew = true.
		/// </remarks>
		private bool _isDirty = true;

		/// <summary>
		/// Manages the rules in both a run-time and development-time context
		/// </summary>
		private ComponentRules _brokenrules = new ComponentRules();

		/// <summary>
		/// Create a new instance of ComponentBase
		/// </summary>
		public ComponentBase()
		{ }
		#region "Cloning"

		/// <summary>
		/// Same thing as DeepClone
		/// </summary>
        public object Clone()
		{
			// Deep copy by binary serialization; every field in derived types must be
			// serializable.
			MemoryStream ms = new MemoryStream();

			BinaryFormatter bf = new BinaryFormatter();

			bf.Serialize(ms, this);

			ms.Position = 0;

			return (bf.Deserialize(ms));
		} //Clone

		#endregion

		#region "IsNew, IsDirty"

		/// <summary>
		/// Determines whether or not a component is 
		/// new or persisted
		/// </summary>
		/// <remarks>
		/// This value is also used to determine whether or not the 
		/// component requires an INSERT or an UPDATE in Save()
		/// </remarks>
		[XmlIgnore()]
		public bool IsNew 
		{
			get { return _isNew; }
		} //IsNew

		/// <summary>
		/// Retrieves whether or not a component needs saving to the database
		/// </summary>
		[XmlIgnore()]
		public virtual bool IsDirty
		{
			get { return _isDirty; }
		} //IsDirty

		/// <summary>
		/// Official sanctioned way to set obj as a newly-inserted element
		/// </summary>
		protected void MarkNew()
		{
			_isNew = true;
			MarkDirty();
		}

		/// <summary>
		/// Official sanctioned way to set obj as a newly-serialized element
		/// </summary>
		protected void MarkOld()
		{
			_isNew = false;
			MarkClean();
		}

		/// <summary>
		/// Marks the object as dirty (require saving back to database)
		/// </summary>
		protected void MarkDirty()
		{
			_isDirty = true;
			OnIsDirtyChanged();
		}

		/// <summary>
		/// Marks the object as clean (doesn't need saving back to database)
		/// </summary>
		private void MarkClean()
		{
			_isDirty = false;
			OnIsDirtyChanged();
		}
		
		/// <summary>
		/// Not serialized, so clones and deserialized copies start with no subscribers.
		/// </summary>
		[NonSerialized()]
		private EventHandler _isDirtyChanged;
		
		public event EventHandler IsDirtyChanged
		{
			// Synchronized accessors keep concurrent subscribes from losing handlers.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {
				_isDirtyChanged += value;
			}
			
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {
				_isDirtyChanged -= value;
			}
		}
		
		protected virtual void OnIsDirtyChanged()
		{
			if (_isDirtyChanged != null) {
				_isDirtyChanged(this, EventArgs.Empty);
			}
		}

		#endregion

		#region "Object validation"

		/// <summary>
		/// Exposes the object rules for this instances
		/// </summary>
		[XmlIgnore()]
		public virtual ComponentRules BrokenRules
		{
			get { return _brokenrules; }
		} //BrokenRules

		/// <summary>
		/// Retrieves whether or not this is a valid object based upon its BrokenRules
		/// </summary>
		[XmlIgnore()]
		public virtual bool IsValid
		{
			get { return _brokenrules.IsValid; }
		} //IsValid

		#endregion

		#region "Save synonym"

		/// <summary>
		/// Calls the framework save method
		/// </summary>
		public virtual ComponentBase Save()
		{
			// Validity is checked before any database work.
			if (!IsValid)
			{
				throw (new Exception("Object is not valid and can not be saved"));
			}
		
			// New objects always insert, even if clean; old ones update only when dirty.
			if (IsNew)
			{
				Insert();
			}
			else if(IsDirty)
			{
				Update();
			}
			
			// Returns the same instance, now marked old and clean.
			return this;
		} //Save

		#endregion

		#region "Database access methods"

		/// <summary>
		/// Loads object from supplied data reader object, only
		/// used when we have properly positioned a reader
		/// </summary>
		/// <param name="reader">An IDataReader object which has not yet been read from</param>
		protected virtual void LoadFromReader(IDataReader reader)
		{
			throw (new NotSupportedException("Invalid operation -- loadfromreader not supported"));
		}

		/// <summary>
		/// Create a new instance of the component
		/// </summary>
		/// <param name="criteria"></param>
		protected virtual void Create(object criteria)
		{
			throw (new NotSupportedException("Invalid operation - create not allowed"));
		} //Create

		/// <summary>
		/// Fetch out the prototype from database
		/// </summary>
		/// <param name="criteria"></param>
		protected virtual void Load(object criteria)
		{
			throw (new NotSupportedException("Invalid operation - load not allowed"));
		}

		/// <summary>
		/// Generated internal INSERT statement 
		/// </summary>
		protected virtual void Insert()
		{
			throw (new NotSupportedException("Invalid operation - insert not allowed"));
		} //Insert

		/// <summary>
		/// Generated internal UPDATE statement 
		/// </summary>
		protected virtual void Update()
		{
			throw (new NotSupportedException("Invalid operation - update not allowed"));
		} //Update

		#endregion
	}
} //RalbeTo.Core
