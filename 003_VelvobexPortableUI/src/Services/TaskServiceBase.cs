/*
 * Abstract base that leaves telephone calls, by name and number, to platform subclasses.
 */
using Velvobex.Portable.Services;

namespace Velvobex.Portable.UI.Services
{
    public abstract class TaskServiceBase : ITaskService
    {
        public abstract void MakeTelephoneCall(string name, string phoneNumber);
    }
}
