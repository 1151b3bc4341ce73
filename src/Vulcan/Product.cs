namespace Vulcan
{
    // Product active for an organisation
    public class Product
    {
        public string Tag { get; set; }
        public string LogoId { get; set; }
    }
}
