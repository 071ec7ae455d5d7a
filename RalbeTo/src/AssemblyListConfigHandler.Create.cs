namespace RalbeTo {
    using System.Collections;
    using System.Reflection;
    using System.Xml;

    public partial class AssemblyListConfigHandler {
        /// <summary>
        /// Reads a section of &lt;add assembly="..."/&gt; entries and returns the assemblies they
        /// name, loaded, in the order given.
        /// </summary>
        public object Create(object parent, object configContext, XmlNode section) {
            ArrayList assemblies = new ArrayList();
            foreach (XmlNode node in section.ChildNodes) {
                if (node.NodeType == XmlNodeType.Element && node.Name == "add" && node.Attributes["assembly"] != null) {
                    assemblies.Add(Assembly.Load(node.Attributes["assembly"].Value));
                }
            }
            return (Assembly[])assemblies.ToArray(typeof(Assembly));
        }
    }
}
