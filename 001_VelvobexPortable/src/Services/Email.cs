/*
 * Pairs an email address with an optional display name, which stays null unless given.
 */
namespace Velvobex.Portable.Services
{
    public class Email
    {
        public Email(string emailAddress, string name = null)
        {
            EmailAddress = emailAddress;
            Name = name;
        }

        public string EmailAddress { get; set; }
        public string Name { get; set; }
    }
}
