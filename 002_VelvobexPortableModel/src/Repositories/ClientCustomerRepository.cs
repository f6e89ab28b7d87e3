/*
 * Reads customer-level settings from the velvobex_Customer table: the feature configuration, the
 * self-registration flag and the stored logo. Each method opens and disposes its own connection.
 * The first two pass their select through the injected repository context, which decides any
 * customer or user filtering.
 */
using Velvobex.Portable.Database;
using Velvobex.Portable.Models;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using System;
using System.Linq;

namespace Velvobex.Portable.Model.Repositories
{
    public class ClientCustomerRepository : IClientCustomerRepository
    {
        private readonly IDatabaseFactory _databaseFactory;
        private readonly IRepositoryContext _context;

        public ClientCustomerRepository(IDatabaseFactory databaseFactory, IRepositoryContext context)
        {
            _databaseFactory = databaseFactory;
            _context = context;
        }

        public FeatureConfig GetCustomerConfig(Guid? customerId)
        {
            using (IEntityConnection conn = _databaseFactory.GetConnection())
            {
                DBSelectQuery query = DBQuery.SelectAll("velvobex_Customer").From("velvobex_Customer");

                if (customerId.HasValue)
                {
                    _context.ApplyCustomerOnly(query, "velvobex_Customer", customerId.Value);
                }
                else
                {
                    query = _context.Apply(query, "velvobex_Customer");
                }

                var customers = conn.ExecuteEntities<Entity>(query);

                // When no customer matches, the method returns null rather than a default
                // configuration, so callers must handle a null result.
                if (customers.Count == 0)
                {
                    return null;
                }

                // If several rows match, only the first row's Features JSON is parsed.
                return FeatureConfig.FromJson(customers[0]["Features"].ToString());
            }
        }

        /// <summary>
        /// Only one customer per domain.
        /// </summary>
        public bool RegistrationEnabled()
        {
            using (IEntityConnection conn = _databaseFactory.GetConnection())
            {
                var customers = conn.ExecuteEntities<Customer>(_context.Apply(DBQuery.SelectAll("velvobex_Customer").From("velvobex_Customer"), "velvobex_Customer"));
                // No rows gives false, and exactly one row gives its UserSelfRegistration flag.
                // Two or more rows make Single throw InvalidOperationException.
                return customers.Any() && customers.Single().UserSelfRegistration;
            }
        }

        public byte[] GetCustomerLogo(Guid customerId)
        {
            using (IEntityConnection conn = _databaseFactory.GetConnection())
            {
                // Returns the Logo column of the row whose CustomerId equals the argument.
                return conn.ExecuteScalar<byte[]>("SELECT [Logo] FROM [velvobex_Customer] WHERE [CustomerId] = @p1", customerId);
            }
        }
    }
}
