/*
 * Unit tests checking that a button's Clicked event reaches a view model command, both through
 * server-supplied XAML and through code-built behaviours, and that NumericEntry filters typed
 * text. FormViewModel counts each run of SaveCommand in Saved, so a single click must leave it at
 * 1.
 */
using System;
using System.Windows.Input;
using Velvobex.Portable.Database;
using Velvobex.Portable.UI;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Extensions;
using Xamarin.Behaviors;
using Xamarin.Forms;
using Xunit;

namespace Velvobex.Tests
{
    /// <summary>
    /// The tests in this collection resolve services through AppFixture.
    /// </summary>
    [Collection("App")]
    public class UiTests
    {
        class FormViewModel
        {
            public int Saved;
            public ICommand SaveCommand => new Command(p => Saved++);
        }

        // A form as the server sends it: XLabs and Xamarin.Behaviors by their own assembly names.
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
        public void ServerPageGivesPageContentWhoseButtonRunsTheViewModelCommand()
        {
            using (var c = AppFixture.Resolve<IDatabaseFactory>().GetConnection())
            {
                // INSERT OR REPLACE swaps in any conflicting row instead of failing. The page is
                // loaded by the name "Orders", while the XAML itself sits in the "Orders.X" row.
                c.Execute("INSERT OR REPLACE INTO velvobex_ResourceRaw (ResourceId, Title, Type, Path, Contents) VALUES (?, 'Orders', 'xaml', 'Orders', '')", Guid.Parse("44444444-0000-0000-0000-0000000000b1"));
                c.Execute("INSERT OR REPLACE INTO velvobex_ResourceRaw (ResourceId, Title, Type, Path, Contents) VALUES (?, 'Orders.X', 'xaml', 'Orders.X', ?)", Guid.Parse("44444444-0000-0000-0000-0000000000b2"), ServerXaml);
            }
            var resources = (ResourceDictionary)AppFixture.Resolve<IXamlService>().GetXamlForPage("Orders");
            // CreateContent builds a new PopupLayout from the template. Assert.IsType fails if the
            // template's root is any other type.
            var layout = Assert.IsType<XLabs.Forms.Controls.PopupLayout>(((DataTemplate)resources["PageContent"]).CreateContent());
            var model = new FormViewModel();
            // The context is set on the layout so the button inherits it and the SaveCommand
            // binding can resolve.
            layout.BindingContext = model;
            ((IButtonController)layout.Content).SendClicked();
            Assert.Equal(1, model.Saved);
        }

        [Fact]
        public void CodeBuiltButtonRunsTheBoundCommandOnClicked()
        {
            // SupportDialogPage's way: .Behaviours(new EventToCommand {...}.Bind(CommandProperty, name)).
            var button = new Button().Behaviours(new EventToCommand { EventName = "Clicked" }.Bind(EventToCommand.CommandProperty, "SaveCommand"));
            var model = new FormViewModel();
            button.BindingContext = model;
            button.SendClicked();
            Assert.Equal(1, model.Saved);
        }

        [Fact]
        public void NumericEntryTypedDigitByDigit_ReachesAPositiveMinimum_AndRefusesWhatIsAboveMaximum()
        {
            // Typing "1" is kept even though it is below the minimum, since it can still grow into
            // a valid value. "15" falls inside 10–20, and "155" is above 20, so it is refused and
            // the text stays "15".
            var entry = new NumericEntry { Minimum = 10, Maximum = 20 };
            foreach (var digit in "155")
                entry.Text += digit;
            Assert.Equal("15", entry.Text);
        }
    }
}
