/*
 * Inline-editable list of a theme's linked images. The theme comes from the query string on every
 * call, so each operation loads the theme afresh and saves the whole theme after a change. Each
 * row is identified by its image's hash code, and Update and Delete find the image again by
 * comparing that code against the images of the newly loaded theme. Insert and Update refuse a
 * name that another image of the theme already uses, comparing trimmed names without regard to
 * case. Problems are reported through the context's invalid components.
 */
using System;
using System.Collections;
using RalbeTo.UI;
using RalbeTo.Forums.Components.Theme;
using RalbeTo.Core;
using RalbeTo;

namespace RalbeTo.Forums.Admin.UI
{
    /// <summary>
    /// Inline list of the theme's linked images: a name and the address the image is fetched from.
    /// </summary>
    internal class ForumLinkedImagesList : InlineEditListBase
    {        
        private static ListColumnCollection columns = null;

        const int NameColumn = 1;
        const int UriColumn = 2;

        public ForumLinkedImagesList()
            : base()
        {  
        }

        private static void BuildColumnCollection()
        {
            ListColumnCollection built = new ListColumnCollection();
            built.Add(new ListColumn(NameColumn, "Name", "", "30%", typeof(TextListColumnEditor)));
            built.Add(new ListColumn(UriColumn, "Uri", "", "66%", typeof(TextListColumnEditor)));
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
                // Convert.ToInt32 turns a missing query value into 0.
                int themeId = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
                ForumTheme theme = ForumTheme.Load(themeId);
                // Only linked images are listed, though the name checks below scan every image of
                // the theme.
                return theme.Images.GetLinked();
            }
        }

        protected override object GetID(object row)
        {
            // This hash code is the row ID that Update and Delete receive back and cast to int.
            return ((ThemeImage)row).GetHashCode();
        }

        protected override object GetValue(object row, ListColumn column)
        {
            switch (column.ID)
            {
                case NameColumn:
                    return ((ThemeImage)row).Name;
                case UriColumn:
                    return ((ThemeImage)row).Uri;
            }
            return null;
        }

        /// <summary>
        /// Exists only to carry one broken rule, so the validation summary shows the duplicate name
        /// message.
        /// </summary>
        private class DummyComponent : ComponentBase
        {
            public DummyComponent(string name)
            {
                BrokenRules.Assert("NameDup", String.Format("{0} is used by another image", name), true);
            }
        }

        protected override bool Insert(System.Collections.IDictionary values)
        {
            int themeId = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
            ForumTheme theme = ForumTheme.Load(themeId);

            // The new name is trimmed and then matched without regard to case. For example, a new
            // "Logo " clashes with an existing "logo".
            foreach (ThemeImage check in theme.Images)
                if (String.Compare(check.Name, ((string)values[NameColumn]).Trim(), true) == 0)
                {
                    // The message uses the existing image's spelling of the name.
                    RalbeTo.Context.Current.AddInvalidComponent(new DummyComponent(check.Name));
                    return false;
                }

            ThemeImage image = new ThemeImage();
            image.Name = ((string)values[NameColumn]).Trim();
            image.ImageType = ThemeImage.ThemeImageType.Linked;
            // The address is stored as entered, without trimming.
            image.Uri = (string)values[UriColumn];

            // Only an image whose own rules pass is added, and only then is the theme saved.
            // Otherwise the image itself goes to the context so its broken rules are shown.
            if (image.IsValid)
            {
                theme.Images.Add(image);
                theme.Save();
                return true;
            }
            else
                RalbeTo.Context.Current.AddInvalidComponent(image);
            
            return false; 
        }

        protected override bool Update(object id, System.Collections.IDictionary values)
        {
            int themeId = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
            ForumTheme theme = ForumTheme.Load(themeId);
            
            foreach (ThemeImage check in theme.Images)
                if (String.Compare(check.Name, ((string)values[NameColumn]).Trim(), true) == 0 && (int)id != check.GetHashCode())
                {
                    RalbeTo.Context.Current.AddInvalidComponent(new DummyComponent(check.Name));
                    return false;
                }

            // FindImage locates the image by the same hash code that serves as the row ID.
            ThemeImage image = theme.FindImage((int)id);
            image.Name = ((string)values[NameColumn]).Trim();
            image.Uri = (string)values[UriColumn];

            if (image.IsValid)
            {
                theme.Save();
                return true;
            }
            else
                RalbeTo.Context.Current.AddInvalidComponent(image);

            return false;
        }

        protected override void Delete(object id)
        {
            int themeId = Convert.ToInt32(Context.Request[ForumContext.ForumThemeIDQueryStringKey]);
            ForumTheme theme = ForumTheme.Load(themeId);

            // Removes only the first image whose hash matches, then saves the theme whether or not
            // a match was found.
            for (int index = 0; index < theme.Images.Count; index++)
            {
                if ((int)id == theme.Images[index].GetHashCode())
                {
                    theme.Images.RemoveAt(index);
                    break;
                }
            }
            theme.Save();
        }
    }

}
