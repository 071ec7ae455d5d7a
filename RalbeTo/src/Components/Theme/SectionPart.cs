/*
 * Common shape of a template piece: a lookup name and a renderer.
 */
using System;
using System.Collections;

namespace RalbeTo.Components.Theme
{
	[Serializable()]
	internal abstract class SectionPart
	{
		public abstract string Apply(IDictionary parameters);
		
		public abstract string Name {get;}
	}
}
