/*
 * Looks up localized strings in the resources tied to InternalRM, creating the ResourceManager on
 * first use. A missing key returns the key itself, and the params overload formats the looked-up
 * text with its arguments.
 */
namespace RalbeTo.Forums.Components
{
    using System.Resources;

    internal class InternalRM
    {
        static ResourceManager _rm = null;

        private InternalRM()
        {
        }

        static ResourceManager GetRM()
        {
            if (_rm == null)
                _rm = new ResourceManager(typeof(InternalRM));

            return _rm;
        }

        public static string GetString(string key, params object[] args)
        {
            return string.Format(GetString(key), args);
        }

        public static string GetString(string key)
        {
            string value = GetRM().GetString(key);
            if (value == null)
                return key;
            else
                return value;
        }
    }
}
