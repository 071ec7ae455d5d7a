/*
 * Delegate for callbacks that take a sender and MenuDisplayEventArgs.
 */
namespace RalbeTo.Menu
{
	using System;

	internal delegate void MenuDisplayCallback(Object sender, MenuDisplayEventArgs e);
}
