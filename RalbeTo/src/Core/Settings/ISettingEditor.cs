/*
 * Contract that exposes one setting's value as a readable and writable string.
 */
namespace RalbeTo.Core.Settings
{
	using System;

	internal interface ISettingEditor
	{
		String SettingValue
		{
			get;
			set;
		}
	}
}
