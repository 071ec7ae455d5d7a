/*
 * Installs the forums. Execute points the shared Settings at the target database, runs the
 * database deployment, then seeds settings, permissions, roles, forum permissions, users,
 * profiles, and banned words and extensions in a fixed order. Five of these steps read an XML file
 * embedded in this assembly, named by this class's namespace plus a file name, and hand it to an
 * import method. The Installing flag and the database variables on Settings.Current are set for
 * the run and cleared in a finally block, whether the steps succeed or throw.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using RalbeTo.Components.PersistanceLayer;
using RalbeTo.Components.Deployment;
using RalbeTo.Components.Theme;
using RalbeTo.Forums.Components;
using RalbeTo.Security;

namespace RalbeTo.Forums.Deployment
{
    public class ForumsDeployment : DeploymentBase
    {
        public ForumsDeployment()
        {
        }

        public override void Execute(DeploymentContext c)
        {
            // A context of any other type yields null here, and InitializeDBVariables then fails
            // on its first member access; the finally block still runs.
            ForumsDeploymentContext context = c as ForumsDeploymentContext;

            try
            {
                Settings.Current.Installing = true;
                InitializeDBVariables(context);

                // The database deployment runs before every step that stores data.
                CreateDB(context);
                SaveSettings(context);
                RalbeTo.Security.Permission.Sync();
                SaveRoles(context);
                SaveDefaultForumPermissions(context);
                SaveDefaultUsers(context);
                SaveDefaultProfiles(context);
                // Banned words are opt-in through the context flag, which defaults to false, while
                // banned extensions are imported on every run that gets this far.
                if (context.InstallDefaultBannedWords)
                    SaveBannedWords(context);
                SaveBannedExtensions(context);
                Emails.Sync();

            }
            catch
            {
                throw;
            }
            finally
            {
                // This runs on failure too, so Settings.Current is left without the install-time
                // table format and connection, and with Installing off.
                ClearDBVariables();
                Settings.Current.Installing = false;
            }
        }

        private void SaveDefaultForumPermissions(ForumsDeploymentContext context)
        {
            // The resource name is the namespace plus the file name, here
            // RalbeTo.Forums.Deployment.ForumPermissions.xml.
            using (Stream s = typeof(ForumsDeployment).Assembly.GetManifestResourceStream(
                String.Format("{0}.ForumPermissions.xml", typeof(ForumsDeployment).Namespace)))
            {
                try
                {
                    ForumPermission.ImportDefault(s);
                }
                catch
                {
                    // Any exception from the import surfaces only as this message.
                    throw new Exception("Error creating default forum permissions.");
                }
            }
        }

        private void SaveRoles(ForumsDeploymentContext context)
        {
            using (Stream s = typeof(ForumsDeployment).Assembly.GetManifestResourceStream(
                String.Format("{0}.Roles.xml", typeof(ForumsDeployment).Namespace)))
            {
                // ImportAll reports failure by returning false, which becomes this exception;
                // exceptions it throws itself pass through unchanged.
                if (!Role.ImportAll(s))
                    throw new Exception("Error creating default roles.");
            }
        }

        private void SaveDefaultUsers(ForumsDeploymentContext context)
        {
            try
            {
                Template t = null;

                using (Stream s = typeof(ForumsDeployment).Assembly.GetManifestResourceStream(
                    String.Format("{0}.DefaultUsers.xml", typeof(ForumsDeployment).Namespace)))
                {
                    using (StreamReader reader = new StreamReader(s))
                    {
                        // The whole resource text becomes the template that the four values below
                        // are applied to.
                        t = new Template(reader.ReadToEnd());
                    }
                }

                IDictionary d = new ListDictionary();
                // Values are trimmed and escaped for XML before substitution; a null value here
                // throws and ends up as the generic error below.
                d["AdminUsername"] = PrepareForDefaultParam(context.RootUsername);
                d["AdminPassword"] = PrepareForDefaultParam(context.RootPassword);
                d["AdminEmail"] = PrepareForDefaultParam(context.RootEmail);
                d["GuestUsername"] = PrepareForDefaultParam(context.GuestUsername);
                string final = t.Apply(d);
                using (StringReader reader = new StringReader(final))
                {
                    User.ImportDefaultUsers(reader);
                }
            }
            catch
            {
                throw new Exception("Error creating default users.");
            }
        }

        private void SaveDefaultProfiles(ForumsDeploymentContext context)
        {
            try
            {
                int records;
                // Profiles are loaded only for the users returned by this one paged query with
                // arguments 0 and 10; the record count is not used.
                User.UserCollection users = User.GetPagedList(0, 10, out records);

                foreach (User.ReadOnlyUser u in users)
                {
                    // The returned profile is discarded; the call is made only for its effect.
                    UserProfile.LoadForUser(u.ID);
                }
            }
            catch
            {
                throw new Exception("Error creating default users.");
            }
        }

        private string PrepareForDefaultParam(string param)
        {
            // Trims first, then escapes XML special characters, so " a<b " becomes "a&lt;b".
            return System.Security.SecurityElement.Escape(param.Trim());
        }

        private void SaveBannedExtensions(ForumsDeploymentContext context)
        {
            using (Stream s = typeof(ForumsDeployment).Assembly.GetManifestResourceStream(
                String.Format("{0}.BannedExtensions.xml", typeof(ForumsDeployment).Namespace)))
            {
                if (!BannedExtension.Import(s))
                    throw new Exception("Error creating default banned file extensions.");
            }
        }

        private void SaveBannedWords(ForumsDeploymentContext context)
        {
            using (Stream s = typeof(ForumsDeployment).Assembly.GetManifestResourceStream(
                String.Format("{0}.BannedWords.xml", typeof(ForumsDeployment).Namespace)))
            {
                if (!BannedWord.ImportAll(s, true))
                    throw new Exception("Error creating default banned words list.");
            }
        }

        private void SaveSettings(ForumsDeploymentContext context)
        {
            Settings.Current.SetValue(Core.Settings.CoreSettingsProvider.LicenseKey, context.LicenseKey);
            // The install date is stored as the decimal string of DateTime.UtcNow.Ticks, a count
            // of 100-nanosecond intervals since DateTime.MinValue.
            Settings.Current.SetValue(Core.Settings.CoreSettingsProvider.InstallDateKey, DateTime.UtcNow.Ticks.ToString());
        }

        private void CreateDB(ForumsDeploymentContext context)
        {
            DBDeployment dbDeployment = new DBDeployment();
            dbDeployment.Execute(context);
        }

        private void ClearDBVariables()
        {
            Settings.Current.ClearTableNameFormat();
            Settings.Current.ClearDBConnection();
        }

        private void InitializeDBVariables(ForumsDeploymentContext context)
        {
            Settings.Current.SetTableNameFormat(context.DBTableFormat);
            Settings.Current.SetDBConnection(context.DBConnection);
        }
    }
}
