using System.Collections.Generic;

namespace Vulcan
{
    // Licence of an organisation for a product, as the server lists it
    public class License
    {
        public string SerialNumber { get; set; }
        public string Status { get; set; }
        public string ActivationKey { get; set; }
        public string ProductName { get; set; }
        public int ModulesCount { get; set; }
        public List<Module> Modules { get; set; }
    }
}
