namespace Vulcan
{
    // Organisation of the signed-in user, as the server lists it
    public class Organization
    {
        public string OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public string Color { get; set; }
        public string LogoId { get; set; }
    }
}
