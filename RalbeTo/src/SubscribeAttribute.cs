/*
 * Tags a method with a key naming what it subscribes to. AllowMultiple lets one method carry
 * several keys, and Inherited=false keeps them off overrides. The key is set only in the
 * constructor and read through Key.
 */
using System;

namespace RalbeTo
{
	/// <summary>
	/// A <see cref="System.Attribute"/> used for methods to mark
	/// subscribing <see cref="RalbeTo.ComponentCoordinator"/> handlers.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited=false, AllowMultiple=true)]
	internal class SubscribeAttribute : Attribute
	{
		#region Declarations
		private string _key;
		#endregion

		
		/// <summary>
		/// Creates a new <see cref="SubscribeAttribute"/> instance.
		/// </summary>
		/// <param name="key">The unique key to use.</param>
		/// <remarks>
		/// This <see cref="T:System.Attribute"/> should be used on non-public
		///	<see langword="methods"/> which will receive the event from
		///	<see cref="RalbeTo.ComponentCoordinator"/>.
		/// </remarks>
		public SubscribeAttribute(string key)
		{
			_key = key;
		}


		/// <summary>
		/// Gets the unique key which is being subscribed to.
		/// </summary>
		public string Key
		{
			get
			{
				return _key;
			}
		}
	}
}
