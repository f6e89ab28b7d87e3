/*
 * Declares user lookups by id, by name, by customer and name, by role and password, or by device
 * identifier, plus a call that fills in a user's roles and groups.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Models;

namespace Velvobex.Portable.Repositories
{
    public interface IUserRepository
    {
        User FindUserByUserId(Guid userId);
        User GetUserByName(string userName);
        User GetUserByCustomerIdAndName(Guid customerId, string userName, bool populateRolesAndGroups);
        IList<User> FindUsersByRoleAndPassword(string role, string password);
        User GetAutoLoginUser(Guid deviceIdentifier);
        User PopulateUserRolesAndGroups(User user);
    }
}
