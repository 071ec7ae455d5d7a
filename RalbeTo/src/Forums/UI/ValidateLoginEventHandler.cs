/*
 * Delegate for handlers that take a sender and ValidateLoginEventArgs.
 */
namespace RalbeTo.Forums.UI
{
using RalbeTo;
using System;

	internal delegate void ValidateLoginEventHandler(Object sender, ValidateLoginEventArgs e);
}
