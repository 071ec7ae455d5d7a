/*
 * Contract that supplies settings descriptors and settings category descriptors as arrays.
 */
namespace RalbeTo.Core.Settings
{
	internal interface ISettingsProvider
	{
		SettingsDescriptor[] GetSettingsDescriptors();

		SettingsCategoryDescriptor[] GetSettingsCategoryDescriptors();
	}
}
