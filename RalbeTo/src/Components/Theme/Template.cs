/*
 * Parses template text once into a tree of SectionParts and renders it against a parameter
 * dictionary. With the default characters, [name] inserts a parameter, [%flag]...[/flag] shows its
 * body when a flag is set, [%!flag] inverts that, and [$list]...[/list] repeats its body for each
 * dictionary in a collection. BuildForSections finds the block tags, using FindEndTag to match
 * nesting, and recurses into bodies; BuildForVariables splits the remaining text into literals and
 * parameters. Evaluate renders just one named part of the tree.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;

namespace RalbeTo.Components.Theme
{
	[Serializable()]
	internal sealed class Template
	{
		private SectionParts _parts = null;
		/// <summary>
		/// Only the brackets are configurable; the %, $, ! and / markers are fixed in the parsing
		/// code.
		/// </summary>
		private char _tagStartCharacter = '[';
		private char _tagEndCharacter = ']';
		
		public Template(string content)
		{
			_parts = BuildSectionParts(content);
		}

		public Template(string content, char tagStartCharacter, char tagEndCharacter)
		{
			_tagStartCharacter = tagStartCharacter;
			_tagEndCharacter = tagEndCharacter;

			_parts = BuildSectionParts(content);
		}

		public string Apply(IDictionary parameters)
		{
			return _parts.Apply(parameters);
		}

		/// <summary>
		/// Walks a dotted path case-insensitively: "list.title" finds the first part named list,
		/// descends into its parts and renders the parameter title from the given dictionary. A
		/// block reached at the end is rendered without its flag check or repetition, and a leaf
		/// ends the walk even if segments remain.
		/// </summary>
		public string Evaluate(string name, IDictionary parameters)
		{
			string[] arr = name.Split('.');

			SectionParts parts = _parts;

			for (int i = 0; i < arr.Length; i++) {
				SectionPart found = null;
				foreach (SectionPart part in parts) {
					if (part.Name.ToLower(CultureInfo.InvariantCulture) == arr[i].ToLower(CultureInfo.InvariantCulture)) {
						found = part;
						break;
					}
				}

				if (found == null) {
					return string.Empty;
				}

				if (found is EmbededLayoutSectionPart) {
					parts = (found as EmbededLayoutSectionPart).Parts;
				} else if (found is PanelSectionPart) {
					parts = (found as PanelSectionPart).Parts;
				} else {
					return found.Apply(parameters);
				}
			}
			
			if (parts != null) {
				return parts.Apply(parameters);
			}

			return string.Empty;
		}

		//
		// Parsing routines
		//
		private SectionParts BuildSectionParts(string content)
		{
			SectionParts parts = new SectionParts();

			BuildForSections(content, parts);

			return parts;
		}

		/// <summary>
		/// Returns the index of the closing tag matching the first opening tag in c, or -1;
		/// matching ignores case.
		/// </summary>
		private int FindEndTag(string c, string tag)
		{
			c = c.ToLower(CultureInfo.InvariantCulture);
			tag = tag.ToLower(CultureInfo.InvariantCulture);

			int ns = this.FindStartTag(c, tag, 0);
			int ne = c.IndexOf(String.Format("{1}/{0}{2}", tag, _tagStartCharacter, _tagEndCharacter));

			// With no [%tag or [$tag opener before the first [/tag], that closing tag is taken
			// directly, skipping the depth count.
			if (ns == -1 || ns > ne) {
				return ne;
			}

			int depth = 0;
			int index = -1;

			do {
				index = c.IndexOf(_tagStartCharacter, index + 1);
				if (index == -1) {
					return -1;
				}
				
				// Scanning stops with -1 once too little text remains after a bracket to hold a
				// tag of this name.
				if (tag.Length + 3 + index > c.Length) {
					return -1;
				}

				string shortCandidate = c.Substring(index, tag.Length + 3);
				string longCandidate = string.Empty;

				if (tag.Length + 4 + index <= c.Length) {
					longCandidate = c.Substring(index, tag.Length + 4);
				}

				if (shortCandidate == String.Format("{1}/{0}{2}", tag, _tagStartCharacter, _tagEndCharacter)) {
					depth--;
				} else if (shortCandidate == String.Format("{1}${0}{2}", tag, _tagStartCharacter, _tagEndCharacter) ||
					shortCandidate == String.Format("{1}%{0}{2}", tag, _tagStartCharacter, _tagEndCharacter) ||
					longCandidate == String.Format("{1}$!{0}{2}", tag, _tagStartCharacter, _tagEndCharacter) ||
					longCandidate == String.Format("{1}%!{0}{2}", tag, _tagStartCharacter, _tagEndCharacter)) {
					depth++;
				} else if (shortCandidate == String.Format("{1}${0}:", tag, _tagStartCharacter, _tagEndCharacter) ||
					shortCandidate == String.Format("{1}%{0}:", tag, _tagStartCharacter, _tagEndCharacter) ||
					longCandidate == String.Format("{1}$!{0}:", tag, _tagStartCharacter, _tagEndCharacter) ||
					longCandidate == String.Format("{1}%!{0}:", tag, _tagStartCharacter, _tagEndCharacter)) {
					
					// An opener with a condition counts only when its closing bracket comes before
					// the next opening bracket.
					int closing = c.IndexOf(_tagEndCharacter, index);
					int found = c.IndexOf(_tagStartCharacter, index + 1);
					
					if (closing < found || found == -1) {
						depth++;
					}
				}
			} while (depth != 0);

			return index;
		}
		
		/// <summary>
		/// Prefers a [%tag opener over a [$tag one and matches by prefix, so [%tagx] also counts.
		/// </summary>
		private int FindStartTag(string c, string tag, int i)
		{
			int index = c.IndexOf(String.Format("{1}%{0}", tag, _tagStartCharacter, _tagEndCharacter), i);

			if (index != -1) {
				return index;
			}

			return c.IndexOf(String.Format("{1}${0}", tag, _tagStartCharacter, _tagEndCharacter), i);
		}


		/// <summary>
		/// Block tags found in c become parts added to parts; text outside them is buffered in sb
		/// and handed to BuildForVariables.
		/// </summary>
		private void BuildForSections(string c, SectionParts parts)
		{
			StringBuilder sb = new StringBuilder();

			while (c.Length > 0) {
				//find first
				int start = c.IndexOf(_tagStartCharacter);

				if (start == -1 || start == c.Length - 1) {
					sb.Append(c);
					break;
				}

				// Brackets that do not start a block are kept in the buffer with the following
				// character, to be parsed later as variables.
				if (c[start + 1] != '%' && c[start + 1] != '$') {
					sb.Append(c.Substring(0, start + 2));

					c = c.Remove(0, start + 2); 
				} else {
					int end = c.IndexOf(_tagEndCharacter, start);

					// A tag running to the end of the content, or never closed, has no body, so it and
					// the rest are kept as text.
					if (end == -1 || end == c.Length - 1) {
						sb.Append(end == -1 ? c : c.Substring(0, end + 1));
						break;
					}

					bool embedded = false;

					if (c[start + 1] == '$') {
						embedded = true;
					}

					// For [%!x:y], part goes from "!x:y" to "x" with inverse set and condition
					// "y".
					string part = c.Substring(start + 2, end - (start + 2));
					string condition = string.Empty;

					bool inverse = false;
					if (part.StartsWith("!")) {
						inverse = true;
						part = part.Substring(1);
					}

					if (part.IndexOf(':') != -1) {
						string[] arr = part.Split(new char[] {':'}, 2);
						part = arr[0];
						condition = arr[1];
					}

					// c always starts its first bracket at start here, so the depth count in
					// FindEndTag begins at this opener.
					int closingindex = FindEndTag(c, part);

					// An opener without a closing tag stays as text and parsing resumes after it.
					if (closingindex == -1) {
						sb.Append(c.Substring(0, end + 1));
						c = c.Remove(0, end + 1);
					} else {
						SectionParts nparts = new SectionParts();
						
						sb.Append(c.Substring(0, start));
						
						BuildForVariables(sb.ToString(), parts);
						
						sb.Length = 0;

						// An empty body leaves the nested list empty instead of recursing.
						if (closingindex - (end + 1) > 0) {
							BuildForSections(c.Substring(end + 1, closingindex - (end + 1)), nparts);
						}

						if (embedded) {
							parts.AddSectionPart(new EmbededLayoutSectionPart(part, nparts));
						} else {
							parts.AddSectionPart(new PanelSectionPart(part, inverse, nparts));
						}
						
						// Removes through the closing tag, which is the name plus three
						// characters, as [/x] for x.
						c = c.Remove(0, closingindex + part.Length + 3);
					}
				}
			}

			if (sb.Length > 0) {
				BuildForVariables(sb.ToString(), parts);
			}
		}
		
		/// <summary>
		/// Splits plain text into literals and parameters: "Hi [name]!" becomes literal "Hi ",
		/// parameter name and literal "!".
		/// </summary>
		private void BuildForVariables(string c, SectionParts parts)
		{
			while (c.Length > 0) {
				int start = c.IndexOf(_tagStartCharacter);

				if (start == -1 || start == c.Length - 1) {
					parts.AddSectionPart(new LiteralSectionPart(c));
					break;
				}

				// Only a letter after the bracket starts a variable, so "[1]" stays literal text.
				if (!char.IsLetter(c[start + 1])) {
					//no var
					parts.AddSectionPart(new LiteralSectionPart(c.Substring(0, start + 1)));
					c = c.Remove(0, start + 1);
				} else {
					int end = c.IndexOf(_tagEndCharacter, start);

					if (end == -1) {
						parts.AddSectionPart(new LiteralSectionPart(c));
						break;
					}

					parts.AddSectionPart(new LiteralSectionPart(c.Substring(0, start)));

					parts.AddSectionPart(new ParameterSectionPart(c.Substring(start + 1, end - (start + 1))));
					c = c.Remove(0, end + 1);
				}
			}
		}
	}
}
