// Part of the device stand-ins: a page that asks the user for one typed value (a user name, an image file).
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Velvobex.Stubs.Device
{
    internal static class ScreenQuestion
    {
        /// <summary>Shows a modal page with one entry and answers what was typed there, or null on Cancel.</summary>
        public static Task<string> Ask(string title, string placeholder, string button)
        {
            var done = new TaskCompletionSource<string>();
            Xamarin.Forms.Device.BeginInvokeOnMainThread(async () =>
            {
                var value = new Entry { Placeholder = placeholder };
                var accept = new Button { Text = button };
                var cancel = new Button { Text = "Cancel" };
                var page = new ContentPage { Title = title, Content = new StackLayout { Children = { value, accept, cancel } } };
                accept.Clicked += async (s, e) => { await page.Navigation.PopModalAsync(); done.TrySetResult(value.Text); };
                cancel.Clicked += async (s, e) => { await page.Navigation.PopModalAsync(); done.TrySetResult(null); };
                await Application.Current.MainPage.Navigation.PushModalAsync(page);
            });
            return done.Task;
        }
    }
}
