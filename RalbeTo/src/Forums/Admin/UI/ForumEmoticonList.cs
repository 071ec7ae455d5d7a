/*
 * An inline-edit list of the emoticons of the theme named by the request's query string. It shows
 * the text, the description and a link to each emoticon's image. Every operation loads the theme
 * again, changes its Emoticons collection and saves it. A row is identified by the ThemeEmoticon's
 * GetHashCode, so that value must stay the same across requests. Insert and Update refuse emoticon
 * text that another emoticon already uses, ignoring case, by registering a DummyComponent as
 * invalid.
 */
using System;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Forums.Components.Theme;
using RalbeTo.Core;
using RalbeTo;

namespace RalbeTo.Forums.Admin.UI
{
    internal class ForumEmoticonList : InlineEditListBase
    {        
        private static ListColumnCollection columns = null;

        const int TextColumn = 1;
        const int DescriptionColumn = 2;
        const int ImageColumn = 3;

        public ForumEmoticonList()
            : base()
        {  
        }

        /// <summary>
        /// The three columns take 10%, 30% and 56%, which is 96% of the table.
        /// </summary>
        private static void BuildColumnCollection()
        {
            ListColumnCollection built = new ListColumnCollection();
            built.Add(new ListColumn(TextColumn, "Emoticon", "", "10%", typeof(TextListColumnEditor)));
            built.Add(new ListColumn(DescriptionColumn, "Description", "", "30%", typeof(TextListColumnEditor)));
            built.Add(new ListColumn(ImageColumn, "Image", "", "56%", typeof(ImageListColumnEditor)));
            // Published only once filled, so a concurrent first request never sees it half built.
            columns = built;
        }

        protected override ListColumnCollection Columns
        {
            get 
            {
                if (columns == null)
                    BuildColumnCollection();
                return columns;
            }
        }

        protected override ICollection DataRows
        {
            get 
            {
                // Convert.ToInt32 turns a missing query value into 0. Non-numeric text throws.
                int themeId = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
                ForumTheme theme = ForumTheme.Load(themeId);
                // Returns the theme's whole Emoticons collection, and the list shows every
                // emoticon.
                return theme.Emoticons;
            }
        }

        protected override object GetID(object row)
        {
            // Update and Delete compare this value against the hash codes in a freshly loaded
            // theme.
            return ((ThemeEmoticon)row).GetHashCode();
        }

        protected override object GetValue(object row, ListColumn column)
        {
            switch (column.ID)
            {
                case TextColumn:
                    return ((ThemeEmoticon)row).Text;
                case DescriptionColumn:
                    return ((ThemeEmoticon)row).Description;
                case ImageColumn:
                    return ForumTheme.GetEmoticonLink((ThemeEmoticon)row);
            }
            return null;
        }

        /// <summary>
        /// Carries only a "NameDup" broken rule, so the duplicate-text message goes through the
        /// usual invalid-component reporting.
        /// </summary>
        private class DummyComponent : ComponentBase
        {
            public DummyComponent(string name)
            {
                BrokenRules.Assert("NameDup", String.Format("{0} is used by another emoticon", name), true);
            }
        }

        protected override bool Insert(System.Collections.IDictionary values)
        {
            int themeId = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
            ForumTheme theme = ForumTheme.Load(themeId);

            // Uniqueness is by emoticon text, not description. For example, ":) " trimmed to ":)"
            // matches an existing ":)". The first clash is reported and the insert stops.
            foreach (ThemeEmoticon check in theme.Emoticons)
                if (String.Compare(check.Text, ((string)values[TextColumn]).Trim(), true) == 0)
                {
                    RalbeTo.Context.Current.AddInvalidComponent(new DummyComponent(check.Text));
                    return false;
                }

            // The uploaded bytes are read into a buffer of exactly ContentLength with one Read
            // call.
            byte[] content = new byte[((System.Web.HttpPostedFile)values[ImageColumn]).ContentLength];
            ((System.Web.HttpPostedFile)values[ImageColumn]).InputStream.Read(content, 0, content.Length);            

            ThemeEmoticon emoticon = new ThemeEmoticon();
            emoticon.Text = ((string)values[TextColumn]).Trim();
            emoticon.Description = ((string)values[DescriptionColumn]).Trim();
            emoticon.ContentType = ((System.Web.HttpPostedFile)values[ImageColumn]).ContentType;
            emoticon.Content = content;

            // Only a valid emoticon is added and saved. Otherwise its broken rules are reported.
            if (emoticon.IsValid)
            {
                theme.Emoticons.Add(emoticon);
                theme.Save();
                return true;
            }
            else
                RalbeTo.Context.Current.AddInvalidComponent(emoticon);

            return false;


        }

        protected override bool Update(object id, System.Collections.IDictionary values)
        {
            int themeId = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
            ForumTheme theme = ForumTheme.Load(themeId);
            // The emoticon is looked up before the duplicate check. On a clash it is left
            // unchanged.
            ThemeEmoticon emoticon = theme.FindEmoticon((int)id);

            // The emoticon whose hash code equals the id is skipped, so saving with unchanged text
            // is allowed.
            foreach (ThemeEmoticon check in theme.Emoticons)
                if (String.Compare(check.Text, ((string)values[TextColumn]).Trim(), true) == 0 && check.GetHashCode() != (int)id)
                {
                    RalbeTo.Context.Current.AddInvalidComponent(new DummyComponent(check.Text));
                    return false;
                }

            emoticon.Text = ((string)values[TextColumn]).Trim();
            emoticon.Description = ((string)values[DescriptionColumn]).Trim();

            // With no new file (ContentLength 0), the stored image and content type are kept and
            // only the text and description change.
            if (((System.Web.HttpPostedFile)values[ImageColumn]).ContentLength > 0)
            {
                byte[] content = new byte[((System.Web.HttpPostedFile)values[ImageColumn]).ContentLength];
                ((System.Web.HttpPostedFile)values[ImageColumn]).InputStream.Read(content, 0, content.Length);
                emoticon.ContentType = ((System.Web.HttpPostedFile)values[ImageColumn]).ContentType;
                emoticon.Content = content;
            }

            // On failed validation nothing is saved. The edits live only in this request's copy of
            // the theme.
            if (emoticon.IsValid)
            {
                theme.Save();
                return true;
            }
            else
                RalbeTo.Context.Current.AddInvalidComponent(emoticon);

            return false;
        }

        protected override void Delete(object id)
        {
            int themeId = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
            ForumTheme theme = ForumTheme.Load(themeId);

            // Removes the first emoticon whose hash code matches and stops. The theme is saved
            // whether or not one was removed.
            for (int index = 0; index < theme.Emoticons.Count; index++)
            {
                if ((int)id == theme.Emoticons[index].GetHashCode())
                {
                    theme.Emoticons.RemoveAt(index);
                    break;
                }
            }
            theme.Save();
        }
    }

}
