/*
 * Loads translations from the database, using a database factory resolved from the static
 * bootstrapper container. Rows from velvobex_Translation are passed to PopulateTranslations in the
 * base class.
 */
using System.Linq;
using Autofac;
using Velvobex.Portable.Database;
using Velvobex.Portable.Exceptions;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Models;
using Velvobex.Portable.Query;

namespace Velvobex.Portable.Model.Repositories
{
    public class TranslationRepository : TranslationRepositoryBase
    {
        protected override void LoadTranslations()
        {
            var factory = Bootstrapper.Container.Resolve<IDatabaseFactory>();

            IEntityConnection connection;
            try
            {
                connection = factory.GetConnection();
            }
            catch (DatabaseConnectionDisabledException)
            {
                return;
            }
            using (connection)
            {
                // The check is made on velvobex_TranslationRaw, although the rows are read from
                // velvobex_Translation.
                if (!connection.TableExists("velvobex_TranslationRaw"))
                {
                    return;
                }

                var selectQuery = DBQuery.SelectAll("velvobex_Translation").From("velvobex_Translation");

                var translationItems = connection.ExecuteEntities<Translation>(selectQuery).ToList();

                PopulateTranslations(translationItems);

            }
        }
    }
}
