/*
 * Contract for fetching a Layout by string ID, enumerating all layouts and returning a non-generic
 * parameter dictionary.
 */
namespace RalbeTo.Components.Theme
{
	using System;

	using System.Collections;

	using System.Collections.Generic;

	public interface ILayoutProvider
	{
		Layout GetLayout(String layoutID);

		IDictionary GetParameterSet();

		IEnumerable Layouts { get; }
	}
}
