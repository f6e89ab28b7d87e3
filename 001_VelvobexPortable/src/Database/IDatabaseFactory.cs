/*
 * Contract for getting entity connections, by default or from a given connection string, with
 * reset and folder members.
 */
namespace Velvobex.Portable.Database
{
    public interface IDatabaseFactory
    {
        void PreventConnectionCreation(bool set);

        IEntityConnection GetConnection();

        IEntityConnection GetSqlConnection(string connectionString);

        void Reset();

        void ResetPool();

        string DatabaseFolder();
    }
}
