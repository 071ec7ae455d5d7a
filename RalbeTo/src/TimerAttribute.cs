/*
 * Attaches one or more timer names to a class; subclasses inherit them because Inherited is true.
 */
using System;

namespace RalbeTo
{
	[AttributeUsage(AttributeTargets.Class, Inherited=true, AllowMultiple=true)]
	internal class TimerAttribute : Attribute
	{
		private string _name;


		public TimerAttribute(string name)
		{
			_name = name;
		}


		/// <summary>
		/// Gets the name of the timer.
		/// </summary>
		public string Name
		{
			get
			{
				return _name;
			}
		}
	}
}
