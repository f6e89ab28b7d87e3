using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Velvobex.Portable.UI;
using Velvobex.Portable.UI.Extensions;
using Xamarin.Behaviors;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;

namespace Velvobex.Tests
{
    public class UiTests
    {
        // The least of a platform that Xamarin.Forms needs off a device to load XAML (see gaps/003.md §f).
        class TestPlatform : IPlatformServices
        {
            public bool IsInvokeRequired => false;
            public string RuntimePlatform => Device.Android;
            public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;
            public void BeginInvokeOnMainThread(Action action) => action();
            public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
            public Ticker CreateTicker() => throw new NotSupportedException();
            public string GetHash(string input) => throw new NotSupportedException();
            public string GetMD5Hash(string input) => throw new NotSupportedException();
            public Color GetNamedColor(string name) => Color.Default;
            public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => throw new NotSupportedException();
            public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();
            public void OpenUriAction(Uri uri) => throw new NotSupportedException();
            public void StartTimer(TimeSpan interval, Func<bool> callback) => throw new NotSupportedException();
            public void QuitApplication() => throw new NotSupportedException();
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest();
        }

        public UiTests()
        {
            Device.PlatformServices = new TestPlatform();
        }

        class FormViewModel
        {
            public int Saved;
            public ICommand SaveCommand => new Command(p => Saved++);
        }

        // Server XAML after XamlService's rewriting: Xamarin.Behaviors and XLabs.Forms name Velvobex.Portable.UI.
        const string ServerXaml = @"<ContentPage xmlns='http://xamarin.com/schemas/2014/forms' xmlns:x='http://schemas.microsoft.com/winfx/2009/xaml'
    xmlns:behaviors='clr-namespace:Xamarin.Behaviors;assembly=Xamarin.Behaviors' xmlns:xlabs='clr-namespace:XLabs.Forms.Controls;assembly=XLabs.Forms'>
  <ContentPage.Resources>
    <ResourceDictionary x:Name='Resources'>
      <DataTemplate x:Key='PageContent'>
        <xlabs:PopupLayout>
          <Button Text='Save'>
            <behaviors:Interaction.Behaviors>
              <behaviors:BehaviorCollection>
                <behaviors:EventToCommand EventName='Clicked' Command='{Binding SaveCommand}' />
              </behaviors:BehaviorCollection>
            </behaviors:Interaction.Behaviors>
          </Button>
        </xlabs:PopupLayout>
      </DataTemplate>
    </ResourceDictionary>
  </ContentPage.Resources>
</ContentPage>";

        [Fact]
        public void ServerXamlGivesPageContentWhoseButtonRunsTheViewModelCommand()
        {
            var xaml = ServerXaml.Replace("assembly=XLabs.Forms", "assembly=Velvobex.Portable.UI").Replace("assembly=Xamarin.Behaviors", "assembly=Velvobex.Portable.UI");
            var resources = new ContentPage().LoadFromXaml(xaml).FindByName<ResourceDictionary>("Resources");
            var layout = (XLabs.Forms.Controls.PopupLayout) ((DataTemplate) resources["PageContent"]).CreateContent();
            var model = new FormViewModel();
            layout.BindingContext = model;
            ((IButtonController) layout.Content).SendClicked();
            Assert.Equal(1, model.Saved);
        }

        [Fact]
        public void CodeBuiltButtonRunsTheBoundCommandOnClicked()
        {
            // SupportDialogPage's way: .Behaviours(new EventToCommand {...}.Bind(CommandProperty, name)).
            var toCommand = new EventToCommand { EventName = "Clicked" }.Bind(EventToCommand.CommandProperty, "SaveCommand");
            var button = new Button().Behaviours(toCommand);
            var model = new FormViewModel();
            button.BindingContext = model;
            button.SendClicked();
            Assert.Equal(1, model.Saved);
            Assert.Equal("SaveCommand", toCommand.GetBinding(EventToCommand.CommandProperty).Path);
        }
    }
}
