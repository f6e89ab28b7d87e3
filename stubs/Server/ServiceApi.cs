// The stand-in for the app's backend: the JSON routes under /svc, the support upload and the sign-in service stand-in.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Velvobex.Portable.Models;
using Velvobex.Portable.Models.Security;
using Velvobex.Portable.Security;

namespace Velvobex.Server
{
    public class ServiceApi
    {
        private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { PropertyNamingPolicy = null };
        private readonly Store _store;
        private readonly ConcurrentDictionary<string, Guid> _sessions = new ConcurrentDictionary<string, Guid>();
        private readonly ConcurrentDictionary<Guid, Pending> _pending = new ConcurrentDictionary<Guid, Pending>();

        /// <summary>
        /// An account asked for but not yet activated; the code stands in for the e-mail that would carry it.
        /// </summary>
        public class Pending
        {
            public Dictionary<string, object> User;
            public string Code;
        }

        public ServiceApi(Store store)
        {
            _store = store;
            Security = store.Seed.GetProperty("SecurityConfiguration").Deserialize<ClientSecurityConfiguration>(Json);
        }

        public IReadOnlyDictionary<Guid, Pending> PendingAccounts => _pending;

        /// <summary>
        /// The seed's SecurityConfiguration; an OidcAuthority without a host is on this server.
        /// </summary>
        public ClientSecurityConfiguration Security { get; set; }

        public string UploadFolder { get; set; } = Path.Combine(Path.GetTempPath(), "VelvobexServerUploads");

        public void Map(WebApplication app)
        {
            Post(app, "/auth/credentials", (r, ctx) =>
            {
                var user = CheckPassword(GetText(r, "UserName"), GetText(r, "Password"));
                if (user == null)
                    return Results.StatusCode(401);
                var session = Guid.NewGuid().ToString("N");
                _sessions[session] = (Guid)user.Values["UserId"];
                return new { SessionId = session };
            });
            Post(app, "/ServerSecurity/GetConfiguration", (r, ctx) =>
            {
                var config = JsonSerializer.Deserialize<ClientSecurityConfiguration>(JsonSerializer.Serialize(Security, Json), Json);
                config.OidcAuthority = new Uri(new Uri($"http://{ctx.Request.Host}"), config.OidcAuthority).ToString();
                return config;
            });
            Post(app, "/ServerSecurity/AuthenticateCustomer", (r, ctx) => Authenticate(GetText(r, "Username"), GetText(r, "Password"), GetText(r, "Code")));
            Post(app, "/ServerSecurity/Authenticate", (r, ctx) => Authenticate(GetText(r, "Username"), GetText(r, "Password"), GetText(r, "Code")));
            Post(app, "/ServerSecurity/AuthenticateUserId", (r, ctx) =>
                Authenticated(_store.FindOne("velvobex_User", "UserId", Guid.TryParse(GetText(r, "RememberedUserId"), out var id) ? id : Guid.Empty)));
            Post(app, "/ServerSecurity/AuthenticateOidc", (r, ctx) => Authenticated(_store.FindOne("velvobex_User", "ExternalId", GetText(r, "Identity") ?? "")));
            Post(app, "/ServerSecurity/AuthenticateWithNewDevice", (r, ctx) =>
            {
                var request = r.GetProperty("Request");
                var result = Authenticate(GetText(request, "UserName"), GetText(request, "Password"), null);
                var key = _store.Seed.GetProperty("Customer").GetProperty("ProvisionReference").GetString() + ";" + ctx.Request.Host.Value + ";0";
                return new { AuthenticationResult = result, ProvisionKey = result.Result == AuthenticateResult.Success ? key : null };
            });
            Post(app, "/ServerSecurity/ChangePassword", ChangePassword);
            Post(app, "/ServerSecurity/SendActivationLink", (r, ctx) => Mail(GetText(r, "Username"), "a password reset link"));
            Post(app, "/ServerSecurity/SendActivationLinkForNewDevice", (r, ctx) =>
            {
                var name = GetText(r.GetProperty("Request"), "UserName");
                var pending = _pending.Values.FirstOrDefault(p => string.Equals(p.User["Name"] as string, name, StringComparison.OrdinalIgnoreCase));
                return Mail(name, pending == null ? "nothing: no account awaits activation" : "activation code " + pending.Code);
            });
            Post(app, "/ServerSecurity/SendPasswordResetLinkForNewDevice", (r, ctx) =>
            {
                Mail(GetText(r.GetProperty("Request"), "Email"), "a password reset link");
                return new Answer { Success = true, Message = "If your email address is registered with us you will shortly receive a password reset link." };
            });
            Post(app, "/ServerSecurity/RequestAccount", (r, ctx) => RequestAccount(r.GetProperty("Request"), false));
            Post(app, "/ServerSecurity/RequestSignUp", (r, ctx) =>
            {
                var result = RequestAccount(r.GetProperty("Request"), true);
                if (result.Success)
                    result.ProvisionReference = _store.Seed.GetProperty("Customer").GetProperty("ProvisionReference").GetString() + ";" + ctx.Request.Host.Value + ";0";
                return result;
            });
            Post(app, "/ServerSecurity/ActivateAccount", (r, ctx) =>
            {
                var confirm = r.GetProperty("ConfirmModel");
                var pin = _store.Seed.GetProperty("Customer").GetProperty("CompanyPin").GetString();
                if (!Guid.TryParse(GetText(confirm, "ActivationLinkId"), out var linkId) || !_pending.TryGetValue(linkId, out var pending)
                    || pending.Code != GetText(confirm, "ActivationCode")?.Trim() || pin != GetText(confirm, "CompanyPin")?.Trim())
                    return new Answer { Success = false, Message = "The activation code or company PIN is not correct." };
                _pending.TryRemove(linkId, out _);
                AddUser(pending.User);
                return new Answer { Success = true, Message = "Your account is active, you can log in now.", ActivationLinkId = linkId };
            });
            Post(app, "/Billing/GetBillingProfile", (r, ctx) => new
            {
                InTrial = false,
                BillingProfile = new
                {
                    BillingProfileId = _store.CustomerId, SalesTaxRate = 0.2m, Currency = "GBP", ReverseCharge = false, Discount = 0m, Annual = false,
                    DevicePrice = 5m, UserPrice = 10m, UserPriceAnnual = 100m, DataPrice = 1m, UserType = "Business", UserTypeAnnual = "Business Annual",
                    DeviceType = "Device", FreeData = 1m, DeviceLicenses = _store.Paid ? 5 : 0, UserLicenses = _store.Paid ? 5 : 0, FreeDeviceLicenses = 1,
                    FreeUserLicenses = 1, PendingTotalUserLicences = (int?)null, PaymentMethods = _store.Paid ? "[]" : null, IsAppStoreSubscription = false
                }
            });
            Post(app, "/Billing/SetupPaymentMethod2", (r, ctx) => new { RedirectUrl = $"http://{ctx.Request.Host}/billing/setup?cancel={Uri.EscapeDataString(GetText(r, "CancelUrl") ?? "")}" });
            app.MapGet("/billing/setup", (string cancel) => Results.Content($"<html><body><p>No payment can be taken here.</p><a href=\"{System.Net.WebUtility.HtmlEncode(cancel)}\">Back</a></body></html>", "text/html"));
            Post(app, "/Billing/HandleInAppPurchase", (r, ctx) => new { Verified = _store.Paid, Message = _store.Paid ? "Purchase verified." : "The purchase could not be verified." });
            Post(app, "/Billing/CancelCustomer", (r, ctx) => Results.Ok());
            Post(app, "/ServerIntegration/Callback", Callback);
            Post(app, "/Asset/AssignAssets", (r, ctx) => new { Count = 0, errorIds = new List<Guid>(), error = "No assets match." });
            app.MapPost("/Admin/Support/Upload", Upload);
            app.MapGet("/oidc/identity", (string userName) =>
                _store.FindOne("velvobex_User", "Name", userName ?? "")?.Values["ExternalId"] is string identity ? Results.Text(identity) : Results.NotFound());
        }

        private UserAuthenticated Authenticate(string name, string password, string code)
        {
            var pending = _pending.Values.FirstOrDefault(p => string.Equals(p.User["Name"] as string, name, StringComparison.OrdinalIgnoreCase));
            if (pending != null && Verify(password, pending.User["Password"] as string))
                return new UserAuthenticated { Result = AuthenticateResult.UserAccountNotActivated, User = UserJson(pending.User), AccountStatus = AccountStatus.Enabled };
            var user = CheckPassword(name, password);
            if (user == null)
                return new UserAuthenticated { Result = AuthenticateResult.Failure, Message = "Login failed due to an incorrect username or password." };
            var secret = user.Values["TwoFactorSecret"] as string;
            if (!string.IsNullOrWhiteSpace(secret) && !Totp.Validate(secret, code))
                return new UserAuthenticated { Result = string.IsNullOrWhiteSpace(code) ? AuthenticateResult.TwoFactorCodeRequired : AuthenticateResult.IncorrectTwoFactorCode, User = UserJson(user.Values), AccountStatus = AccountStatus.Enabled };
            return Authenticated(user);
        }

        private UserAuthenticated Authenticated(Row user)
        {
            if (user == null)
                return new UserAuthenticated { Result = AuthenticateResult.Failure, Message = "Login failed, the user is not known." };
            if (user.Values["Disabled"] != null || user.Values["Deleted"] != null)
                return new UserAuthenticated { Result = AuthenticateResult.Disabled, Message = "Your account has been disabled, please contact your system administrator." };
            return new UserAuthenticated { Result = AuthenticateResult.Success, User = UserJson(user.Values), AccountStatus = AccountStatus.Enabled };
        }

        private Row CheckPassword(string name, string password)
        {
            var user = _store.FindOne("velvobex_User", "Name", name ?? "");
            return user != null && Verify(password, user.Values["Password"] as string) ? user : null;
        }

        private static bool Verify(string password, string hash)
        {
            try
            {
                return password != null && hash != null && BCrypt.Net.BCrypt.Verify(password, hash);
            }
            catch (BCrypt.Net.SaltParseException)
            {
                return false;
            }
        }

        private object UserJson(IDictionary<string, object> user)
        {
            var roleIds = _store.Find("velvobex_UserRole", r => Equals(r.Values["UserId"], user["UserId"])).Select(r => r.Values["RoleId"]).ToList();
            return new
            {
                UserId = user["UserId"], Name = user["Name"], FullName = user["FullName"], EmailAddress = user["EmailAddress"], ExternalId = user["ExternalId"],
                CustomerId = _store.CustomerId, CustomerName = _store.Seed.GetProperty("Customer").GetProperty("Name").GetString(),
                Roles = _store.Find("velvobex_Role", r => roleIds.Contains(r.Values["RoleId"])).Select(r => new { RoleId = r.Values["RoleId"], Name = r.Values["Name"], IsSystem = r.Values["IsSystem"] }).ToArray()
            };
        }

        private object ChangePassword(JsonElement r, HttpContext ctx)
        {
            var errors = new List<KeyValuePair<string, string>>();
            Guid userId = Guid.Empty;
            var known = _sessions.TryGetValue(ctx.Request.Headers["X-ss-id"].ToString(), out userId) || Guid.TryParse(ctx.Request.Headers["userId"], out userId);
            var user = known ? _store.FindOne("velvobex_User", "UserId", userId) : null;
            var minLength = Security.MinRequiredPasswordLength;
            string password = GetText(r, "NewPassword");
            if (user == null)
                errors.Add(new KeyValuePair<string, string>("User", "You are not logged in."));
            else if (!Verify(GetText(r, "OldPassword"), user.Values["Password"] as string))
                errors.Add(new KeyValuePair<string, string>("OldPassword", "The current password is not correct."));
            if (password == null || password.Length < minLength)
                errors.Add(new KeyValuePair<string, string>("NewPassword", $"The new password must have at least {minLength} characters."));
            if (password != GetText(r, "PasswordConfirmation"))
                errors.Add(new KeyValuePair<string, string>("PasswordConfirmation", "The new passwords do not match."));
            if (errors.Count > 0)
                return new { Result = ChangePasswordResult.Failure, ValidationErrors = errors };
            _store.Upsert("velvobex_User", new Dictionary<string, object>(user.Values) { ["Password"] = BCrypt.Net.BCrypt.HashPassword(password), ["PasswordChangeDate"] = DateTime.UtcNow });
            return new { Result = ChangePasswordResult.Complete, ValidationErrors = errors };
        }

        private Answer RequestAccount(JsonElement request, bool activated)
        {
            var name = GetText(request, "Email") ?? GetText(request, "Mobile");
            var password = GetText(request, "Password");
            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(password))
                return new Answer { Success = false, Message = "A user name and a password are needed." };
            if (_store.FindOne("velvobex_User", "Name", name) != null || _pending.Values.Any(p => string.Equals(p.User["Name"] as string, name, StringComparison.OrdinalIgnoreCase)))
                return new Answer { Success = false, Message = "That user name is taken." };
            var user = new Dictionary<string, object>
            {
                ["UserId"] = Guid.NewGuid(), ["Name"] = name, ["FullName"] = GetText(request, "UserName") ?? name, ["EmailAddress"] = GetText(request, "Email"),
                ["Password"] = BCrypt.Net.BCrypt.HashPassword(password), ["CustomerId"] = _store.CustomerId, ["ExternalId"] = name
            };
            var linkId = Guid.NewGuid();
            if (activated)
                AddUser(user);
            else
            {
                _pending[linkId] = new Pending { User = user, Code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString() };
                Mail(GetText(request, "Email") ?? name, "activation code " + _pending[linkId].Code);
            }
            return new Answer { Success = true, Message = activated ? "Your company is signed up." : "We have sent you an activation code.", ActivationLinkId = linkId };
        }

        private void AddUser(Dictionary<string, object> user)
        {
            _store.Upsert("velvobex_User", user);
            var role = _store.FindOne("velvobex_Role", "Name", "User");
            if (role != null)
                _store.Upsert("velvobex_UserRole", new Dictionary<string, object> { ["UserId"] = user["UserId"], ["RoleId"] = role.Values["RoleId"] });
        }

        /// <summary>
        /// The rows of the table the seed names for the command whose column equals the value sent.
        /// </summary>
        private object Callback(JsonElement r, HttpContext ctx)
        {
            if (!_store.Seed.GetProperty("Callbacks").TryGetProperty(GetText(r, "Command") ?? "", out var callback))
                return Results.NotFound();
            var value = r.TryGetProperty("Request", out var request) ? GetText(request, "Value") : null;
            var column = callback.GetProperty("Column").GetString();
            return _store.Find(callback.GetProperty("Table").GetString(), row => string.Equals(Convert.ToString(row.Values[column]), value, StringComparison.OrdinalIgnoreCase))
                .Select(row => row.Values).ToList();
        }

        private async Task<IResult> Upload(HttpRequest request)
        {
            var form = await request.ReadFormAsync();
            var file = form.Files["file"];
            if (!Guid.TryParse(form["identifier"], out var identifier) || file == null || _store.FindOne("velvobex_Device", "Identifier", identifier) == null)
                return Results.StatusCode(401);
            var folder = Path.Combine(UploadFolder, identifier.ToString());
            Directory.CreateDirectory(folder);
            using (var target = File.Create(Path.Combine(folder, DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Path.GetFileName(file.FileName.Replace('\\', '/')))))
                await file.CopyToAsync(target);
            return Results.Ok();
        }

        /// <summary>
        /// Nothing is mailed. The recipient and the content are only written to the console, so an
        /// activation code or a reset link has to be read from there.
        /// </summary>
        private static IResult Mail(string to, string what)
        {
            Console.WriteLine($"mail to {to}: {what}");
            return Results.Ok();
        }

        private static string GetText(JsonElement e, string name)
        {
            foreach (var p in e.ValueKind == JsonValueKind.Object ? e.EnumerateObject() : default)
                if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase))
                    return p.Value.ValueKind == JsonValueKind.Null ? null : p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
            return null;
        }

        private static void Post(WebApplication app, string route, Func<JsonElement, HttpContext, object> handler)
        {
            app.MapPost("/svc" + route, async (HttpContext ctx) =>
            {
                var text = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
                var body = string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement;
                var result = handler(body, ctx);
                return result as IResult ?? Results.Json(result, Json);
            });
        }

        /// <summary>
        /// The RegisterResponseModel, SignUpResponseModel and SendPasswordResetLinkForNewDeviceResponseModel the app reads.
        /// </summary>
        public class Answer
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public Guid ActivationLinkId { get; set; }
            public string ProvisionReference { get; set; }
        }

        /// <summary>
        /// The UserAuthenticated the app reads; its User goes out as JSON of the fields the app uses.
        /// </summary>
        public class UserAuthenticated
        {
            public AuthenticateResult Result { get; set; }
            public object User { get; set; }
            public string Message { get; set; }
            public AccountStatus AccountStatus { get; set; }
            public string Notification { get; set; }
            public bool PasswordNeedsChanging { get; set; }
            public int PasswordExpiryInDays { get; set; } = 90;
        }
    }
}
