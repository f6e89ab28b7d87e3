/*
 * Declares role management per customer: reading roles by id or by name, batch create, update and
 * delete, separate calls for system roles, and assigning users to or removing them from a role.
 * The all-roles read and both user-list reads also take the logged-in user.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Repositories
{
    public interface IRoleRepository
    {
        Role GetRole(Guid customerId, Guid roleId);
        Role GetRole(Guid customerId, string roleName);
        IEnumerable<Role> GetAllRoles(Guid customerId, User loggedInUser);
        IEnumerable<Role> GetNonSystemRoles(Guid customerId);
        IEnumerable<string> GetReservedRoleNames();
        /// <summary>
        /// Each batch method takes an IEnumerable of roles, so one call can handle several.
        /// </summary>
        void DeleteRoles(Guid customerId, IEnumerable<Role> role);
        void UpdateRoles(Guid customerId, IEnumerable<Role> role);
        void CreateRoles(Guid customerId, IEnumerable<Role> role);
        void CreateSystemRole(Guid customerId, Role role);
        void DeleteSystemRole(Guid customerId, Guid roleId);
        IEnumerable<User> GetUnassignedUsers(Guid customerId, User loggedInUser, Guid roleId);
        IEnumerable<User> GetAssignedUsers(Guid customerId, User loggedInUser, Guid roleId);
        void UnassignUser(Guid customerId, Guid roleId, Guid userId);
        void AssignUser(Guid customerId, Guid roleId, Guid userId);
    }
}
