/*
 * Declares database upgrade checks and actions: emptiness and upgrade tests, generating and
 * checking an upgrade code, running or scripting the upgrade, and fetching DatabaseScripts.
 */
using Velvobex.Portable.Models;
using System;

namespace Velvobex.Portable.Repositories
{
    public interface IDatabaseRepository
    {
        bool DatabaseIsEmpty();

        bool DatabaseRequiresUpgrade();

        void GenerateUpgradeCode();

        bool CheckUpgradeCode(string code);

        /// <summary>
        /// Returns a string and adds a nullable customer id to the parameters that GetUpgradeScript
        /// takes.
        /// </summary>
        string UpgradeDatabase(string godPassword, bool updateReports, Guid? customerId);

        string GetUpgradeScript(string godPassword, bool updateReports);

        DatabaseScripts GetScripts();
    }
}
