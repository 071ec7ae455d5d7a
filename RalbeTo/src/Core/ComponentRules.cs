using System;
using System.Collections;

namespace RalbeTo.Core
{
	/// <summary>
	/// Holds the rules a component currently breaks.  Callers assert every rule on each change:
	/// a broken rule is added (or replaced) by its name, a rule that holds again is removed.
	/// </summary>
	/// <remarks>
	/// Serializable with its entries, since <see cref="ComponentBase.Clone"/> copies components
	/// through the BinaryFormatter.
	/// </remarks>
	[Serializable]
	public class ComponentRules : IEnumerable
	{
		private ArrayList _brokenRules = new ArrayList();

		/// <summary>
		/// Creates an empty set of rules.
		/// </summary>
		public ComponentRules()
		{
		}

		#region Rule assertion

		/// <summary>
		/// Records a rule that concerns no single property.
		/// </summary>
		/// <param name="ruleName">Name of the rule, unique within the component.</param>
		/// <param name="description">Text shown to the user when the rule is broken.</param>
		/// <param name="isBroken">True if the rule is broken.</param>
		public void Assert(string ruleName, string description, bool isBroken)
		{
			Assert(ruleName, description, null, isBroken);
		}

		/// <summary>
		/// Records a rule on a property.
		/// </summary>
		/// <param name="ruleName">Name of the rule, unique within the component.</param>
		/// <param name="description">Text shown to the user when the rule is broken.</param>
		/// <param name="property">Name of the property the rule is about.</param>
		/// <param name="isBroken">True if the rule is broken.</param>
		public void Assert(string ruleName, string description, string property, bool isBroken)
		{
			int index = IndexOf(ruleName);
			if(index >= 0)
				_brokenRules.RemoveAt(index);

			if(isBroken)
				_brokenRules.Add(new BrokenRule(ruleName, description, property));
		}

		#endregion

		#region Queries

		/// <summary>
		/// Gets whether no rule is broken.
		/// </summary>
		public bool IsValid
		{
			get
			{
				return _brokenRules.Count == 0;
			}
		}

		/// <summary>
		/// Gets the number of broken rules.
		/// </summary>
		public int Count
		{
			get
			{
				return _brokenRules.Count;
			}
		}

		/// <summary>
		/// Gets whether the named rule is broken.
		/// </summary>
		/// <param name="ruleName">Name of the rule.</param>
		public bool IsBroken(string ruleName)
		{
			return IndexOf(ruleName) >= 0;
		}

		/// <summary>
		/// Gets whether a broken rule concerns one of the given properties (names compare
		/// without regard to case).
		/// </summary>
		/// <param name="properties">Property names.</param>
		public bool IsAffected(string[] properties)
		{
			if(properties == null)
				return false;

			foreach(BrokenRule rule in _brokenRules)
			{
				if(rule.Property == null)
					continue;

				foreach(string property in properties)
				{
					if(string.Compare(rule.Property, property, true) == 0)
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Enumerates the broken rules (<see cref="BrokenRule"/> objects).
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return _brokenRules.GetEnumerator();
		}

		private int IndexOf(string ruleName)
		{
			for(int i = 0; i < _brokenRules.Count; i++)
			{
				if(((BrokenRule)_brokenRules[i]).Name == ruleName)
					return i;
			}

			return -1;
		}

		#endregion

		#region BrokenRule

		/// <summary>
		/// A rule that is currently broken.
		/// </summary>
		[Serializable]
		public class BrokenRule
		{
			private string _name;
			private string _description;
			private string _property;

			internal BrokenRule(string name, string description, string property)
			{
				_name = name;
				_description = description;
				_property = property;
			}

			/// <summary>
			/// Gets the name of the rule.
			/// </summary>
			public string Name
			{
				get { return _name; }
			}

			/// <summary>
			/// Gets the description of the rule.
			/// </summary>
			public string Description
			{
				get { return _description; }
			}

			/// <summary>
			/// Gets the property the rule is about, or null.
			/// </summary>
			public string Property
			{
				get { return _property; }
			}
		}

		#endregion
	}
}
