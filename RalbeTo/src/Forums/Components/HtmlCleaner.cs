/*
 * Cleans user-supplied HTML by walking it one tag at a time with a regex and rewriting each tag,
 * while copying the text between tags unchanged. Filter checks each tag against a static
 * allow-list built once in the static constructor. Tags not on the list are HTML-encoded, and
 * allowed tags are rebuilt with only their permitted attributes. FilterForNoFollow uses the same
 * walk but only adds rel="nofollow" to anchor start tags. GetTagName and GetTagAttributes split a
 * raw tag into its lower-cased name and its attribute text for both paths.
 */
namespace RalbeTo.Forums.Components
{
    using System;
    using System.Collections;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Globalization;
    using System.Web;

    internal class HtmlCleaner
    {
        /// <summary>
        /// Pairs a lower-case tag name with the attribute names it may keep; an empty attribute
        /// array means the tag is rebuilt bare.
        /// </summary>
        public struct AllowedHtmlTag
        {
            private string _tag;
            private string[] _attributes;

            public AllowedHtmlTag(string tag, params string[] attributes)
            {
                _tag = tag;
                _attributes = attributes;
            }

            public string Tag
            {
                get { return _tag; }
            }

            public string[] Attributes
            {
                get { return _attributes; }
            }

            /// <summary>
            /// Hashes by tag name only, so two entries for one tag with different attribute lists
            /// hash alike.
            /// </summary>
            public override int GetHashCode()
            {
                return _tag.GetHashCode();
            }
        }


        #region .: Private Static Fields :.

        /// <summary>
        /// Keyed by lower-case tag name with AllowedHtmlTag values; lookups are case-sensitive,
        /// which is why GetTagName lower-cases.
        /// </summary>
        private static Hashtable allowedTags = null;
        /// <summary>
        /// Applied to the assembled attribute string, so every "javascript:" occurrence is stripped
        /// regardless of which attribute held it.
        /// </summary>
        private static Regex removeJavaScriptAttributesRegex = new Regex("javascript:", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
        /// <summary>
        /// Matches one tag from "&lt;" to the first "&gt;"; a "&lt;" with no later "&gt;" is never
        /// matched and stays as plain text.
        /// </summary>
        private static Regex tagWalkRegEx = new Regex("<[^>]+>", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
        /// <summary>
        /// Removes these hexadecimal character references from attribute text before it is split
        /// into names and values.
        /// </summary>
        private static Regex xmlLineBreakRegEx = new Regex(@"&#x([DA9]|20|85|2028|0A|0D)(;)?", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);
        /// <summary>
        /// Strips "=", quotes and whitespace from a src or href value, so only the bare URL is
        /// tested against validProtocols.
        /// </summary>
        private static Regex filteredCharacters = new Regex(@"\=|\""|\'|\s|""'", RegexOptions.Compiled);
        /// <summary>
        /// Accepts http, https, mailto or mms schemes, or a value starting with "/" as a
        /// site-relative path.
        /// </summary>
        private static Regex validProtocols = new Regex(@"^((http(s)?|mailto|mms):|/)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private static Regex bannedChars = new Regex("\\s", RegexOptions.Compiled);
        /// <summary>
        /// Characters that end an unquoted attribute value or are skipped after "=".
        /// </summary>
        private static char[] attributeWhiteSpace = new char[] { ' ', '\t', '\n', '\f', '\r' };

        #endregion .: Private Static Fields :.


        #region .: Constructor :.

        /// <summary>
        /// Runs once before first use, so the allow-list is ready for every Filter call; a
        /// duplicate tag name here would make Hashtable.Add throw.
        /// </summary>
        static HtmlCleaner()
        {
            AllowedHtmlTag[] allowedTagList = new AllowedHtmlTag[] {                    
                                                                new AllowedHtmlTag("h1", "align"),
                                                                new AllowedHtmlTag("h2", "align"),
                                                                new AllowedHtmlTag("h3", "align"),
                                                                new AllowedHtmlTag("h4", "align"),
                                                                new AllowedHtmlTag("h5", "align"),
                                                                new AllowedHtmlTag("h6", "align"),
                                                                new AllowedHtmlTag("strong"),
                                                                new AllowedHtmlTag("em"),
                                                                new AllowedHtmlTag("u"),
                                                                new AllowedHtmlTag("b"),
                                                                new AllowedHtmlTag("i"),
                                                                new AllowedHtmlTag("strike"),
                                                                new AllowedHtmlTag("sup"),
                                                                new AllowedHtmlTag("sub"),
                                                                new AllowedHtmlTag("font", "color", "size", "face"),
                                                                new AllowedHtmlTag("blockquote", "dir"),
                                                                new AllowedHtmlTag("ul"),
                                                                new AllowedHtmlTag("ol"),
                                                                new AllowedHtmlTag("li"),
                                                                new AllowedHtmlTag("p", "align", "dir"),
                                                                new AllowedHtmlTag("address"),
                                                                new AllowedHtmlTag("pre"),
                                                                new AllowedHtmlTag("div", "align"),
                                                                new AllowedHtmlTag("hr"),
                                                                new AllowedHtmlTag("br"),
                                                                new AllowedHtmlTag("a", "href", "title"),
                                                                new AllowedHtmlTag("span", "align"),
                                                                new AllowedHtmlTag("img", "src", "alt", "title")
                                                          };

            allowedTags = new Hashtable(allowedTagList.Length);
            foreach (AllowedHtmlTag tag in allowedTagList)
                allowedTags.Add(tag.Tag, tag);
        }

        /// <summary>
        /// Private so the type is used only through its static members.
        /// </summary>
        private HtmlCleaner()
        {
        }

        #endregion .: Constructor :.


        #region .: Optimized Filter :.

        /// <summary>
        /// Each pass copies the text before the first tag, rewrites the tag, then cuts both from
        /// the front of input and matches again from position 0. For "hi &lt;a
        /// href=x&gt;y&lt;/a&gt;" the output is "hi &lt;a href=x rel="nofollow"&gt;y&lt;/a&gt;".
        /// </summary>
        public static string FilterForNoFollow(string input)
        {
            StringBuilder html = new StringBuilder(input.Length);
            Match tag = tagWalkRegEx.Match(input, 0, input.Length);

            while (tag.Value != string.Empty)
            {
                // The text before the first match holds no tag, so IndexOf finds this occurrence
                // rather than an earlier copy.
                int tagIndex = input.IndexOf(tag.Value);
                html.Append(input.Substring(0, tagIndex));
                input = input.Remove(0, tagIndex);
                html.Append(ValidateNoFollow(tag.Value));
                input = input.Remove(0, tag.Length);
                tag = tagWalkRegEx.Match(input, 0, input.Length);
            }
            // The tail after the last tag is appended only if it has non-whitespace content.
            if (input != null && input.Trim().Length > 0)
            {
                html.Append(input);
            }
            return html.ToString();
        }

        /// <summary>
        /// Same walk as FilterForNoFollow, but each tag goes through Validate. For "&lt;B
        /// class=x&gt;bold&lt;/B&gt;" the output is "&lt;b&gt;bold&lt;/b&gt;", because b allows no
        /// attributes.
        /// </summary>
        public static string Filter(string input)
        {
            StringBuilder html = new StringBuilder(input.Length);
            Match tag = tagWalkRegEx.Match(input, 0, input.Length);

            while (tag.Value != string.Empty)
            {
                int tagIndex = input.IndexOf(tag.Value);
                html.Append(input.Substring(0, tagIndex));
                input = input.Remove(0, tagIndex);
                html.Append(Validate(tag.Value));
                input = input.Remove(0, tag.Length);
                tag = tagWalkRegEx.Match(input, 0, input.Length);
            }
            if (input != null && input.Trim().Length > 0)
            {
                html.Append(input);
            }
            return html.ToString();
        }


        /// <summary>
        /// End tags pass through unchanged. A self-closing anchor containing "href" is encoded, and
        /// other self-closing tags are returned as given. An anchor start tag is rebuilt with its
        /// original attribute text plus rel="nofollow".
        /// </summary>
        private static string ValidateNoFollow(string tag)
        {
            if (tag.StartsWith("</"))
                return tag;

            string tagName = GetTagName(tag);
            if (tag.EndsWith("/>"))
            {
                if (tagName == "a" && tag.ToLower().IndexOf("href") != -1)
                    return HttpUtility.HtmlEncode(tag);

                return tag;
            }

            if (tagName == "a")
                return string.Format("<{0} {1} rel=\"nofollow\">", tagName, GetTagAttributes(tag));
            
            else
                return tag;
        }

        /// <summary>
        /// Routes by shape: "&lt;/" prefix, then "/&gt;" suffix, otherwise start tag. Any exception
        /// during validation makes the whole tag come back HTML-encoded instead.
        /// </summary>
        private static string Validate(string tag)
        {
            try
            {
                if (tag.StartsWith("</"))
                    return ValidateEndTag(tag);
                else if (tag.EndsWith("/>"))
                    return ValidateSingleTag(tag);
                else
                    return ValidateStartTag(tag);
            }
            catch
            {
                return HttpUtility.HtmlEncode(tag);
            }
        }

        private static string ValidateSingleTag(string tag)
        {
            string tagName = GetTagName(tag);
            // Names that don't start with a letter are returned untouched. For "<!-- x -->" the
            // name is "!--", so the comment passes through.
            if (tagName.Length == 0 || !char.IsLetter(tagName, 0))
                return tag;
            if (!allowedTags.Contains(tagName))
                return HttpUtility.HtmlEncode(tag);

            AllowedHtmlTag allowedTag = (AllowedHtmlTag)allowedTags[tagName];
            if (allowedTag.Attributes.Length == 0)
                return string.Format("<{0} />", tagName);
            else
                return string.Format("<{0}{1} />", tagName, ValidateAttributes(GetTagAttributes(tag), allowedTag.Attributes));
        }

        private static string ValidateStartTag(string tag)
        {
            string tagName = GetTagName(tag);
            if (tagName.Length == 0 || !char.IsLetter(tagName, 0))
                return tag;
            if (!allowedTags.Contains(tagName))
                return HttpUtility.HtmlEncode(tag);

            AllowedHtmlTag allowedTag = (AllowedHtmlTag)allowedTags[tagName];
            if (allowedTag.Attributes.Length == 0)
                return string.Format("<{0}>", tagName);
            else
                return string.Format("<{0}{1}>", tagName, ValidateAttributes(GetTagAttributes(tag), allowedTag.Attributes));
        }

        private static string ValidateEndTag(string tag)
        {
            string tagName = GetTagName(tag);
            if (tagName.Length == 0 || !char.IsLetter(tagName, 0))
                return tag;
            if (!allowedTags.Contains(tagName))
                return HttpUtility.HtmlEncode(tag);

            return string.Format("</{0}>", tagName);
        }

        /// <summary>
        /// Walks name=value pairs left to right and keeps only those whose name appears in the
        /// comma-joined allowed list. Each kept pair is appended with a leading space, so the
        /// result can follow the tag name directly. Returns an empty string when no attributes are
        /// allowed.
        /// </summary>
        private static string ValidateAttributes(string attributes, string[] allowedAttributes)
        {
            string result = string.Empty;

            if (allowedAttributes.Length > 0)
            {
                attributes = xmlLineBreakRegEx.Replace(attributes, string.Empty);

                string allowedAttribute = string.Join(",", allowedAttributes);

                int start = 0;
                int end = 0;

                bool allowed = false;

                while (start < attributes.Length)
                {
                    // With no further "=", the rest of the string is taken as one name, and the
                    // loop ends after this pass.
                    end = attributes.IndexOf('=', start);
                    if (end < 0) end = attributes.Length;

                    string currAttribute = attributes.Substring(start, end - start).Trim().ToLower(CultureInfo.InvariantCulture);

                    // Checks the name against the comma-joined list, either followed by a comma or
                    // at the end of the list.
                    allowed = System.Text.RegularExpressions.Regex.IsMatch(allowedAttribute, string.Format("({0},|{0}$)", Regex.Escape(currAttribute)), RegexOptions.IgnoreCase);

                    string closingQuote = string.Empty;

                    if (end < attributes.Length)
                    {
                        end++;

                        // Skips whitespace after "=" to reach the first character of the value.
                        while (end < attributes.Length && Array.IndexOf(attributeWhiteSpace, attributes[end]) >= 0)
                            end++;

                        if (end < attributes.Length)
                        {
                            char quote = attributes[end];
                            if (quote == '\"' || quote == '\'')
                            {
                                // For a quoted value, end moves to the matching closing quote. If
                                // none exists, the value runs to the end and the quote is appended
                                // later to close it, so title="abc becomes title="abc".
                                end = attributes.IndexOf(quote, end + 1);
                                if (end < 0)
                                    closingQuote = quote.ToString();
                            }
                            else
                                end = attributes.IndexOfAny(attributeWhiteSpace, end);
                            end = (end < 0) ? attributes.Length : end + 1;
                        }
                    }
                    if (allowed)
                    {
                        if (currAttribute.ToLower() == "src" || currAttribute.ToLower() == "href")
                        {
                            string value = attributes.Substring(start, end - start).Trim();
                            value = value.Substring(currAttribute.Length);
                            value = filteredCharacters.Replace(value, string.Empty);

                            if (validProtocols.IsMatch(value))
                                result += ' ' + bannedChars.Replace(attributes.Substring(start, end - start).Trim(), string.Empty) + closingQuote;
                        }
                        else
                            result += ' ' + attributes.Substring(start, end - start).Trim() + closingQuote;
                    }
                    // The next pair starts right after this value; text after a name with no "="
                    // is consumed because end is the string length.
                    start = end;
                }

                result = removeJavaScriptAttributesRegex.Replace(result, string.Empty);
            }
            return result;
        }

        /// <summary>
        /// Strips "&lt;" or "&lt;/" and "&gt;" or "/&gt;", then takes everything before the first
        /// space, lower-cased. Only a space separates the name from the attributes, so a tab after
        /// the name stays part of it.
        /// </summary>
        private static string GetTagName(string tag)
        {
            if (tag.StartsWith("</"))
                tag = tag.Remove(0, 2).Trim();
            else if (tag.StartsWith("<"))
                tag = tag.Remove(0, 1).Trim();

            if (tag.EndsWith("/>"))
                tag = tag.Remove(tag.Length - 2, 2).Trim();
            else if (tag.EndsWith(">"))
                tag = tag.Remove(tag.Length - 1, 1).Trim();

            int index = tag.IndexOf(" ");
            if (index == -1) index = tag.Length;

            return tag.Substring(0, index).Trim().ToLower(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uses the same stripping as GetTagName but returns what follows the first space, trimmed.
        /// For "&lt;img src=a.png /&gt;" this is "src=a.png", and for a tag with no space it is
        /// empty.
        /// </summary>
        private static string GetTagAttributes(string tag)
        {
            if (tag.StartsWith("</"))
                tag = tag.Remove(0, 2).Trim();
            else if (tag.StartsWith("<"))
                tag = tag.Remove(0, 1).Trim();

            if (tag.EndsWith("/>"))
                tag = tag.Remove(tag.Length - 2, 2).Trim();
            else if (tag.EndsWith(">"))
                tag = tag.Remove(tag.Length - 1, 1).Trim();

            int index = tag.IndexOf(" ");
            if (index == -1) index = tag.Length;

            return tag.Remove(0, index).Trim();
        }

        #endregion .: Optimized Filter :.

    }
}
