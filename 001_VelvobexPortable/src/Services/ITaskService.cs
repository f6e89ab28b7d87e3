/*
 * Declares placing a telephone call to a named contact's number.
 */
namespace Velvobex.Portable.Services
{
    public interface ITaskService
    {
        void MakeTelephoneCall(string name, string phoneNumber);
    }
}
