namespace RalbeTo.Menu
{
	/// <summary>
	/// Marks a type whose <see cref="MenuItemAttribute"/>s put it in the menu (an admin page).
	/// </summary>
	internal interface IMenuItemContainer
	{
	}
}
