// Stand-in for the Android NativeService: OIDC sign-in asks the sign-in stand-in ({authority}/identity) for the
// identity of a typed user name (instead of a browser login), and documents are shown by name instead of opened in another app.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Velvobex.Portable.UI;

namespace Velvobex.Stubs.Device
{
    public class NativeService : INativeService
    {
        private readonly ISettingRepository _settingRepository;

        public NativeService(ISettingRepository settingRepository)
        {
            _settingRepository = settingRepository;
        }

        /// <summary>
        /// The clientId, secret and userIdClaim arguments are ignored and no OpenID Connect token
        /// exchange takes place, unlike a real OIDC sign-in, which presents the client id to the
        /// authority.
        /// </summary>
        public async Task<string> AuthenticateOidc(string authority, string clientId, string secret, string userIdClaim)
        {
            var userName = await ScreenQuestion.Ask("Sign in: " + authority, "User name", "Sign in");
            if (string.IsNullOrWhiteSpace(userName))
            {
                return null;
            }

            using (var client = new HttpClient())
            {
                var response = await client.GetAsync($"{authority.TrimEnd('/')}/identity?userName={Uri.EscapeDataString(userName)}");
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var identity = await response.Content.ReadAsStringAsync();
                _settingRepository.SetSetting("OidcToken", Newtonsoft.Json.JsonConvert.SerializeObject(new { Identity = identity }));
                return identity;
            }
        }

        public Task LogOutOidc(string authority, string clientId, string secret)
        {
            _settingRepository.SetSetting("OidcToken", null);
            return Task.FromResult(true);
        }

        public void OpenDocument(string originalPath, string path, string extension, Stream stream)
        {
            Console.WriteLine($"** open document {Path.GetFileName(originalPath.Replace('\\', '/'))}");
        }

    }
}
