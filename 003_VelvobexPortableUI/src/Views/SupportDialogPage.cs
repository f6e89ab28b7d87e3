/*
 * Builds a support and diagnostics page whose whole layout is one grid assembled in the
 * constructor. The upper rows hold a password entry, an authenticate button, and upload, update
 * and reset controls. These are wired through bindings and EventToCommand behaviours to properties
 * and commands on the page's BindingContext, which this constructor does not set. The lower rows
 * show read-only text for the disposal and list caching strategies, camera and library options,
 * sync retention, subscription id and hardware diagnostics as indented JSON. Retention uses the
 * TimeSpan general short format, so one day and two hours prints as 1:2:00:00, and a missing
 * repository, settings object or subscription id prints as null.
 */
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Model.Helpers;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI.Controls;
using Velvobex.Portable.UI.Converters;
using Velvobex.Portable.UI.Services;
using Newtonsoft.Json;
using Xamarin.Behaviors;
using Xamarin.Forms;

namespace Velvobex.Portable.UI.Views
{
    /// <summary>
    /// Adds no members beyond the constructor, so all of the page's behaviour comes from the
    /// bindings and behaviours attached there.
    /// </summary>
    public class SupportDialogPage : ViewPage
    {
        /// <summary>
        /// Services are resolved from Bootstrapper while the view is built, so registrations must
        /// exist before the page is created. The ISyncEngine and IHardwareService results are
        /// dereferenced directly, so those two must resolve to instances. Every text below is
        /// computed once here, so later changes to the underlying settings show only on a newly
        /// created page.
        /// </summary>
        public SupportDialogPage()
        {
            // The as cast yields null when the registered camera service is not a
            // CameraServiceBase. The null-conditional checks below then leave both option texts at
            // Default instead of throwing.
            var cameraService = Bootstrapper.Resolve<ICameraService>() as CameraServiceBase;
            // Fallback texts that are kept when the service, its Options or the matching option
            // set is null.
            var cameraOptionsText = "Default";
            var libraryOptionsText = "Default";
            // Camera and library option sets are checked separately, so one can be shown in detail
            // while the other stays Default.
            if( cameraService?.Options?.CameraOptions != null )
            {
                // Joins four option values into one line under the short keys Recompress, Rotate,
                // XE and StopSync. With bool values it reads like Recompress=True, Rotate=False,
                // XE=True, StopSync=False.
                cameraOptionsText =
                    $"Recompress={cameraService.Options.CameraOptions.AllowRecompress}, Rotate={cameraService.Options.CameraOptions.TryFixRotation}, XE={cameraService.Options.CameraOptions.UseXamarinEssentials}, StopSync={cameraService.Options.CameraOptions.StopSync}";
            }

            // Same null guard as the camera options, applied to LibraryOptions.
            if( cameraService?.Options?.LibraryOptions != null )
            {
                // Uses the same key order and format as the camera line, so the Camera and Library
                // rows can be compared key by key.
                libraryOptionsText =
                    $"Recompress={cameraService.Options.LibraryOptions.AllowRecompress}, Rotate={cameraService.Options.LibraryOptions.TryFixRotation}, XE={cameraService.Options.LibraryOptions.UseXamarinEssentials}, StopSync={cameraService.Options.LibraryOptions.StopSync}";
            }

            // There are sixteen rows. Row 0 holds the header, rows 1 and 2 are fixed at 40 units
            // for the password entry and authenticate button, the rest size to content, and row 15
            // holds the diagnostics scroll view. Columns 0 and 2 are 10-unit margins, and every
            // child except the header is placed in column 1. The entry and authenticate button are
            // enabled only while IsAuthenticated is false, through NegatingBooleanConverter. The
            // upload, progress, status, update and reset controls are visible only while it is
            // true. Upload is disabled while Canceling is true, and update and reset are disabled
            // while IsWorking is true.
            Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = 40 },
                    new RowDefinition { Height = 40 },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }, 
                    new RowDefinition { Height = GridLength.Auto }, 
                    new RowDefinition { Height = GridLength.Auto }, 
                    new RowDefinition { Height = GridLength.Auto }, 
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }, 
                    new RowDefinition { Height = GridLength.Auto }, 
                    new RowDefinition { Height = GridLength.Auto }, 
                    new RowDefinition { Height = GridLength.Auto }, 
                    new RowDefinition { Height = GridLength.Auto }, 
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = 10 },
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = 10 }
                },
                RowSpacing = 10,
                Children =
                {
                    new MobHeader { }.Column( 0, 3 ).Row( 0 ),

                    new Entry
                        {
                            WidthRequest = 200, IsPassword = true,
                            VerticalOptions = LayoutOptions.Center
                        }
                        .Bind(Entry.TextProperty, "Password",BindingMode.TwoWay)
                        .Bind(VisualElement.IsEnabledProperty, "IsAuthenticated",
                            converter: new NegatingBooleanConverter(),
                            mode: BindingMode.OneWay)
                        .Bind(Entry.PlaceholderProperty, "T[AuthenticateButton|Authenticate]")
                        .Column(1)
                        .Row(1),


                    new Button
                        {
                            HeightRequest = 40,
                            WidthRequest = 200,
                            FontAttributes = FontAttributes.Bold,
                            HorizontalOptions = LayoutOptions.Start,
                            FontSize = 14,
                            CornerRadius = 0,
                            TextColor = Color.White,
                            BackgroundColor = (Color) (Xamarin.Forms.Application.Current.Resources["ForegroundBrandingColor"])
                        }
                        .Bind(VisualElement.IsEnabledProperty, "IsAuthenticated", converter: new NegatingBooleanConverter(), mode: BindingMode.OneWay)
                        .Bind(Button.TextProperty, "T[AuthenticateButton|Authenticate]")
                        .Behaviours(
                            new EventToCommand
                            {
                                EventName = "Clicked"
                            }.Bind(EventToCommand.CommandProperty, "AuthenticateCommand")
                        )
                        .Column(1)
                        .Row(2),


                    new Label
                    {
                        FontSize = 18,
                    }
                    .Bind(VisualElement.IsVisibleProperty, "IsAuthenticated")
                    .Bind(Label.TextProperty, "T[UploadDatabaseLabel|Upload Database To Velvobex Server]")
                    .Column(1)
                    .Row(3),


                    new Button
                        {
                            HeightRequest = 40,
                            WidthRequest = 200,
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 14,
                            CornerRadius = 0,
                            HorizontalOptions = LayoutOptions.Start,
                            TextColor = Color.White,
                            BackgroundColor = (Color) (Xamarin.Forms.Application.Current.Resources["ForegroundBrandingColor"])
                        }
                        .Bind(VisualElement.IsVisibleProperty, "IsAuthenticated")
                        .Bind(VisualElement.IsEnabledProperty, "Canceling", converter: new NegatingBooleanConverter(), mode: BindingMode.OneWay)
                        .Bind(Button.TextProperty, "ButtonText")
                        .Behaviours(
                            new EventToCommand
                            {
                                EventName = "Clicked"
                            }.Bind(EventToCommand.CommandProperty, "ScanClickedCommand")
                        )
                        .Column(1)
                        .Row(4),


                    new LightProgressBar()
                        {HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = 4, Color = (Color) (Xamarin.Forms.Application.Current.Resources["ForegroundBrandingColor"])}
                        .Bind(LightProgressBar.ProgressValueProperty, "[UploadProgress]")
                        .Bind(VisualElement.IsVisibleProperty, "IsAuthenticated")
                        .Column(1)
                        .Row(5),
                    new Label()
                        .Bind(Label.TextProperty, "[UploadStatus]")
                        .Bind(VisualElement.IsVisibleProperty, "IsAuthenticated")
                        .Column(1)
                        .Row(6),

                    new Button
                        {
                            HeightRequest = 40,
                            WidthRequest = 200,
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 14,
                            CornerRadius = 0,
                            Text = "Update System",
                            HorizontalOptions = LayoutOptions.Start,
                            TextColor = Color.White,
                            BackgroundColor = (Color) (Xamarin.Forms.Application.Current.Resources["ForegroundBrandingColor"])
                        }
                        .Bind(VisualElement.IsVisibleProperty, "IsAuthenticated")
                        .Bind(VisualElement.IsEnabledProperty, "IsWorking", converter: new NegatingBooleanConverter(), mode: BindingMode.OneWay)
                        .Behaviours(
                            new EventToCommand
                            {
                                EventName = "Clicked"
                            }.Bind(EventToCommand.CommandProperty, "UpdateSystemClickedCommand")
                        )
                        .Column(1)
                        .Row(7),


                    new Button
                        {
                            HeightRequest = 40,
                            WidthRequest = 200,
                            FontAttributes = FontAttributes.Bold,
                            FontSize = 14,
                            CornerRadius = 0,
                            HorizontalOptions = LayoutOptions.Start,
                            TextColor = Color.White,
                            BackgroundColor = (Color) (Xamarin.Forms.Application.Current.Resources["ForegroundBrandingColor"])
                        }
                        .Bind(VisualElement.IsVisibleProperty, "IsAuthenticated")
                        .Bind(VisualElement.IsEnabledProperty, "IsWorking", converter: new NegatingBooleanConverter(), mode: BindingMode.OneWay)
                        .Bind(Button.TextProperty, "T[DeleteDatabaseButton|Reset Device]")
                        .Behaviours(
                            new EventToCommand
                            {
                                EventName = "Clicked"
                            }.Bind(EventToCommand.CommandProperty, "ResetDatabaseClickedCommand")
                        )
                        .Column(1)
                        .Row(8),

                    new Label()
                        .Apply( p =>
                        {
                            // Read once when the label is built: SkipDisposal true shows Dirty,
                            // and false shows Default.
                            p.Text = $"Disposal Strategy: {( DeviceConfigurationHelper.SkipDisposal ? "Dirty" : "Default" )}";
                        } )
                        .Column( 1 ).Row( 9 ),
                    new Label()
                        .Apply( p =>
                        {
                            // A null ListDialogCachingStrategy shows Default; otherwise the
                            // value's own ToString text is displayed.
                            p.Text = $"List Caching Strategy: {( DeviceConfigurationHelper.ListDialogCachingStrategy?.ToString() ?? "Default" )}";
                        } )
                        .Column( 1 ).Row( 10 ),
                    new Label()
                        {
                            Text = $"Camera: {cameraOptionsText}",
                        }
                        .Column( 1 ).Row( 11 ),
                    new Label()
                        {
                            Text = $"Library: {libraryOptionsText}",
                        }
                        .Column( 1 ).Row( 12 ),
                    new Label()
                        {
                            Text = $"Retention: {Bootstrapper.Resolve<ISyncEngine>().ProcessedRetentionTimeSpan.ToString( "g" )}",
                        }
                        .Column( 1 ).Row( 13 ),
                    new Label()
                        {
                            Text = $"Subscription: {( Bootstrapper.Resolve<IConfigurationRepository>()?.GetAppSettings()?.MonthlySubscriptionId ) ?? "null"}",
                        }
                        .Column( 1 ).Row( 14 ),
                    new ScrollView
                        {
                            Content = new Label
                                {
                                    Text = JsonConvert.SerializeObject(Bootstrapper.Resolve<IHardwareService>().GetDiagnostics(),Formatting.Indented)
                                }
                        }
                        .Column(1)
                        .Row(15)
                }
            };
        }
    }
}
