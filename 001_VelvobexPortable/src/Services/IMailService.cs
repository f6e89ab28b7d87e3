/*
 * Sends one email, optionally as HTML and with one attachment.
 */
namespace Velvobex.Portable.Services
{
    public interface IMailService
    {
        void SendEmail(Email fromAddress, Email toAddress, string subject, string content, bool isHtml = false, Attachment attachment = null);
    }
}
