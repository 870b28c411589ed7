/*
 * Plain data holder for an activating user's name, email and company.
 */
namespace BrimerelFisher.Licensing
{
    internal class ActivatingUserInfo
    {
        public string Name { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
    }
}
