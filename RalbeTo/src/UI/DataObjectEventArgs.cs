/*
 * Declares a DataObjectEventArg handler delegate and an Edit, Create and Unset mode enum, where
 * zero means Edit.
 */
namespace RalbeTo.UI
{
	public delegate void DataObjectEventHandler(object sender, DataObjectEventArg e);

	public enum CreateEditMode
	{
		Edit = 0,
		Create = 1,
		Unset = 2
	}
}
