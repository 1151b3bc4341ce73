namespace Vulcan
{
    // Module enabled by a licence
    public class Module
    {
        public string Tag { get; set; }
        public string Name { get; set; }
    }
}
