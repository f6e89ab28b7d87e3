/*
 * Declares client-side user session handling: a current user that is set with an auto-login flag
 * or cleared, device-based auto-login and change-user checks, and credential or user-id
 * authentication.
 */
using Velvobex.Portable.Models;
using Velvobex.Portable.Models.Security;
using System;

namespace Velvobex.Portable.Services
{
    public interface ISecurityService
    {
        bool AutoLoggedIn { get; }

        User CurrentUser { get; }

        void SetUser(User currentUser, bool autoLoggedIn);

        void ClearUser();

        User AutoLogin(Guid deviceIdentifier);

        bool AllowChangeUser(Guid deviceIdentifier);

        UserAuthenticated Authenticate(string username, string password);

        UserAuthenticated ValidateUser(Guid userId);
    }
}
