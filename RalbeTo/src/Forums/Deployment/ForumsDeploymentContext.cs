/*
 * Deployment context with one extra switch, InstallDefaultBannedWords, which makes
 * ForumsDeployment import the banned words list; it is off by default.
 */
using RalbeTo.Components.Deployment;

namespace RalbeTo.Forums.Deployment
{
    public class ForumsDeploymentContext : DeploymentContext
    {
        private bool _installDefaultBannedWords = false;

        public ForumsDeploymentContext()
        {

        }

        public bool InstallDefaultBannedWords
        {
            get { return _installDefaultBannedWords; }
            set { _installDefaultBannedWords = value; }
        }
    }
}
