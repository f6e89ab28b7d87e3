// Stand-in for the device's screen and renderer: the page on top as numbered text lines, driven by typed commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Velvobex.Stubs.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Velvobex.Stubs.Screen
{
    public class TextScreen
    {
        private readonly List<Action<string>> _targets = new List<Action<string>>();
        private AlertArguments _alert;
        private ActionSheetArguments _sheet;

        public TextScreen()
        {
            FormsPlatform.OnAlert = a => _alert = a;
            FormsPlatform.OnActionSheet = a => _sheet = a;
        }

        /// <summary>The page on top: the modal page if there is one, else the current page of the navigation.</summary>
        public static Page TopPage
        {
            get
            {
                var main = Application.Current?.MainPage;
                var page = main?.Navigation.ModalStack.LastOrDefault() ?? main;
                while (page is NavigationPage navigation)
                {
                    page = navigation.CurrentPage;
                }

                return page;
            }
        }

        /// <summary>Renders the page on top as text and numbers what can be typed into, tapped or picked.</summary>
        public Task<string> Render() => FormsPlatform.Run(() =>
        {
            _targets.Clear();
            var text = new StringBuilder();
            if (_alert != null)
            {
                text.AppendLine($"** {_alert.Title}: {_alert.Message}");
                if (_alert.Accept != null) Add(text, $"({_alert.Accept})", _ => Answer(true));
                if (_alert.Cancel != null) Add(text, $"({_alert.Cancel})", _ => Answer(false));
                return text.ToString();
            }

            if (_sheet != null)
            {
                text.AppendLine($"** {_sheet.Title}");
                foreach (var button in new[] { _sheet.Destruction }.Concat(_sheet.Buttons).Concat(new[] { _sheet.Cancel }).Where(b => b != null))
                {
                    Add(text, $"({button})", _ => { var sheet = _sheet; _sheet = null; sheet.SetResult(button); });
                }

                return text.ToString();
            }

            var page = TopPage;
            if (page == null) return "";
            text.AppendLine($"== {page.Title ?? page.GetType().Name} ==");
            foreach (var item in page.ToolbarItems)
            {
                Add(text, $"[{item.Text}]", _ => ((IMenuItemController)item).Activate());
            }

            Walk(page, text, "");
            return text.ToString();
        });

        /// <summary>Runs one typed line: type N text, tap N, pick N, back. False for quit.</summary>
        public async Task<bool> Execute(string line)
        {
            var parts = (line ?? "quit").Trim().Split(new[] { ' ' }, 3);
            switch (parts[0])
            {
                case "quit":
                    return false;
                case "back":
                    await FormsPlatform.Run(() => (Application.Current.MainPage.Navigation.ModalStack.LastOrDefault() ?? Application.Current.MainPage).SendBackButtonPressed());
                    return true;
                case "type":
                case "tap":
                case "pick":
                    if (parts.Length > 1 && int.TryParse(parts[1], out var n) && n > 0 && n <= _targets.Count)
                    {
                        var target = _targets[n - 1];
                        await FormsPlatform.Run(() => target(parts.Length > 2 ? parts[2] : ""));
                    }
                    else
                    {
                        Console.WriteLine("no such number");
                    }

                    return true;
                default:
                    Console.WriteLine("type N text | tap N | pick N | back | quit");
                    return true;
            }
        }

        /// <summary>Prints the page whenever it changes, and runs typed lines until quit or the end of the input.</summary>
        public async Task Run(Func<string> readLine)
        {
            var last = "";
            var printer = new Timer(_ =>
            {
                var now = Render().Result;
                if (now != last)
                {
                    last = now;
                    Console.Write(now + "> ");
                }
            }, null, 500, 500);
            while (await Execute(readLine()))
            {
            }

            printer.Dispose();
        }

        private void Answer(bool accept)
        {
            var alert = _alert;
            _alert = null;
            alert.SetResult(accept);
        }

        private void Add(StringBuilder text, string label, Action<string> target)
        {
            _targets.Add(target);
            text.AppendLine($"{_targets.Count}. {label}");
        }

        private void Walk(Element element, StringBuilder text, string indent)
        {
            if (element is VisualElement visual && !visual.IsVisible) return;
            switch (element)
            {
                case Label label:
                    var value = label.FormattedText?.ToString() ?? label.Text;
                    if (!string.IsNullOrEmpty(value)) text.AppendLine(indent + value);
                    break;
                case Entry entry:
                    // Each typed value also sends Completed, which on a device comes only when the
                    // return key is pressed. The SearchBar case below likewise presses search on
                    // every typed value.
                    Add(text, $"{entry.Placeholder}: {(entry.IsPassword ? new string('*', entry.Text?.Length ?? 0) : entry.Text)}", v => { entry.Text = v; ((IEntryController)entry).SendCompleted(); });
                    return;
                case SearchBar search:
                    Add(text, $"{search.Placeholder}: {search.Text}", v => { search.Text = v; ((ISearchBarController)search).OnSearchButtonPressed(); });
                    return;
                case Editor editor:
                    Add(text, $"{editor.Placeholder}: {editor.Text}", v => editor.Text = v);
                    return;
                case Button button:
                    Add(text, $"({button.Text}){(button.IsEnabled ? "" : " disabled")}", _ => ((IButtonController)button).SendClicked());
                    return;
                case ActivityIndicator busy:
                    if (busy.IsRunning) text.AppendLine(indent + "working ...");
                    return;
                case Switch toggle:
                    // Here a switch or check box flips even when it is disabled, while on a device
                    // a disabled view takes no touch.
                    Add(text, $"[{(toggle.IsToggled ? "x" : " ")}]", _ => toggle.IsToggled = !toggle.IsToggled);
                    return;
                case CheckBox check:
                    Add(text, $"[{(check.IsChecked ? "x" : " ")}]", _ => check.IsChecked = !check.IsChecked);
                    return;
                case ListView list:
                    WalkList(list, text, indent);
                    return;
                case Xamarin.Forms.Maps.Map map:
                    // Only the centre of the visible region and the pins are printed. No map is
                    // drawn.
                    text.AppendLine($"{indent}map: {map.VisibleRegion.Center.Latitude},{map.VisibleRegion.Center.Longitude}");
                    foreach (var pin in map.Pins) text.AppendLine($"{indent}pin: {pin.Label} ({pin.Position.Latitude},{pin.Position.Longitude})");
                    return;
                case WebView web:
                    // Only the address is printed. No page is loaded or shown.
                    text.AppendLine(indent + "web: " + (web.Source as UrlWebViewSource)?.Url);
                    return;
                case Velvobex.Portable.UI.Controls.FormsWebView formsWeb:
                    text.AppendLine(indent + "web: " + formsWeb.Uri);
                    return;
            }

            var tap = (element as View)?.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
            if (tap != null)
            {
                var inner = new StringBuilder();
                foreach (var child in ((IElementController)element).LogicalChildren) Walk(child, inner, "");
                Add(text, $"<{inner.ToString().Trim().Replace(Environment.NewLine, " ")}>", _ => SendTapped(tap, (View)element));
                return;
            }

            foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            {
                Walk(child, text, indent);
            }
        }

        private void WalkList(ListView list, StringBuilder text, string indent)
        {
            if (list.HeaderElement != null) Walk(list.HeaderElement, text, indent);
            var groups = list.IsGroupingEnabled ? list.ItemsSource?.Cast<object>() : new object[] { list.ItemsSource };
            var g = 0;
            foreach (var group in groups ?? Enumerable.Empty<object>())
            {
                var i = 0;
                foreach (var item in (group as IEnumerable)?.Cast<object>() ?? Enumerable.Empty<object>())
                {
                    int groupIndex = g, index = i++;
                    // A cell is made for every item on each render, while a device's list view
                    // creates cells only for the rows on screen.
                    var cell = list.ItemTemplate != null ? list.ItemTemplate.SelectDataTemplate(item, list).CreateContent() as Cell
                        : (Cell)typeof(ListView).GetMethod("CreateDefault", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(list, new[] { item });
                    var row = new StringBuilder();
                    if (cell != null)
                    {
                        cell.BindingContext = item;
                        if (cell is TextCell textCell) row.Append(textCell.Text + " " + textCell.Detail);
                        if (cell is ViewCell viewCell) Walk(viewCell.View, row, "");
                    }

                    var label = cell == null ? item?.ToString() : row.ToString().Trim().Replace(Environment.NewLine, " | ");
                    Add(text, indent + "- " + label, _ => { if (list.IsGroupingEnabled) list.NotifyRowTapped(groupIndex, index, cell); else list.NotifyRowTapped(index, cell); });
                }

                g++;
            }
        }

        private static void SendTapped(TapGestureRecognizer tap, View view)
        {
            typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
                .Invoke(tap, new object[] { view });
        }
    }
}
