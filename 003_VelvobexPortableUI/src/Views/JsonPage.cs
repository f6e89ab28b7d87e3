/*
 * Downloads JSON from a URL built from the page Parameters and renders a top-level array as a
 * scrollable form under a MobHeader. Items with "values" become optional headed sections whose
 * children are rendered recursively. Items with "script" become buttons that run JavaScript
 * through the snippet repository's engine. Any other item becomes a label/value row. If the
 * download throws, LoadView shows the error message and returns NavigateBack instead of building
 * the page.
 */
using Jint.Native;
using Velvobex.Portable.Commands;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Services;
using Velvobex.Portable.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;
using System.Windows.Input;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Views
{
    public class JsonPage : ViewPage
    {
        /// <summary>
        /// Root vertical stack holding the header and, when the response is an array, the scroll
        /// view; LoadView recreates it on each call.
        /// </summary>
        private StackLayout _layout;

        protected override PageRedirect LoadView()
        {
            string json = null;
            // The URL is Parameters[2] followed by Parameters[1], or by nothing when that is null;
            // for example "/api/" and "42" give "/api/42".
            string url = Parameters[2] + (Parameters[1] != null ? Parameters[1] : "");
            // Parameters[3] is read only when there are more than four parameters, so with exactly
            // four no extra headers are sent.
            string headerText = Parameters.Length > 4 ? (Parameters[3] != null ? Parameters[3].ToString() : null) : null;

            using (var client = new WebClient())
            {
                client.Headers.Add("Content-Type", "application/json");
                // The literal text "null" is treated the same as a missing header string.
                if (!string.IsNullOrWhiteSpace(headerText) && headerText != "null")
                {
                    // Expected form is "Name:Value;Name2:Value2". Segments without a colon are
                    // skipped, and only the text up to a second colon is used as the value. For
                    // example, "A:1;B;C:x:y" adds A=1 and C=x.
                    var headers = headerText.Split(';');
                    foreach (var h in headers)
                    {
                        var headerNameValue = h.Split(':');
                        if (headerNameValue.Length > 1)
                        {
                            client.Headers.Add(headerNameValue[0], headerNameValue[1]);
                        }
                    }
                }
                try
                {
                    // DownloadString is synchronous, so the calling thread waits until the whole
                    // response arrives.
                    json = client.DownloadString(url);
                }
                catch (Exception e)
                {
                    Bootstrapper.Resolve<IPageService>().ShowMessage("There was an error loading results. " + e.Message, null);
                    return PageRedirect.NavigateBack;
                }
            }

            // The header-only layout is set before parsing, so a response that is not an array
            // still shows a page with its header.
            _layout = new StackLayout { Orientation = StackOrientation.Vertical, Spacing = 0 };
            _layout.Children.Add(new MobHeader());
            base.Content = new ViewPageLayout
            {
                Content = _layout
            };

            // A JSON object or scalar casts to null here, and the page then stays with only its
            // header.
            var instance = JsonConvert.DeserializeObject(json) as JArray;
            if (instance == null)
            {
                return base.LoadView();
            }

            var wrapper = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = 20
            };
            var scroll = new ScrollView
            {
                Orientation = ScrollOrientation.Vertical,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(0, 20, 0, 0)
            };
            AddValues(wrapper, instance);
            scroll.Content = wrapper;

            _layout.Children.Add(scroll);
            // Content is replaced with a new ViewPageLayout around the same _layout, which now
            // also holds the scroll view.
            base.Content = new ViewPageLayout
            {
                Content = _layout
            };

            return base.LoadView();
        }

        /// <summary>
        /// Walks a JSON array and appends views to parent. Every item must be a JSON object, or the
        /// cast throws. "values" is checked before "script", so an item with both becomes a
        /// section. Nested sections are added to the same parent, so the output is a flat list
        /// without indentation.
        /// </summary>
        private void AddValues(StackLayout parent, JArray instance)
        {
            foreach (var item in instance)
            {
                var obj = (JObject)item;

                if (obj.ContainsKey("values"))
                {
                    // Section labels are optional; the bold heading and its 1-unit divider line
                    // appear only when the label is not blank.
                    var label = obj["label"]?.ToString();

                    if (!string.IsNullOrWhiteSpace(label))
                    {
                        var labelStack = new StackLayout
                        {
                            Padding = new Thickness(0, 20, 0, 0),
                            Children =
                            {
                                new Label
                                {
                                    Text = label,
                                    FontSize = 20,
                                    FontAttributes = FontAttributes.Bold
                                },
                                new BoxView{
                                    Color = (Color)Application.Current.Resources["HorizontalLineColor"],
                                    HeightRequest = 1,
                                    HorizontalOptions = LayoutOptions.FillAndExpand

                                }
                            }
                        };

                        parent.Children.Add(labelStack);
                    }

                    // "values" must hold an array, and it is rendered by recursion into the same
                    // parent.
                    var values = (JArray)obj["values"];
                    AddValues(parent, values);
                }
                else if (obj.ContainsKey("script"))
                {
                    // Script items require a "label"; ToString on a missing key's null result
                    // throws.
                    var caption = obj["label"].ToString();
                    var labelStack = new StackLayout
                    {
                        Padding = new Thickness(0, 20, 0, 0),
                        Children =
                        {
                            new Button
                            {
                                Text = caption,
                                HeightRequest = 40,
                                FontAttributes = FontAttributes.Bold,
                                FontSize = 14,
                                CornerRadius = 0,
                                VerticalOptions = LayoutOptions.Center,
                                TextColor = Color.White,
                                BackgroundColor = (Color)Application.Current.Resources["ForegroundBrandingColor"],
                                Command = RunScriptCommand(obj["script"].ToString()),
                            }
                        }
                    };

                    parent.Children.Add(labelStack);
                }
                else
                {
                    // The row's columns are in a 1:2 star ratio, so the label takes one third of
                    // the width and the value two thirds.
                    var valueRow = new Grid();

                    valueRow.ColumnDefinitions = new ColumnDefinitionCollection();
                    valueRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                    valueRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });

                    var label = new Label
                    {
                        Text = obj["label"].ToString(),
                        FontSize = 16,
                        FontAttributes = FontAttributes.Bold,
                        TextColor = (Color)Application.Current.Resources["SecondaryForegroundColor"]
                    };
                    label.SetValue(Grid.ColumnProperty, 0);
                    label.SetValue(Grid.RowProperty, 0);
                    valueRow.Children.Add(label);

                    label = new Label
                    {
                        Text = obj["value"].ToString(),
                        FontSize = 20,
                    };
                    label.SetValue(Grid.ColumnProperty, 1);
                    label.SetValue(Grid.RowProperty, 0);
                    valueRow.Children.Add(label);

                    parent.Children.Add(valueRow);
                }
            }
        }

        /// <summary>
        /// Each tap gets a script engine from ISnippetRepository, wraps the script text in a
        /// function and calls it. Any exception is caught, and the user is asked whether to see the
        /// details.
        /// </summary>
        private ICommand RunScriptCommand(string script) => new RelayCommand(() =>
        {
            try
            {
                var engine = Bootstrapper.Resolve<ISnippetRepository>().GetScriptEngine();

                // The script becomes a function body, so "x()" turns into "return function() {
                // x(); return false; }". Run returns that function, and CallFunction invokes it; a
                // return inside the script ends it early.
                var func = (JsFunction)engine.Run("return function() { " + script + "; return false; }");
                engine.CallFunction(func);
            }
            catch (Exception ex)
            {
                var caption = "Script Error";
                // The detail text holds the short message followed by the exception's full
                // ToString, which includes its type and stack trace.
                var message = ex.Message + "\n\n" + ex;
                var pageService = Bootstrapper.Resolve<IPageService>();
                // The callback shows the second message only when the user answers Yes.
                pageService.ShowMessage("Could not run script.\n\nShow error details?", caption, MessageBoxButton.YesNo, result =>
                {
                    if (result)
                        pageService.ShowMessage(message, caption);
                });
            }
        });
    }
}
