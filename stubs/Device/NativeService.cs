// Stand-in for the Android NativeService: OIDC sign-in asks the sign-in stand-in for the identity of a typed user
// name (instead of a browser login), and documents are written to a folder instead of opened in another app.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Velvobex.Portable.UI;
using Xamarin.Forms;

namespace Velvobex.Stubs.Device
{
    public class NativeService : INativeService
    {
        public static readonly ConcurrentQueue<string> OpenedDocuments = new ConcurrentQueue<string>();

        private readonly ISettingRepository _settingRepository;

        public NativeService(ISettingRepository settingRepository)
        {
            _settingRepository = settingRepository;
        }

        public async Task<string> AuthenticateOidc(string authority, string clientId, string secret, string userIdClaim)
        {
            var userName = await AskUserName(authority);
            if (string.IsNullOrWhiteSpace(userName))
            {
                return null;
            }

            using (var client = new HttpClient())
            {
                var response = await client.GetAsync($"{authority.TrimEnd('/')}/userinfo?client_id={Uri.EscapeDataString(clientId ?? "")}&user={Uri.EscapeDataString(userName)}");
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                var claims = JObject.Parse(await response.Content.ReadAsStringAsync());
                var identity = (string)claims[string.IsNullOrWhiteSpace(userIdClaim) ? "email" : userIdClaim];
                _settingRepository.SetSetting("OidcToken", new JObject { ["Identity"] = identity }.ToString());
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
            OpenedDocuments.Enqueue(Path.GetFileName(originalPath.Replace('\\', '/')));
        }

        /// <summary>The browser's sign-in page: a user name and a button.</summary>
        private static Task<string> AskUserName(string authority)
        {
            var done = new TaskCompletionSource<string>();
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                var name = new Entry { Placeholder = "User name" };
                var signIn = new Button { Text = "Sign in" };
                var page = new ContentPage { Title = "Sign in: " + authority, Content = new StackLayout { Children = { name, signIn } } };
                signIn.Clicked += async (s, e) =>
                {
                    await page.Navigation.PopModalAsync();
                    done.TrySetResult(name.Text);
                };
                await Application.Current.MainPage.Navigation.PushModalAsync(page);
            });
            return done.Task;
        }
    }
}
