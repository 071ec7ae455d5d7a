/*
 * Configuration section handler; the configuration system creates it through this parameterless
 * constructor.
 */
namespace RalbeTo {
    using System.Configuration;


    public partial class AssemblyListConfigHandler : IConfigurationSectionHandler {
        public AssemblyListConfigHandler() {}
    }
}
