/*
 * Forum post text is converted in two stages. FilterText replaces banned words, then either passes
 * the text through HtmlCleaner.Filter or strips every tag. FilterRenderTime turns emoticons, BB
 * codes, bare URLs and email addresses into HTML and newlines into breaks. One shared instance is
 * reached through Filter. Banned words are read from the cache and reloaded from BannedWord.GetAll
 * when absent, while emoticons come from the current ForumTheme. GetSearchSnippet reuses the
 * render stage, then strips tags, truncates and highlights keywords.
 */
using System;

using System.Text.RegularExpressions;
using RalbeTo.Forums.Components.Theme;
using System.Web;

namespace RalbeTo.Forums.Components
{
    internal class TextFilter
    {
        private static TextFilter _filter = new TextFilter();

        /// <summary>
        /// Use the caching system early on since it seems to be used a lot
        /// and will always be needed in any particular page load.
        /// </summary>
        private const string bannedWordsCacheKey = "___sd__bannedWordsCache__";
        private const string emoticonCacheKey = "___sd__emoticonCache___x";

        /// <summary>
        /// Everything from a "&lt;" to the next "&gt;" is removed, so "a &lt; b &gt; c" becomes "a
        /// c", not only real tags.
        /// </summary>
        private static Regex cleanXHtmlTagsRegEx = new Regex("<[^>]+>", RegexOptions.IgnoreCase | RegexOptions.Compiled);


        private TextFilter()
        {
        }

        public static TextFilter Filter
        {
            get { return _filter; }
        }

        public string GetSearchSnippet(string text, string[] keywords, string hilightClass)
        {
            // Newlines become spaces first, so the render stage has no newlines left to turn into
            // breaks, and its output tags are then stripped again.
            text = text.Replace("\n", " ").Replace("\r", string.Empty);
            text = FilterRenderTime(text, true);
            text = CleanXHtmlTags(text);

            // The 512-character cut counts visible text only, because tags are already gone; a
            // keyword split by the cut is not highlighted.
            if (text.Length > 512)
            {
                text = text.Substring(0, 512) + "...";
            }

            foreach (string key in keywords)
            {
                // Each keyword matches only as a whole word, ignoring case, and the match is
                // replaced by the encoded keyword as given, so the text's own casing is lost.
                text = Regex.Replace(text, string.Format(@"\b{0}\b", Regex.Escape(key)), string.Format(@"<span class=""{0}"">{1}</span>", hilightClass, HttpUtility.HtmlEncode(key)), RegexOptions.IgnoreCase);
            }
            
            return text;
        }

        protected virtual string FilterBannedWords(string str)
        {
            BannedWord.ReadOnlyBannedWordCollection cached = Cache.Get(bannedWordsCacheKey) as BannedWord.ReadOnlyBannedWordCollection;
            // On a miss, the full list is loaded and the value returned by Cache.Insert is used.
            if (cached == null)
            {
                cached = Cache.Insert(bannedWordsCacheKey, BannedWord.GetAll(), ForumApplication.BannedWordsCacheFactor) as BannedWord.ReadOnlyBannedWordCollection;
            }
            return this.FilterBannedWords(str, cached);
        }

        internal string FilterBannedWords(string str, BannedWord.ReadOnlyBannedWordCollection c)
        {
            foreach (BannedWord.ReadOnlyBannedWord rw in c)
            {
                // Word boundaries keep a banned word from matching inside a longer word, and the
                // replacement text is read as a regex substitution pattern.
                string exp = @"\b" + Wildcard.ConvertToRegEx(rw.Word) + @"\b";
                str = Regex.Replace(str, exp, rw.Replacement, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            }

            return str;
        }

        public virtual string ParseEmoticons(string str)
        {
            return this.ParseEmoticons(str, (Context.Current.LayoutProvider as ForumTheme).SortedEmoticons);
        }

        internal string ParseEmoticons(string str, ThemeEmoticon.ThemeEmoticonCollection c)
        {
            foreach (ThemeEmoticon e in c)
            {
                // Text inside a tag, such as an emoticon image inserted before, is left alone.
                str = Regex.Replace(str, string.Format(@"(?<!<[^>]*){0}",Regex.Escape(HttpUtility.HtmlEncode(e.Text))), GetEmoticonHtml(e), RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
                // The first pass matches the HTML-encoded form of the code, and this pass matches
                // the raw form, so either spelling in the text is replaced.
                str = Regex.Replace(str, string.Format(@"(?<!<[^>]*){0}", Regex.Escape(e.Text)), GetEmoticonHtml(e), RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
            }

            return str;
        }

        public virtual string GetEmoticonHtml(ThemeEmoticon e)
        {
            return string.Format(@"<img src=""{0}"" alt=""{1}""/>", ForumTheme.GetEmoticonLink(e), e.Description);
        }

        public virtual string CleanXHtmlTags(string str)
        {
            return cleanXHtmlTagsRegEx.Replace(str, "");
        }

        public virtual string CleanForSearch(string str)
        {
            //remove xhtml tags
            str = this.CleanXHtmlTags(str);

            //replace all non words with spaces
            str = Regex.Replace(str, @"[^\w]", " ", RegexOptions.Multiline | RegexOptions.Compiled);

            //collapse consecutive spaces into single spaces
            return Regex.Replace(str, @" {1,}", @" ", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled).Trim();
        }

        protected string FindLinks(string str) 
        {
            str = " " + str;
            str = Regex.Replace(str, @"(^|[\n ])([\w]+?://[\w\#$%&~/.\-;:=,?@\[\]+]*)", "$1<a href=\"$2\">$2</a>", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
            str = Regex.Replace(str, @"(^|[\n ])((www|ftp)\.[\w\#$%&~/.\-;:=,?@\[\]+]*)", "$1<a href=\"http://$2\">$2</a>", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
            str = Regex.Replace(str, @"(^|[\n ])([a-z0-9&\-_.]+?)@([\w\-]+\.([\w\-\.]+\.)*[\w]+)", "$1<a href=\"mailto:$2@$3\">$2@$3</a>", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
            return str.Substring(1);
        }

        //ugh the bad words here no matter what :)
        public string FilterText(string str, bool allowHtml)
        {
            if (str == null)
            {
                return null;
            }

            //order matters
            str = this.FilterBannedWords(str);

            // Banned words were already replaced above, before any HTML handling, so they are
            // caught in the raw text.
            if (allowHtml)
            {
                str = HtmlCleaner.Filter(str);
            }
            else
            {
                str = this.CleanXHtmlTags(str);
            }

            return str;
        }

        public string FilterRenderTime(string str, bool allowHtml)
        {
            if (allowHtml)
            {
                //order matters
                str = this.ParseEmoticons(str);
                str = (Context.Current.LayoutProvider as ForumTheme).ApplyBBCodes(str); 
                // Links are found after BB codes are applied, and before
                // HtmlCleaner.FilterForNoFollow, so the anchors it creates are in the text that
                // call receives.
                str = this.FindLinks(str);

                str = HtmlCleaner.FilterForNoFollow(str); 
                str = str.Replace("\n", "<br />").Replace("\r", string.Empty);

            }
            else
            {
                // Without HTML, newlines are dropped with no space, so the last word of a line
                // joins the first of the next.
                str = str.Replace("\n", "").Replace("\r", string.Empty);
            }
            return str;
        }
    }
}
