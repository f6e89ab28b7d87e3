/*
 * Reads and writes roles and user-role links in the velvobex_Role and velvobex_UserRole tables,
 * opening a fresh connection from the injected factory for each public call. A role is either
 * owned by one customer or shared, with a NULL CustomerId; lookups accept both, while updates and
 * deletes match only the customer's own rows. The public batch methods wrap one transaction around
 * private overloads of the same name that take the open connection. Listing methods hide the two
 * admin role names and, for a logged-in user holding the Scoped User role, add SQL that narrows
 * the results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Velvobex.Portable;
using Velvobex.Portable.Database;
using Velvobex.Portable.Models;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;

namespace Velvobex.Portable.Model.Repositories
{
    /// <summary>Role database access level</summary>
	public class RoleRepository : IRoleRepository
	{
        /// <summary>
        /// Source of connections; each method disposes the connection it takes before returning.
        /// </summary>
        private readonly IDatabaseFactory databaseFactory;

        /// <summary>Role database access level</summary>
		public RoleRepository(IDatabaseFactory databaseFactory)
		{
            this.databaseFactory = databaseFactory;
		}

        /// <summary>
        /// Role names exactly as stored in the Name column; the queries below compare against these
        /// strings, so changing a value changes which rows match.
        /// </summary>
        public const string VelvobexAdminRoleName = "GodMode";
        public const string PartnerAdminRoleName = "KingMode";
        public const string WebClientRoleName = "Web Client";
        public const string DeviceManagerRoleName = "Device Manager";
        public const string UserManagerRoleName = "User Manager";
        public const string ScopedUserRoleName = "Scoped User";
        public const string RoleManagerRoleName = "Role Manager";
        public const string DataGroupManagerRoleName = "Data Group Manager";
        public const string AdministratorRoleName = "Administrator";
        public const string APIRole = "API";
        public const string BillingRole = "Billing";
        public const string ReportDesignerRoleName = "Report Designer";
        public const string BookingsRoleName = "Bookings";
        public const string SubcontractorRoleName = "Subcontractor";

        public const string InsightRoleName = "Insight";
        public const string DataAdministratorRoleName = "Data Administrator";
        public const string InsightSupervisorRoleName = "Insight Supervisor";
        public const string InsightWebReadOnlyOverviewRoleName = "Insight Read Only Overview";
        public const string InsightWebSurveyRoleName = "Insight Web Surveys";
        public const string InsightCreateSurveyRoleName = "Insight Create Surveys";
        public const string InsightEditBuildingsRoleName = "Insight Edit Buildings";
        public const string InsightEditProjectsRoleName = "Insight Edit Projects";

        public const string ServiceMasterRoleName = "ServiceMaster";


        public const string SelfServiceWorkOrderRoleName = "Self Service Work Orders";


        public const string AssetInspectorRoleName = "Asset Inspector";
        public const string AssetEditBuildingsRoleName = "Asset Edit Buildings";
        public const string AssetMaintenanceRoleName = "Asset Maintenance";

        public const string AssetPrimaryContractorRoleName = "Asset Authorisation Primary Contractor";
        public const string AssetMaintenanceContractorRoleName = "Asset Authorisation Maintenance Contractor";
        public const string AssetTechnicalAuditRoleName = "Asset Authorisation Technical Auditor";
        public const string AssetDataCollectorRoleName = "Asset Authorisation Data Collector";

        public const string AssetDecommissionRoleName = "Asset Decommission";

        public const string AssetHierarchyRoleName = "Asset Hierarchy";
        public const string SiteLogRoleName = "Site Log";
        public const string TimexRoleName = "Time Tracker";
        public const string FabricSurveyRoleName = "Fabric Survey";
        public const string LocationEditorRoleName = "Location Editor";
        public const string RequestAssetsRoleName = "Request Assets";
        public const string SurveyDesignerRoleName = "Survey Designer";

        public const string AssetQaRoleName = "Asset Quality Assurance";
        public const string AssetDocumentEditorRoleName = "Asset Documents";
        public const string AssetReportsName = "Asset Reports";
        public const string AssetWebViewSurveysRoleName = "Asset Web View Audits";
        public const string AssetWebEditSurveysRoleName = "Asset Web Edit Audits";
        public const string AssetWebSurveySupervisorRoleName = "Asset Web Audit Supervisor";

        public const string AssetValidationRoleName = "Asset Validation";

        public const string ExpensesRoleName = "Work Order Expenses";
        public const string StockRoleName = "Stock";
        public const string StockAuditRoleName = "Stock Audit";
        public const string AssignTasksRoleName = "Assign Work Orders";
        public const string UnassignTasksRoleName = "Unassign Work Orders";
        public const string RequestTasksRoleName = "Request Work Orders";
        public const string TimeRecordEditRoleName = "Edit Time Records";
        public const string DealerRoleName = "ServiceMaster Deny Work Order Completion";
        public const string DenyCreateTasksRoleName = "ServiceMaster Deny Work Order Creation";
        public const string DataImportRoleName = "Data Import";
        public const string DiaryPlannerRoleName = "Diary Planner";
        public const string DeviceTrackerRoleName = "Device Tracker";
        public const string AbortJobRoleName = "Abort Jobs";

        /// <summary>
        /// Lists the seven Time Tracker web role names declared below; the forward references
        /// compile because every entry is a constant.
        /// </summary>
        public static string[] TimexRoles =  new[]
        {
            TimexWebAdminRoleName,TimexWebExpenseAuthoriserRoleName,
            TimexWebExpensesRoleName,
            TimexWebPayrollRoleName,
            TimexWebPostRoleName,
            TimexWebTimeSheetAuthoriserRoleName,
            TimexWebTimeSheetsRoleName
        };

        public const string TimexWebTimeSheetsRoleName = "Time Tracker TimeSheets";
        public const string TimexWebExpensesRoleName = "Time Tracker Expenses";
        public const string TimexWebPostRoleName = "Time Tracker Post Expenses and TimeSheets";
        public const string TimexWebPayrollRoleName = "Time Tracker Payroll";
        public const string TimexWebAdminRoleName = "Time Tracker Administrator";
        public const string TimexWebTimeSheetAuthoriserRoleName = "Time Tracker Authorise Time Sheets";
        public const string TimexWebExpenseAuthoriserRoleName = "Time Tracker Authorise Expenses";
        public const string DenyMobileClientRoleName = "Deny Mobile Client";

        public const string ScopedUserFilter = "AND u.[UserId] IN (SELECT [UserId] FROM [velvobex_UserGroupUser] WHERE [UserGroupId] IN (SELECT ugu.[UserGroupId] FROM [velvobex_UserGroupUser] ugu INNER JOIN [velvobex_UserGroup] ug ON ug.[UserGroupId] = ugu.[UserGroupId] AND ISNULL(ug.[Scoped],0) = 1 WHERE ugu.[UserId] = @p5)) AND u.[UserId] <> @p5";

        /// <summary>
        /// Finds a role by id among the customer's own and shared roles; SingleOrDefault returns
        /// null when none matches.
        /// </summary>
        public Role GetRole(Guid customerId, Guid roleId)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                return connection.ExecuteEntities<Role>(new DBCommand("SELECT * FROM [velvobex_Role] WHERE [RoleId] = @roleId AND ([CustomerId] = @customerId OR [CustomerId] IS NULL)", new { roleId, customerId })).SingleOrDefault();
            }
        }

        /// <summary>
        /// Same lookup by name. If a customer role and a shared role have the same name, two rows
        /// match and SingleOrDefault throws.
        /// </summary>
        public Role GetRole(Guid customerId, string roleName)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                return connection.ExecuteEntities<Role>(new DBCommand("SELECT * FROM [velvobex_Role] WHERE [Name] = @name AND ([CustomerId] = @customerId OR [CustomerId] IS NULL)", new { name = roleName, customerId })).SingleOrDefault();
            }
        }

        public IEnumerable<Role> GetAllRoles(Guid customerId, User loggedInUser)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                var additionalClause = "";
                // A scoped user sees only the roles they hold, minus the Scoped User role itself.
                if (loggedInUser !=null && loggedInUser.HasRole(ScopedUserRoleName))
                {
                    additionalClause = "AND [RoleId] IN (SELECT [RoleId] FROM [velvobex_UserRole] WHERE [UserId] = @p4) AND [Name] <> @p5";
                }

                // Arguments bind in order as @p1 to @p5: the customer id, the two admin role
                // names, the user's id and the Scoped User role name. @p4 and @p5 are referenced
                // only when the scoped clause is appended.
                List<Role>roles =  connection.ExecuteEntities<Role>(new DBCommand("SELECT * FROM [velvobex_Role] WHERE ([CustomerId] = @p1 OR [CustomerId] IS NULL) AND [Name] not in (@p2, @p3) " + additionalClause + " ORDER BY [Name] ASC", customerId, VelvobexAdminRoleName, PartnerAdminRoleName, loggedInUser?.UserId, ScopedUserRoleName)).ToList();
                // With no logged-in user, or one who is neither Administrator nor either admin
                // kind, the Administrator, Report Designer and Data Import roles are removed after
                // the query. For example, a scoped user holding Stock and Administrator keeps
                // both, while one holding Stock and Data Import gets only Stock.
                if (loggedInUser == null || (!loggedInUser.HasRole(AdministratorRoleName) && !loggedInUser.IsVelvobexAdmin && !loggedInUser.IsPartnerAdmin))
                {
                    roles =  roles.Where(role=>role.Name != AdministratorRoleName && role.Name != ReportDesignerRoleName && role.Name != DataImportRoleName).ToList();
                }

                return roles;
            }
        }

        public IEnumerable<Role> GetNonSystemRoles(Guid customerId)
		{
            using(var connection = databaseFactory.GetConnection())
            {
                return connection.ExecuteEntities<Role>(new DBCommand("SELECT * FROM [velvobex_Role] WHERE [IsSystem] != 1 AND [CustomerId] = @p1 ORDER BY [Name] ASC", customerId));
            }
		}

        /// <summary>
        /// Collects system role names across every customer, one entry per distinct name; ToList
        /// reads the rows before the connection is disposed.
        /// </summary>
        public IEnumerable<string> GetReservedRoleNames()
        {
            using(var connection = databaseFactory.GetConnection())
            {
                return connection.ExecuteEntities(new DBCommand("SELECT distinct [Name] FROM [velvobex_Role] WHERE [IsSystem] = 1")).Select(e=>((EntityStub)e)["Name"].ToString()).ToList();
            }
        }

        /// <summary>
        /// Each role is removed through the private overload, inside one transaction on one
        /// connection; that overload skips system roles in the list.
        /// </summary>
        public void DeleteRoles(Guid customerId, IEnumerable<Role> roles)
        {
            using(var connection = databaseFactory.GetConnection())
            {
                connection.ExecuteInTransaction(c =>
                {
                    foreach (var role in roles)
                    {
                        this.DeleteRoles(c, customerId, role);
                    }
                });
            }
        }

		/// <summary>
		/// Changes the name and description of every role in the list within one transaction,
		/// through the private overload.
		/// </summary>
		public void UpdateRoles(Guid customerId, IEnumerable<Role> roles)
		{
			using (var connection = databaseFactory.GetConnection())
			{
				connection.ExecuteInTransaction(c =>
				{
					foreach (var role in roles)
					{
						this.UpdateRoles(c,customerId, role);
					}
				});
			}
		}

		/// <summary>
		/// Inserts every role within one transaction; a role with an empty id gets a new one,
		/// written back onto the passed object.
		/// </summary>
		public void CreateRoles(Guid customerId,IEnumerable<Role> roles)
		{
			using (var connection = databaseFactory.GetConnection())
			{
				connection.ExecuteInTransaction(c =>
				{
					foreach (var role in roles)
					{
						this.CreateRoles(c,customerId, role);
					}
				});
			}
		}

		public void CreateSystemRole(Guid customerId, Role role)
		{
			using (var connection = databaseFactory.GetConnection())
			{
				connection.Execute(new DBCommand("INSERT INTO [velvobex_Role] ([RoleId],[Name],[Description],[CustomerId],[IsSystem]) VALUES (@RoleId, @Name, @Description, @p1, 1)", role,customerId));
			}
		}

        /// <summary>
        /// Removes the user links before the role row, so no velvobex_UserRole row is left pointing
        /// at it. The link delete matches on role id alone; the role delete also requires IsSystem
        /// = 1 and this customer.
        /// </summary>
        public void DeleteSystemRole(Guid customerId, Guid roleId)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                connection.Execute(new DBCommand("DELETE FROM [velvobex_UserRole] WHERE [RoleId] = @p1", roleId));
                connection.Execute(new DBCommand("DELETE FROM [velvobex_Role] WHERE [RoleId] = @p1 AND [IsSystem] = 1 AND [CustomerId] = @p2", roleId,customerId));
            }
        }

		/// <summary>
		/// Clears SurveyTemplate [__Group] references to the role, then its user links, then the
		/// role itself, so nothing still points at the removed id. The IsSystem = 0 and customer
		/// conditions leave shared and system rows untouched.
		/// </summary>
		private void DeleteRoles(IEntityConnection connection,Guid customerId,Role role)
		{
			if (!role.IsSystem)
			{
			    connection.Execute(new DBCommand("UPDATE [SurveyTemplate] SET [__Group] = NULL WHERE [__Group] = @RoleId",role));
				connection.Execute(new DBCommand("DELETE FROM [velvobex_UserRole] WHERE [RoleId] = @RoleId", role));
				connection.Execute(new DBCommand("DELETE FROM [velvobex_Role] WHERE [RoleId] = @RoleId AND [IsSystem] = 0 AND [CustomerId] = @p1", role,customerId));
			}
		}

		/// <summary>
		/// Writes only Name and Description; the customer condition means a shared role with a NULL
		/// CustomerId never matches here.
		/// </summary>
		private void UpdateRoles(IEntityConnection connection,Guid customerId,Role role)
		{
			connection.Execute(new DBCommand("UPDATE [velvobex_Role] SET [Name] = @Name, [Description] = @Description WHERE [RoleId] = @RoleId AND [CustomerId] = @p1", role,customerId));
		}

		private void CreateRoles(IEntityConnection connection,Guid customerId,Role role)
		{
			// Sets the id on the caller's role object, so the caller can read the new id after the
			// batch returns.
			if (role.RoleId == Guid.Empty) role.RoleId = Guid.NewGuid();
			connection.Execute(new DBCommand("INSERT INTO [velvobex_Role] ([RoleId],[Name],[Description],[CustomerId]) VALUES (@RoleId, @Name, @Description, @p1)", role,customerId));
		}

		/// <summary>
		/// Lists the customer's live users who lack the role and hold neither admin role, ordered
		/// by name; the correlated COUNT subquery excludes the admin holders.
		/// </summary>
		public IEnumerable<User>GetUnassignedUsers(Guid customerId,User loggedInUser,Guid roleId)
		{
		    var additionalClause = "";
		    if (loggedInUser != null && loggedInUser.HasRole(ScopedUserRoleName))
		    {
		        additionalClause = ScopedUserFilter;
		    }

            using (var connection = databaseFactory.GetConnection())
			{
				return connection.ExecuteEntities<User>(new DBCommand("SELECT u.* FROM [velvobex_User] u WHERE u.[UserId] NOT IN (SELECT [UserId] FROM [velvobex_UserRole] WHERE [RoleId] = @p1) AND u.[CustomerId] = @p2 AND u.[Deleted] IS NULL AND (SELECT COUNT(*) FROM [velvobex_UserRole] ur INNER JOIN [velvobex_Role] r ON r.[RoleId] = ur.[RoleId] AND u.[UserId] = ur.[UserId] WHERE r.[Name] in (@p3, @p4)) = 0 " + additionalClause + " ORDER BY u.[Name]", roleId, customerId, VelvobexAdminRoleName, PartnerAdminRoleName, loggedInUser?.UserId));
			}
		}

        /// <summary>
        /// Mirrors GetUnassignedUsers with IN instead of NOT IN: it returns the customer's live,
        /// non-admin users who hold the role, narrowed by ScopedUserFilter for a scoped caller.
        /// </summary>
        public IEnumerable<User> GetAssignedUsers(Guid customerId, User loggedInUser, Guid roleId)
        {
            var additionalClause = "";
            if (loggedInUser != null && loggedInUser.HasRole(ScopedUserRoleName))
            {
                additionalClause = ScopedUserFilter;
            }

            using (var connection = databaseFactory.GetConnection())
            {
                return connection.ExecuteEntities<User>(new DBCommand("SELECT u.* FROM [velvobex_User] u WHERE u.[UserId] IN (SELECT [UserId] FROM [velvobex_UserRole] WHERE [RoleId] = @p1) AND u.[CustomerId] = @p2 AND u.[Deleted] IS NULL AND (SELECT COUNT(*) FROM [velvobex_UserRole] ur INNER JOIN [velvobex_Role] r ON r.[RoleId] = ur.[RoleId] AND u.[UserId] = ur.[UserId] WHERE r.[Name] in (@p3, @p4)) = 0 " + additionalClause + " ORDER BY u.[Name]", roleId, customerId,VelvobexAdminRoleName,PartnerAdminRoleName,loggedInUser?.UserId));
            }
        }

        /// <summary>
        /// Deletes the link row for this role and user; if none exists, the delete affects nothing.
        /// </summary>
        public void UnassignUser(Guid customerId, Guid roleId, Guid userId)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                connection.Execute(new DBCommand("DELETE FROM [velvobex_UserRole] WHERE [RoleId] = @p1 AND [UserId] = @p2", roleId, userId));
            }
        }

        /// <summary>
        /// Inserts the link only when the count finds none, so assigning a role the user already
        /// holds leaves a single row.
        /// </summary>
        public void AssignUser(Guid customerId, Guid roleId, Guid userId)
        {
            using (var connection = databaseFactory.GetConnection())
            {
                if (connection.ExecuteScalar<int>(new DBCommand("SELECT COUNT(*) FROM [velvobex_UserRole] WHERE [RoleId] = @p1 AND [UserId] = @p2", roleId, userId)) == 0)
                {
                    connection.Execute(new DBCommand("INSERT INTO [velvobex_UserRole] ([RoleId],[UserId]) VALUES (@p1,@p2)", roleId, userId));
                }
            }
        }
    }
}
