/*
 * Holds two static Hashtable slots, shared across the process, both null until something assigns
 * them.
 */
using System.Collections;

internal class CacheTables
{
	internal static Hashtable FirstTable = null;
	
	internal static Hashtable SecondTable = null;
}
