using System;
using System.Collections;
using System.Xml.Serialization;

namespace RalbeTo.Components.Theme
{
	/// <summary>
	/// Layout provides a base class for all business logic layouts to build off of.
	/// </summary>
	[Serializable()]
	public abstract class Layout : IComparable
	{
		string _uniqueID = null;
		string _name = null;
		string _description = null;
		SectionCollection _sections = new SectionCollection();

		/// <summary>
		/// Default constructor.
		/// </summary>
		public Layout()
		{ }

		/// <summary>
		/// A unique id for identifying our Layout across multiple fetchings of the template
		/// </summary>
		[XmlAttribute()]
		public string UniqueID
		{
			// Null is stored internally but read back as an empty string, so callers never see
			// null.
			get { 
				if (_uniqueID == null) {
					return string.Empty;
				}

				return _uniqueID; 
			}
			set { 
				// An empty string is stored as null, so the serializer leaves the attribute out.
				if (value == string.Empty) {
					value = null;
				}

				_uniqueID = value;
			}
		}

		/// <summary>
		/// The name of the Layout.
		/// </summary>
		[XmlAttribute()]
		public string Name
		{
			// Same null and empty mapping as UniqueID.
			get 
			{
				if (_name == null) {
					return string.Empty;
				}

				return _name; 
			}
			set 
			{
				if (value == string.Empty) {
					value = null;
				}

				_name = value; 
			}
		}

		/// <summary>
		/// The description of the Layout.
		/// </summary>
		[XmlElement()]
		public string Description
		{
			// Same null and empty mapping as UniqueID.
			get 
			{ 
				if (_description == null) {
					return string.Empty; 
				}
			
				return _description; 
			}
			set 
			{ 
				if (value == string.Empty) {
					value = null;
				}

				_description = value; 
			}
		}

		/// <summary>
		/// A collection of the different parts of the Layout.
		/// </summary>
		public SectionCollection Sections
		{
			get { return _sections; }
		}

		/// <summary>
		/// Returns the last section whose UniqueID matches, or null when none does.
		/// </summary>
		private Section GetSection(string sectionID)
		{
			Section section = null;

			for (int i = 0; i < Sections.Count; i++) {
				if (Sections[i].UniqueID == sectionID) {
					section = Sections[i];
				}
			}

			if (section == null) {
				return null;
			}

			return section;
		}

		public string ApplySection(string sectionID, IDictionary parameters)
		{
			// An unknown sectionID gives a null section and a NullReferenceException on the next
			// line.
			Section section = GetSection(sectionID);

			// The parsed template is built on first use and kept until Content changes.
			if (section._template == null) {
				section._template = new Template(section.Content);
			}

			return section._template.Apply(parameters);
		}

		public string EvaluateSection(string sectionID, string name, IDictionary parameters)
		{
			// Same lazy template build as ApplySection.
			Section section = GetSection(sectionID);

			if (section._template == null) {
				section._template = new Template(section.Content);
			}

			return section._template.Evaluate(name, parameters);
		}

		/// <summary>
		/// This class represents a section of a Layout object. Sections get applied 
		/// seperately and get sewn together to make the entire Layout. Sections are 
		/// the unit that allows for gradual page design. You can refresh a section 
		/// of a Layout without needing to reapply the entire page.
		/// </summary>
		[Serializable()]
		public class Section
		{
			string _uniqueID;
			string _name;
			string _description;
			string _content;

			/// <summary>
			/// The cached template is rebuilt after deserialization rather than stored.
			/// </summary>
			[NonSerialized()]
			internal Template _template = null;

			/// <summary>
			/// Default constructor.
			/// </summary>
			public Section()
			{ }

			public Section(string uniqueID, string name, string description, string content)
			{
				_uniqueID = uniqueID;
				_name = name;
				_description = description;
				_content = content;
			}

			/// <summary>
			/// A unique id for the section so that programmatically we can retrieve 
			/// and refresh the section.
			/// </summary>
			[XmlAttribute()]
			public string UniqueID
			{
				get { return _uniqueID; }
				set { _uniqueID = value; }
			}

			/// <summary>
			/// A human friendly name.
			/// </summary>
			[XmlAttribute()]
			public string Name
			{
				get { return _name; }
				set { _name = value; }
			}

			/// <summary>
			/// A description of the section.
			/// </summary>
			[XmlElement()]
			public string Description
			{
				get { return _description; }
				set { _description = value; }
			}

			/// <summary>
			/// String containing the actual code for the section. It is 
			/// injected with Template tags to allow it to become dynamic.
			/// </summary>
			[XmlElement()]
			public string Content
			{
				get { return _content; }
				set { 
					// Clearing the cached template makes the next apply parse the new content.
					this._content = value;
					this._template = null;
				}
			}

			/// <summary>
			/// Throws if UniqueID was never set.
			/// </summary>
			public override int GetHashCode()
			{
            return _uniqueID.GetHashCode();
			}
		}

		/// <summary>
		/// SectionCollection is a class intended to group together a collection 
		/// of sections belonging to a single Layout.
		/// </summary>
		[Serializable()]
		public class SectionCollection : CollectionBase
		{
			/// <summary>
			/// Default constructor. Constructs an empty SectionCollection.
			/// </summary>
			public SectionCollection()
			{ }

			/// <summary>
			/// Adds a new Section to the collection.
			/// </summary>
			/// <param name="o">Section to add.</param>
			public void Add(Section o)
			{
				InnerList.Add(o);
			}

			/// <summary>
			/// Provides us access to iterating through the collection.
			/// </summary>
			public Section this[int index]
			{
				get { return InnerList[index] as Section; }
			}
		}
		
		public int CompareTo(Object obj)
		{
			// Orders layouts by name; a null or non-Layout argument throws.
			return Name.CompareTo((obj as Layout).Name);
		}
	}
}
