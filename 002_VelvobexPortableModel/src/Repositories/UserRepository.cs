/*
 * Reads users from velvobex_User by id, by name, by customer and name, by role and password, or by
 * a device's auto-login link. The optional columns Deleted, Disabled and TwoFactorSecret are added
 * only when the schema service reports them. Most lookups return null unless exactly one row
 * matches. PopulateUserRolesAndGroups then fills in the user's roles and groups with two more
 * queries on its own connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velvobex.Portable.Database;
using Velvobex.Portable.Model.Helpers;
using Velvobex.Portable.Models;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;

namespace Velvobex.Portable.Model.Repositories
{
    public class UserRepository : IUserRepository
    {
        protected readonly IDatabaseFactory _databaseFactory;
        private readonly ISchemaService _schemaService;

        public UserRepository(IDatabaseFactory databaseFactory, ISchemaService schemaService)
        {
            _databaseFactory = databaseFactory;
            _schemaService = schemaService;
        }

        /// <summary>
        /// Returns null for no match or for duplicates. Otherwise it returns the user with roles
        /// and groups filled in.
        /// </summary>
        public User FindUserByUserId(Guid userId)
        {
            var query = UserQuery
                .Where(DBField.Field("velvobex_User", "UserId"), Compare.Equal, DBParam.ParamWithValue(userId));


            using (var connection = _databaseFactory.GetConnection())
            {
                var users = connection.ExecuteEntities<User>(query);

                if (users.Count == 1)
                {
                    return PopulateUserRolesAndGroups(users.FirstOrDefault());
                }
            }

            return null;
        }

        /// <summary>
        /// The name is not limited to a customer, so the same name under two customers returns
        /// null.
        /// </summary>
        public User GetUserByName(string userName)
        {
            var query = UserQuery
                .Where("velvobex_User", "Name", Compare.Equal, DBParam.ParamWithValue(userName));

            using (var connection = _databaseFactory.GetConnection())
            {
                var users = connection.ExecuteEntities<User>(query);

                if (users.Count == 1)
                {
                    return PopulateUserRolesAndGroups(users.FirstOrDefault());
                }
            }

            return null;
        }

        public User GetUserByCustomerIdAndName(Guid customerId, string userName, bool populateRolesAndGroups)
        {
            var query = UserQuery
                .Where("velvobex_User", "Name", Compare.Equal, DBParam.ParamWithValue(userName))
                .AndWhere("velvobex_User", "CustomerId", Compare.Equal, DBParam.ParamWithValue(customerId));

            using (var connection = _databaseFactory.GetConnection())
            {
                var users = connection.ExecuteEntities<User>(query);

                if (users.Count != 1)
                {
                    return null;
                }

                if (populateRolesAndGroups)
                {
                    PopulateUserRolesAndGroups(users[0]);
                }

                return users[0];
            }
        }

        /// <summary>
        /// A user matches if the stored password equals the hash of the given password, or if it
        /// passes a BCrypt check. A blank password is hashed as the empty string. Deleted users are
        /// excluded only when the Deleted column exists.
        /// </summary>
        public IList<User> FindUsersByRoleAndPassword(string role, string password)
        {
            var query = @"SELECT u.* FROM [velvobex_User] u 
INNER JOIN [velvobex_UserRole] ur ON ur.[UserId] = u.[UserId]
INNER JOIN [velvobex_Role] r ON r.[RoleId] = ur.[RoleId]
WHERE r.[Name] = @p1";
            if (_schemaService.SupportsColumn("velvobex_User", "Deleted"))
            {
                query += " AND u.[Deleted] IS NULL ";
            }

            using (var connection = _databaseFactory.GetConnection())
            {
                var encryptedPassword = EncryptionUtility.GetHash(string.IsNullOrWhiteSpace(password) ? "" : password);

                var users = connection.ExecuteEntities<User>(new DBCommand(query, role)).ToList();

                var candidates = new List<User>();
                foreach (var candidate in users)
                {
                    if (candidate.Password == encryptedPassword || EncryptionUtility.VerifyBCryptHash(password, candidate.Password))
                    {
                      candidates.Add(candidate);
                    }
                }

                return candidates.Select(PopulateUserRolesAndGroups).ToList();
            }
        }

        /// <summary>
        /// The device identifier is compared as the Guid's default string form. Roles and groups
        /// are not filled in, and anything other than exactly one match returns null.
        /// </summary>
        public User GetAutoLoginUser(Guid deviceIdentifier)
        {
            var query = UserQuery
                .InnerJoin("velvobex_Device").On(DBField.Field("velvobex_Device", "AutoLoginUserId"), Compare.Equal, DBField.Field("velvobex_User", "UserId"))
                .Where(DBField.Field("velvobex_Device", "Identifier"), Compare.Equal, DBParam.ParamWithValue(deviceIdentifier.ToString()));

            using (var connection = _databaseFactory.GetConnection())
            {
                var users = connection.ExecuteEntities<User>(query);

                return users.Count == 1 ? users.First() : null;
            }
        }

        /// <summary>
        /// Builds a new query on each access, so schema checks are repeated and callers can add
        /// their own Where clauses. Subclasses can override it to change the columns.
        /// </summary>
        protected virtual DBSelectQuery UserQuery
        {
            get
            {
                var fields = new List<string> { "UserId", "Name", "FullName", "EmailAddress", "ExternalId", "Password" };
                if (_schemaService.SupportsColumn("velvobex_User", "Deleted"))
                {
                    fields.Add("Deleted");
                }
                if (_schemaService.SupportsColumn("velvobex_User", "Disabled"))
                {
                    fields.Add("Disabled");
                }
                if (_schemaService.SupportsColumn("velvobex_User", "TwoFactorSecret"))
                {
                    fields.Add("TwoFactorSecret");
                }
                return DBQuery.SelectTableFields("velvobex_User", fields.ToArray()).From("velvobex_User");
            }
        }

        /// <summary>
        /// Roles and groups are read through the user-role and group-member link tables. A null
        /// user returns null without opening a connection.
        /// </summary>
        public User PopulateUserRolesAndGroups(User user)
        {
            if (user == null)
            {
                return null;
            }

            using (var connection = _databaseFactory.GetConnection())
            {
                user.Roles = connection.ExecuteEntities<Role>(new DBCommand(@"SELECT * FROM [velvobex_Role] r INNER JOIN [velvobex_UserRole] ur ON r.[RoleId] = ur.[RoleId]
WHERE ur.[UserId] = @userId", new { userId = user.UserId })).ToArray();

                user.Groups = connection.ExecuteEntities<UserGroup>(new DBCommand(@"SELECT * FROM [velvobex_UserGroup] g INNER JOIN [velvobex_UserGroupUser] ug ON g.[UserGroupId] = ug.[UserGroupId]
WHERE ug.[UserId] = @userId", new { userId = user.UserId })).ToArray();
            }

            return user;
        }
    }
}
