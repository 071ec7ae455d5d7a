/*
 * Marks a class with one or more permission descriptors, each made of a name, a description and a
 * unique ID. AllowMultiple lets one class declare several, and Inherited=false keeps them off
 * subclasses. The constructor sets all three values, and the virtual properties let them be read
 * or replaced later.
 */
using System;

namespace RalbeTo.Core
{
	/// <summary>
	/// Used to mark a class as a Permission source.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited=false, AllowMultiple=true)]
	internal class PermissionAttribute : Attribute
	{
		#region Declarations

		private string _name;
		private string _description;
		/// <summary>
		/// Only stored here; this class never checks that the ID is actually unique.
		/// </summary>
		private string _uniqueID;

		#endregion


		/// <summary>
		/// Instantiates a new permissions attribute.
		/// </summary>
		/// <param name="name">The name of the permission.</param>
		/// <param name="description">A description of the permission.</param>
		/// <param name="uniqueID">A unique ID for the permission.</param>
		public PermissionAttribute(string name, string description, string uniqueID)
		{
			_name = name;
			_description = description;
			_uniqueID = uniqueID;
		}


		#region Properties

		/// <summary>
		/// Gets or sets the name of the permission.
		/// </summary>
		public virtual string Name
		{
			get
			{
				return _name;
			}

			set
			{
				_name = value;
			}
		}

		/// <summary>
		/// Gets or sets the description of the permission.
		/// </summary>
		public virtual string Description
		{
			get
			{
				return _description;
			}

			set
			{
				_description = value;
			}
		}

		/// <summary>
		/// Gets or sets the unique ID of the permission.
		/// </summary>
		public virtual string UniqueID
		{
			get
			{
				return _uniqueID;
			}

			set
			{
				_uniqueID = value;
			}
		}

		#endregion
	}
}
