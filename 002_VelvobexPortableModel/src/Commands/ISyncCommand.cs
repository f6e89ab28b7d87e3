/*
 * Contract for a command that runs from one string of data through Execute and returns nothing.
 */
namespace Velvobex.Portable.Model.Commands
{
    public interface ISyncCommand
    {
        void Execute(string data);
    }
}
