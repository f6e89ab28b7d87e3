/*
 * Maps a connection name to its connection string through one lookup method.
 */
namespace Velvobex.Portable.Database
{
    public interface IConnectionStringProvider
    {
        string GetConnectionString(string name);
    }
}
