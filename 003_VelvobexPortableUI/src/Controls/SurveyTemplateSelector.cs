/*
 * Builds one view cell per survey question item, choosing its layout from the item's
 * TemplateControl string and flags, for use as the item template selector of a survey list or
 * repeater. SelectTemplate picks one of three layouts: a collapsed cell, a full-width custom
 * control, or a numbered row with the label on top or at the side. GetControl then maps the
 * template string to a concrete control, and most helpers bind that control to indexer paths such
 * as [Value] on the question object. Helpers also write back into the question: DrawNumber is set
 * before any number label is built, and PrimaryControl records the control meant to take focus.
 * Theme colours, device type and screen width are read on first use and cached in static fields
 * shared by every instance, including the nested selectors created for repeaters. Taps are routed
 * through EventToScript or EventToCommand behaviours that name commands by string rather than
 * through event handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using Velvobex.Portable;
using Velvobex.Portable.Commands;
using Velvobex.Portable.Database;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Model.Survey;
using Velvobex.Portable.Models.Survey;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.UI.Behaviors;
using Velvobex.Portable.UI.Converters;
using Xamarin.Behaviors;
using Xamarin.Forms;
using XLabs.Forms.Controls;
using Color = Xamarin.Forms.Color;
using Grid = Xamarin.Forms.Grid;

namespace Velvobex.Portable.UI.Controls
{
    /// <summary>
    /// Stateless apart from the static caches, so each item is laid out only from its own question
    /// object and the container it is placed in.
    /// </summary>
    public class SurveyTemplateSelector : XLabs.Forms.Controls.DataTemplateSelector
    {
        /// <summary>
        /// One converter instance is kept and reused by ConvertGridLength for every width string
        /// parsed.
        /// </summary>
        private static readonly GridLengthTypeConverter _gridLengthConverter = new GridLengthTypeConverter();
        private static readonly HorizontalAlignmentConverter _horizontalAlignmentConverter = new HorizontalAlignmentConverter();
        /// <summary>
        /// The hardware service is resolved only on the first read of Value, so the bootstrapper
        /// must be set up before any layout code runs. The width is compared against 720 in several
        /// places to choose between compact and wide button layouts.
        /// </summary>
        private static readonly Lazy<int> _screenWidth = new Lazy<int>(() => Bootstrapper.Resolve<IHardwareService>().ScreenWidth);

        private static SyncDeviceType DeviceType
        {
            get
            {
                // When _deviceType is still null, the null-coalescing assignment asks the hardware
                // service once and stores the answer. Later reads skip the resolution, and .Value
                // unwraps the cache, which is no longer null at that point.
                return (_deviceType ?? (_deviceType = Bootstrapper.Resolve<IHardwareService>().GetDeviceType())).Value;
            }
        }

        #region Style Sheet
        /// <summary>
        /// Turns a width string from the question into a GridLength through the standard GridLength
        /// converter. For example "2*" gives a star length of weight 2, "auto" gives Auto and "120"
        /// gives an absolute 120. Anything unparsable gives the supplied default.
        /// </summary>
        private static GridLength ConvertGridLength(string length, GridLength defaultLength)
        {
            // A null or empty string never reaches the converter, so a question without a
            // LabelWidth or ControlWidth keeps the caller's default, which is Star in
            // GetLabelOnSideGrid.
            if (string.IsNullOrEmpty(length))
            {
                return defaultLength;
            }

            // Any exception from the converter is swallowed. A malformed value such as "wide"
            // quietly falls back to the default and never stops the row from being built.
            try
            {
                return (GridLength)_gridLengthConverter.ConvertFromInvariantString(length);
            }
            catch
            {
                return defaultLength;
            }
        }

        /// <summary>
        /// Each colour is read from the application resources on first access and then kept in its
        /// nullable backing field. The resource indexer throws if the key is absent, and the cast
        /// throws if the entry is not a Color. Because the value is cached, later changes to the
        /// resource do not reach cells built afterwards.
        /// </summary>
        private static Color ForegroundBrandingColor => (_foregroundBrandingColor ?? (_foregroundBrandingColor = (Color)Application.Current.Resources["ForegroundBrandingColor"])).Value;
        private static Color SecondaryForegroundColor => (_secondaryForegroundColor ?? (_secondaryForegroundColor = (Color)Application.Current.Resources["SecondaryForegroundColor"])).Value;
        private static Color HorizontalLineColor => (_horizontalLineColor ?? (_horizontalLineColor = (Color)Application.Current.Resources["HorizontalLineColor"])).Value;

        #endregion

        /// <summary>
        /// A null value in these backing fields means the resource or service has not been read
        /// yet. The properties above fill them in on their first read.
        /// </summary>
        private static Color? _foregroundBrandingColor;
        private static Color? _secondaryForegroundColor;
        private static Color? _horizontalLineColor;
        private static SyncDeviceType? _deviceType;

        #region question templates

        /// <summary>
        /// Decides the layout for one question. Hidden or invisible items get a collapsed grid.
        /// Custom templates get their control at full width. Every other item gets a row of number,
        /// label, control and details buttons, laid out by GetLabelOnTopGrid or GetLabelOnSideGrid,
        /// with an optional big-button strip below it. The result is wrapped in a MobViewCell whose
        /// visibility and redraw flags are bound to the item.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, BindableObject container)
        {
            // Both casts throw InvalidCastException if the item is not a ClrObject or if
            // TemplateControl holds a non-string value. A null TemplateControl passes the cast and
            // later falls through to the not-implemented label in GetControl.
            var question = (ClrObject)item;
            var templateControl = (string)question["TemplateControl"];

            Grid grid;

            // The Visible entry must hold a boxed bool, because unboxing null or another type
            // throws. On this path no control is built, so neither DrawNumber nor PrimaryControl
            // is written to the question.
            if ((bool)question["Visible"] == false || templateControl == "Survey.Hidden")
            {
                grid = new Grid { IsVisible = false };
            }
            else
            {
                // A single star column and a single star row hold the main content at cell (0,0).
                // Extra rows are appended further down only when the big-button strip is shown.
                grid = new Grid { Padding = 0, RowSpacing = 0, ColumnSpacing = 0 };

                #region Create the Main Element (Grid on the right of number)

                grid.ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)}
                };

                grid.RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Star },
                };

                #endregion

                // In custom mode the control draws its own label and number, so the row skips the
                // number, label and details columns. Label and ListPicker are forced into custom
                // mode because GetLabelControl and GetListPicker build their own number, and
                // GetListPicker also builds its own details buttons.
                bool custom = (bool)question["Custom"] || templateControl == "Survey.Label" || templateControl == "Survey.ListPicker";

                // This is reset to true on every selection, so a reused question starts from a
                // known state. It must be set before GetControl or the label grids call
                // GetQuestionNumber, which reads it to decide whether to print the number.
                question["DrawNumber"] = true;

                #region Repeat Header and NumLabel
                // Only answers that carry a RepeatableItemIndex take this path. The cast throws if
                // the answer entry is not an EntityStub, and indexing a null answer would fail.
                if (((EntityStub)question["answer"])["RepeatableItemIndex"] != null)
                {
                    // When the question sits inside a RepeaterView and has a non-empty Number, the
                    // number is shown in the section header instead of on the row. DrawNumber is
                    // turned off so GetQuestionNumber leaves the row's label empty.
                    if (container is RepeaterView<ClrObject> repeaterView && !String.IsNullOrEmpty(question["Number"] as string))
                    {
                        question["DrawNumber"] = false;
                        // This matches the item template built in GetOldRepeaterControl, where the
                        // inner RepeaterView sits in a grid next to a child grid with ClassId
                        // "Header" that contains a "NumLabel" label. Single throws when no child,
                        // or more than one child, has that ClassId.
                        if (repeaterView.Parent is Grid parentGrid)
                        {
                            if (parentGrid.Children.Single(t => t.ClassId == "Header") is Layout<View> sectionHeader)
                            {
                                foreach (var numLabel in sectionHeader.Children.Where(t => t.ClassId == "NumLabel"))
                                {
                                    // Setting the binding context to the question makes the
                                    // [Number] path resolve against it. Every numbered question in
                                    // the section rebinds the same labels, so the header shows the
                                    // number of whichever question was laid out last.
                                    numLabel.BindingContext = question;
                                    numLabel.SetBinding(Label.TextProperty, "[Number]");
                                }
                            }
                        }
                    }
                }
                #endregion

                #region (its a custom control) or (its not a custom controll and must use Question.PrimaryControl for main control to focus)
                // Passing FillAndExpand gives GetControl an explicit alignment, so it skips the
                // item's HorizontalAlignment entry for every template except ButtonSet.
                if (custom)
                {
                    grid.Children.Add(GetControl(question, LayoutOptions.FillAndExpand));
                }
                else
                {
                    // The item may be a plain ClrObject rather than a SurveyAnswerModel. In that
                    // case answerModel is null and bigButtons falls back to false.
                    var answerModel = question as SurveyAnswerModel;
                    bool bigButtons = answerModel?.BigButtons ?? false;

                    // The details stack is built first so that whichever label grid is chosen can
                    // place it in its trailing column.
                    Layout<View> detailsButtonStack = GetDetailsButtonStack(question, bigButtons);
                    Grid newGrid;

                    if ((bool)question["LabelOnTop"])
                    {
                        // The separator flag is the inverse of bigButtons. With big buttons the
                        // separator is drawn later, under the big-button strip, instead of inside
                        // the label grid.
                        newGrid = GetLabelOnTopGrid(question, detailsButtonStack, !bigButtons);
                    }
                    else
                    {
                        newGrid = GetLabelOnSideGrid(question, detailsButtonStack, !bigButtons);
                    }

                    grid.Children.Add(newGrid);

                    // answerModel cannot be null here, because bigButtons is only true when the
                    // cast succeeded and BigButtons was true. The grid ends up with three rows:
                    // the question grid in row 0, the big-button strip in row 1 and a one-pixel
                    // line in row 2.
                    if (bigButtons && answerModel.ShowDetailsButton && answerModel.Survey.SurveyConfig.EnableAnswerDetails)
                    {
                        // Each row definition is added before the child placed in it, so the row
                        // indices 1 and 2 used by Children.Add refer to rows that already exist.
                        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                        grid.Children.Add(GetBigButtonsStack(answerModel), 0, 1);

                        // An absolute one-unit row holds the line at exactly its requested height,
                        // whatever the content above it measures.
                        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Absolute) });
                        grid.Children.Add(new BoxView { Color = HorizontalLineColor, HeightRequest = 1 }, 0, 2);
                    }
                }
                #endregion
            }

            #region cell

            // The cell is built once for this call. Its binding context, which is the list item,
            // is what the [Visible] and [Redraw] paths below resolve against.
            var cell = new MobViewCell { View = grid };

            if (templateControl != "Survey.Hidden")
            {
                // Binding IsVisible lets later changes to the item's Visible entry show or hide
                // the row without selecting a new template. Cells for the hidden template are
                // never bound, so they stay collapsed.
                cell.SetBinding(MobViewCell.IsVisibleProperty, "[Visible]");
            }

            if (templateControl == "Survey.ListPicker" || templateControl == "Survey.Tabbed")
            {
                // Only for the ListPicker and Tabbed templates is the cell's Redraw property tied
                // two-way to the item's [Redraw] entry, so a change on either side reaches the
                // other.
                cell.SetBinding(MobViewCell.RedrawProperty, "[Redraw]", BindingMode.TwoWay);
            }

            #endregion

            #region return cell

            // The factory closes over the cell built above, so every call to this template returns
            // that same instance rather than building a new one.
            return new DataTemplate(() => cell);

            #endregion
        }

        #endregion

        #region Add buttons - Notes, Pictures, Corrective actions and Approval notes

        /// <summary>
        /// Builds the horizontal strip of large buttons for notes, pictures, corrective actions and
        /// approval notes. Each button is made by CreateBigButton and opens ShowDetails with a
        /// string index ("0" to "3"), and these are the same indices the small icons in
        /// GetDetailsButtonStack pass. Which buttons appear depends on the survey configuration,
        /// the read-only state and the screen width.
        /// </summary>
        protected virtual StackLayout GetBigButtonsStack(SurveyAnswerModel answerModel)
        {
            var result = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = Color.FromHex("#f0f0f0"),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.End,
                Spacing = 0
            };

            // Notes are offered while the answer is editable. A read-only answer shows the button
            // only when notes already exist, so there is something to display.
            if (!answerModel.IsReadOnly || answerModel["Notes"] != null)
            {
                result.Children.Add(CreateBigButton("NotesBigButtonLabel", "[ShowNotes]", "0", null, "[NotesBadge]", "[RequireNotes]"));
            }

            // Pictures need the survey-level switch and then either an editable answer or at least
            // one existing picture. For example, a read-only answer with PictureCount 0 shows no
            // pictures button.
            if (answerModel.Survey.SurveyConfig.EnableAnswerPictures && (!answerModel.IsReadOnly || answerModel.PictureCount != 0))
            {
                // A read-only answer passes no plus handler, so CreateBigButton omits the "+"
                // button and the user can only view existing pictures.
                result.Children.Add(CreateBigButton("PicturesBigButtonLabel", "[ShowPictures]", "1", answerModel.IsReadOnly ? null : "SurveyService.AddAnswerPicture", "[PictureCount]", "[RequirePicture]"));
            }

            if (answerModel.Survey.SurveyConfig.EnableCorrectiveActions)
            {
                // The corrective-action button always gets the AddCorrectiveAction plus handler,
                // with no read-only check here.
                result.Children.Add(CreateBigButton("CorrectiveActionsBigButtonLabel", "[ShowCorrectiveActions]", "2", "SurveyService.AddCorrectiveAction", "[CaCount]", "[RequireCorrectiveAction]"));
            }

            // Approval notes get a big button only on screens wider than 720.
            // GetDetailsButtonStack adds the approval icon only at 720 or less, so for a given
            // width the approval entry appears in at most one of the two stacks.
            if (answerModel.Survey.SurveyConfig.EnableApprovals && _screenWidth.Value > 720)
            {
                result.Children.Add(CreateBigButton("ApprovalNotesBigButtonLabel", "[ShowApprovalNotesButton]", "3", null, null, null));
            }

            return result;
        }

        /// <summary>
        /// Builds the vertical column of small icon buttons shown beside a question. The warning
        /// flag is always added. The four detail icons are added only when big buttons are off, and
        /// the approval icon only on narrow screens.
        /// </summary>
        protected virtual Layout<View> GetDetailsButtonStack(ClrObject question, bool bigButtons)
        {
            // The width is read from the shared lazy cache, so the hardware service is queried
            // only once for the whole process.
            var deviceWidth = _screenWidth.Value;

            var detailsButtons = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = 0,
                Spacing = 0,
                VerticalOptions = LayoutOptions.Start
            };

            // The warning icon passes the item's [ImportanceLabel] as its command parameter
            // through a binding, and its visibility follows [ShowWarning].
            var flagButton = CreateIcoButton('\ue624', Color.FromHex("#FFFFD700"), "Clicked", "SurveyService.ShowImportanceLabel", null, "[ImportanceLabel]", "[ShowWarning]");

            detailsButtons.Children.Add(flagButton);

            // These icons duplicate the big buttons, so they appear only when the big-button strip
            // is off. The details and notes icons both pass "0", so they open the same ShowDetails
            // index.
            if (!bigButtons)
            {
                var detailsButton = CreateIcoButton('\ue605', SecondaryForegroundColor, "Clicked", "SurveyService.ShowDetails", "0", null, "[ShowDetailsButton]");
                var notesButton = CreateIcoButton('\ue607', SecondaryForegroundColor, "Clicked", "SurveyService.ShowDetails", "0", null, "[ShowNotesButton]");
                var pictureButton = CreateIcoButton('\ue604', SecondaryForegroundColor, "Clicked", "SurveyService.ShowDetails", "1", null, "[ShowPicturesButton]");
                var caButton = CreateIcoButton('\ue608', SecondaryForegroundColor, "Clicked", "SurveyService.ShowDetails", "2", null, "[ShowCAButton]");

                detailsButtons.Children.Add(detailsButton);
                detailsButtons.Children.Add(notesButton);
                detailsButtons.Children.Add(pictureButton);
                detailsButtons.Children.Add(caButton);
            }

            // On narrow screens (720 or less) the approval-notes entry is added here as an icon
            // with index "3", because GetBigButtonsStack only adds it above that width.
            if (deviceWidth <= 720)
            {
                var approvalNoteButton = CreateIcoButton('\ue607', Color.FromHex("#FFFFD700"), "Clicked", "SurveyService.ShowDetails", "3", null, "[ShowApprovalNotesButton]");

                detailsButtons.Children.Add(approvalNoteButton);
            }

            return detailsButtons;
        }

        #endregion

        #region Add label and details into grid - LabelOnTop, LabelOnSide

        /// <summary>
        /// Lays out the label above the control in a grid of three columns (number, content,
        /// buttons) and four Auto rows. The number sits at (0,0), the label at (1,0), the control
        /// at (1,1), the optional line in row 3 and the button stack down the right side.
        /// </summary>
        private Grid GetLabelOnTopGrid(ClrObject question, Layout<View> buttonStack, bool addLine)
        {
            var grid = new Grid
            {
                Padding = new Thickness(10, 10, 0, 0),
                ColumnSpacing = 10,
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            // The two-argument Add places the number at column 0, row 0.
            grid.Children.Add(GetQuestionNumber(question));
            grid.Children.Add(GetQuestionLabel(question), 1,0);
            grid.Children.Add(GetControl(question), 1,1);

            if (addLine)
            {
                // The four-argument Add takes exclusive right and bottom bounds, so (1, 3, 3, 4)
                // spans columns 1 and 2 in row 3 and runs the line under both the content and the
                // button column.
                grid.Children.Add(new BoxView { Color = HorizontalLineColor, HeightRequest = 1, VerticalOptions = LayoutOptions.Start }, 1, 3, 3, 4);    
            }
            

            // The button stack spans rows 0 to 2 of the last column, so a tall stack of icons
            // grows the rows beside the label and control rather than pushing the line down on its
            // own.
            grid.Children.Add(buttonStack, 2, 3, 0, 3);

            return grid;
        }

        /// <summary>
        /// Lays out number, label, control and buttons side by side in a single row, with a
        /// one-unit row below it for the separator. The label and control columns take their widths
        /// from the item's LabelWidth and ControlWidth strings, falling back to Star.
        /// </summary>
        private Grid GetLabelOnSideGrid(ClrObject question, Layout<View> buttonStack, bool addLine)
        {
            var labelWidthString = question["LabelWidth"] as string;
            var controlWidthString = question["ControlWidth"] as string;
            // With LabelWidth "2*" and no ControlWidth, the label column gets weight 2 and the
            // control column weight 1. Each then receives two thirds and one third of the width
            // left after the Auto number and button columns.
            var grid = new Grid
            {
                Padding = new Thickness(10, 10, 0, 0),
                VerticalOptions = LayoutOptions.Start,
                ColumnSpacing = 10,
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = ConvertGridLength(labelWidthString, GridLength.Star) },
                    new ColumnDefinition { Width = ConvertGridLength(controlWidthString, GridLength.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(1) }
                }
            };

            grid.Children.Add(GetQuestionNumber(question));
            grid.Children.Add(GetQuestionLabel(question), 1, 0);
            // The control shares row 0 with the label. Its horizontal options come from
            // GetControl, which decides whether it stretches across column 2.
            grid.Children.Add(GetControl(question), 2, 0);

            if (addLine)
            {
                // The line sits in the one-unit row 1 and spans columns 1 to 3, so it runs under
                // the label, the control and the buttons but not under the number.
                grid.Children.Add(new BoxView { Color = HorizontalLineColor, HeightRequest = 1 }, 1, 4, 1, 2);
            }

            // The button stack occupies only row 0 of the last column, beside the label and
            // control.
            grid.Children.Add(buttonStack, 3, 4, 0, 1);

            return grid;
        }

        #endregion

        #region Create buttons for layouts - Big and Small (CreateBigButton and CreateIcoButton)

        /// <summary>
        /// Builds one large button as layered children of a two-column grid. Visual children come
        /// first: an outlined text button in column 0, an optional filled "+" button in column 1,
        /// and optional count and warning badges at (0,0). Transparent overlay buttons are added
        /// last, so they draw on top and receive the taps. The main overlay calls ShowDetails with
        /// commandParameter, and the plus overlay calls plusButtonHandler with the same parameter.
        /// </summary>
        protected static Grid CreateBigButton(string textBinding, string visibilityBinding, object commandParameter, string plusButtonHandler, string numberBadgeTextBinding, string redBadgeVisibilityBinding)
        {
            var grid = new Grid
            {
                Margin = 0,
                Padding = 0,
                ColumnSpacing = 0,
                HeightRequest = 52,
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = GridLength.Auto }
                },
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.Center
            };


            // This visibility binding has no converter, so the path must yield a bool for the
            // whole button to show or hide.
            grid.SetBinding(Grid.IsVisibleProperty, visibilityBinding);

            // This outlined button is for display only and gets no behaviour. Taps on it land on
            // the transparent overlay added at the same cell further down.
            var button = new Button
            {
                Margin = new Thickness(10, 10, 0, 10),
                Padding = new Thickness(0, 8, 0, 8),
                BackgroundColor = Color.White,
                FontSize = 12,
                FontAttributes = FontAttributes.None,
                TextColor = ForegroundBrandingColor,
                BorderColor = ForegroundBrandingColor,
                CornerRadius = 0,
                BorderWidth = 1,
                HeightRequest = 32,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                TextTransform = TextTransform.Uppercase
            };
            // The text path is used as given. Callers pass names without brackets, such as
            // "NotesBigButtonLabel", which resolve as ordinary property paths rather than indexer
            // entries.
            button.SetBinding(Button.TextProperty, textBinding);

            grid.Children.Add(button, 0, 0);

            Button button2 = null;
            // The "+" button exists only when the caller supplies a handler command. A null
            // handler leaves column 1 empty.
            if (plusButtonHandler != null)
            {
                // The margin of -1 on the left overlaps the outlined button's border, so the two
                // read as one joined control.
                button2 = new Button
                {
                    Margin = new Thickness(-1, 10, 0, 10),
                    Padding = new Thickness(-1,-5, 0, 0),
                    BackgroundColor = ForegroundBrandingColor,
                    FontSize = 28,
                    TextColor = Color.White,
                    FontAttributes = FontAttributes.None,
                    CornerRadius = 0,
                    BorderWidth = 0,
                    HeightRequest = 32,
                    WidthRequest = 32,
                    Text = "+",
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                }
                ;
                grid.Children.Add(button2, 1, 0);
            }

            // The count badge is added only when a count path is supplied. The approval-notes
            // button passes null and has none.
            if (numberBadgeTextBinding != null)
            {
                // The badge font size is 14 on Android and 10 on every other platform.
                var badge = new Badge(ForegroundBrandingColor, Device.RuntimePlatform=="Android"?14:10)
                {
                    BoxColor = ForegroundBrandingColor,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start
                };
                badge.SetBinding(Badge.TextProperty, numberBadgeTextBinding);

                // InputTransparent keeps the badge from swallowing taps meant for the buttons in
                // the same cell.
                var badgeGrid = new Grid
                {
                    Padding = 1,
                    WidthRequest = 32,
                    HeightRequest = 24,
                    Children = {badge},
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    InputTransparent = true
                };

                // The badge's visibility is driven by the same count path as its text, passed
                // through SafeBooleanConverter.
                badgeGrid.SetBinding(Grid.IsVisibleProperty, numberBadgeTextBinding, converter: new SafeBooleanConverter());

                grid.Children.Add(badgeGrid);
            }

            // The red "!" badge shows through a separate visibility path, such as [RequireNotes],
            // and not through the count.
            if (redBadgeVisibilityBinding != null)
            {
                var badge = new Badge(Color.White, 14)
                {
                    BoxColor = Color.Transparent,
                    InnerColor = Color.Red,
                    Text = "!"
                };

                var badgeGrid = new Grid
                {
                    Padding = 0,
                    WidthRequest = 24,
                    HeightRequest = 24,
                    Children = { badge },
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Start,
                    InputTransparent = true
                };

                badgeGrid.SetBinding(Grid.IsVisibleProperty, redBadgeVisibilityBinding, converter: new SafeBooleanConverter());

                grid.Children.Add(badgeGrid);
            }
            // The variable is reused for a full-cell transparent overlay. Because it is added
            // after the visual button and the badges, it sits on top of them and receives every
            // tap on column 0.
            button = new Button
            {
                Margin = 0,
                Padding = 0,
                BackgroundColor = Color.Transparent,
                TextColor = ForegroundBrandingColor,
                BorderColor = ForegroundBrandingColor,
                BorderWidth = 0,
                CornerRadius = 0,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand
            };

            grid.Children.Add(button, 0, 0);

            // The main overlay always runs SurveyService.ShowDetails. The commandParameter index
            // chooses which detail view opens.
            Interaction.SetBehaviors(button, new BehaviorCollection
                {
                    new EventToScript
                    {
                        EventName = "Clicked",
                        Command = "SurveyService.ShowDetails",
                        CommandParameter = commandParameter
                    }
                }
            );

            if (button2 != null)
            {
                // When a plus button exists, a second transparent overlay covers column 1. It is
                // 32 wide on screens of 720 or less and 42 otherwise.
                button2 = new Button
                {
                    Margin = 0,
                    Padding = 0,
                    BackgroundColor = Color.Transparent,
                    TextColor = ForegroundBrandingColor,
                    BorderColor = ForegroundBrandingColor,
                    BorderWidth = 0,
                    CornerRadius = 0,
                    WidthRequest = _screenWidth.Value <= 720 ? 32 : 42,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                grid.Children.Add(button2, 1, 0);

                // The plus overlay runs the caller's handler, for example
                // SurveyService.AddCorrectiveAction, with the same index parameter as the main
                // button.
                Interaction.SetBehaviors(button2, new BehaviorCollection
                    {
                        new EventToScript
                        {
                            EventName = "Clicked",
                            Command = plusButtonHandler,
                            CommandParameter = commandParameter
                        }
                    }
                );
            }

            return grid;
        }

        /// <summary>
        /// Builds a small icon button from a glyph label with a transparent button stacked over it
        /// in the same cell. Its click runs commandName through an EventToScript behaviour, with a
        /// literal or bound parameter, and its visibility can optionally be bound.
        /// </summary>
        protected static Grid CreateIcoButton(Char ico, Color textColor, string eventName, string commandName, object commandParameter, string commandParameterBindingPath, string visibilityBinding)
        {
            var grid = new Grid
            {
                Padding = 0,
                WidthRequest = 42,
                HeightRequest = 32
            };

            // The glyph is shown with the icon font, and ToString turns the single char into the
            // label's text.
            var label = new Label
            {
                FontFamily = "icomoon",
                FontSize = 20,
                Text = ico.ToString(),
                TextColor = textColor,
                HorizontalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Start
            };

            // The button carries no visible text (font size 1). It is added after the label, so it
            // sits on top and catches taps on the glyph.
            var button = new Button
            {
                BackgroundColor = Color.Transparent,
                CornerRadius = 0,
                FontSize = 1
            };

            var eventToScript = new EventToScript
            {
                EventName = eventName,
                Command = commandName
            };

            // A non-empty binding path takes precedence over the literal parameter. For example,
            // the warning icon binds [ImportanceLabel] and passes null as the literal.
            if (string.IsNullOrEmpty(commandParameterBindingPath))
            {
                eventToScript.CommandParameter = commandParameter;
            }
            else
            {
                eventToScript.SetBinding(EventToScript.CommandParameterProperty, commandParameterBindingPath);
            }

            Interaction.SetBehaviors(button, new BehaviorCollection { eventToScript });

            grid.Children.Add(label);
            grid.Children.Add(button);

            if (visibilityBinding != null)
            {
                // Visibility is bound only when a path is given. Otherwise the icon is always
                // shown.
                grid.SetBinding(Grid.IsVisibleProperty, visibilityBinding, converter: new SafeBooleanConverter());
            }

            return grid;
        }

        #endregion

        /// <summary>
        /// The label text is copied once from the question and not bound, so later changes to Label
        /// do not update it. FontSize must hold a boxed double or the cast throws.
        /// </summary>
        private static View GetQuestionLabel(ClrObject question)
        {
            return new Label
            {
                TextColor = SecondaryForegroundColor,
                VerticalOptions = LayoutOptions.Start,
                FontSize = (double)question["FontSize"],
                Text = (string)question["Label"]
            };
        }

        /// <summary>
        /// The text is captured when the command is created. Each execution resolves the page
        /// service and shows that text in a message.
        /// </summary>
        private static ICommand ShowAlertCommand(string text)
        {
            return new RelayCommand(() =>
            {
                Bootstrapper.Resolve<IPageService>().ShowMessage(text, null);
            });
        }

        /// <summary>
        /// Builds the question number label, coloured by whether the answer is compulsory. When the
        /// answer has help text, the number is wrapped in a horizontal stack with a help icon
        /// button. Callers receive either a Label or a StackLayout and may adjust its margin or
        /// alignment.
        /// </summary>
        private static View GetQuestionNumber(ClrObject question, bool reduceFont = false)
        {
            // Compulsory answers get the branding colour and optional ones the secondary colour.
            // The entry must hold a boxed bool.
            var required = (bool)question["Compulsory"];

            var fontSize = (double)question["FontSize"];
            // The reduced size is 80 percent of the question's font, so a FontSize of 20 becomes
            // 16. Repeater section headers use this.
            if (reduceFont)
            {
                fontSize *= .8;
            }

            var number = new Label
            {
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                LineBreakMode = LineBreakMode.WordWrap,
                FontSize = fontSize,
                TextColor = required ? ForegroundBrandingColor : SecondaryForegroundColor
            };

            // A missing or non-bool DrawNumber leaves the text empty. The label is still returned,
            // so the number column keeps its place in the row.
            if ((question["DrawNumber"] as bool?) ?? false)
            {
                number.Text = (string)question["Number"];
            }

            // Only answers of type ClientSurveyAnswer can carry help text. Any other answer type
            // gets the plain number label.
            var answer = question["answer"] as ClientSurveyAnswer;
            if (answer == null)
            {
                return number;
            }

            if (String.IsNullOrEmpty(answer.question.HelpText))
            {
                return number;
            }

            var stackLayout = new StackLayout
            {
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Orientation = StackOrientation.Horizontal
            };

            // The number is re-centred vertically so it lines up with the icon beside it.
            number.VerticalOptions = LayoutOptions.Center;

            // The negative margin pulls the help icon in against the number. Tapping it shows the
            // help text through ShowAlertCommand.
            var icon = new Button
            {
                FontFamily = "icomoon",
                Text = ((char)0xe9b6).ToString(),
                FontSize = 22,
                BackgroundColor = Color.Transparent,
                TextColor = SecondaryForegroundColor,
                HorizontalOptions = LayoutOptions.Start,
                Margin = new Thickness(-13, -3),
                Command = ShowAlertCommand(answer.question.HelpText),
                CornerRadius = 0,
                VerticalOptions = LayoutOptions.Center
            };

            stackLayout.Children.Add(number);
            stackLayout.Children.Add(icon);

            return stackLayout;
        }

        /// <summary>
        /// Maps the item's TemplateControl string to a control, records PrimaryControl for the
        /// templates that set it, and applies the final horizontal and vertical options. When the
        /// caller passes no alignment, or the template is ButtonSet, the alignment comes from the
        /// item's HorizontalAlignment entry.
        /// </summary>
        private View GetControl(ClrObject question, LayoutOptions? horizontalOptions = null)
        {
            View control;

            var templateControl = (string)question["TemplateControl"];

            // ButtonSet always reads its own HorizontalAlignment, even in the custom path where
            // FillAndExpand was passed in, because GetButtonSet needs the real alignment for its
            // grid.
            if (!horizontalOptions.HasValue || templateControl == "Survey.ButtonSet")
            {
                try
                {
                    // If the converter throws on an unexpected value, alignment falls back to
                    // Start.
                    var hAlign = (LayoutOptions)_horizontalAlignmentConverter.Convert(question["HorizontalAlignment"], typeof(LayoutOptions), null, CultureInfo.InvariantCulture);
                    horizontalOptions = hAlign;
                }
                catch
                {
                    horizontalOptions = LayoutOptions.Start;
                }
            }

            switch (templateControl)
            {
                case "Survey.Label":
                    control = GetLabelControl(question);
                    break;
                case "Survey.Txt":
                    {
                        // A Txt question becomes a single-line entry. A missing placeholder
                        // becomes "Empty" and IsEmailAddress defaults to false. The entry's length
                        // is capped at 4000 characters.
                        var tc = new ExtendedEntry
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Placeholder = question["EmptyMessage"] as string ?? "Empty",
                            ClassId = "Borderless",
                            IsEmailAddress = (bool?)question["IsEmailAddress"] ?? false,
                            MaxLength = 4000
                        };

                        // The resolved layout alignment is turned into a text alignment inside the
                        // entry. Fill, and anything else not listed, aligns text to the start.
                        switch (horizontalOptions.Value.Alignment)
                        {
                            case LayoutAlignment.Center:
                                tc.HorizontalTextAlignment = TextAlignment.Center;
                                break;

                            case LayoutAlignment.End:
                                tc.HorizontalTextAlignment = TextAlignment.End;
                                break;

                            case LayoutAlignment.Start:
                                tc.HorizontalTextAlignment = TextAlignment.Start;
                                break;
                            default:
                                tc.HorizontalTextAlignment = TextAlignment.Start;
                                break;
                        }

                        // After the mapping, the entry itself always stretches. The requested
                        // alignment now affects only where text sits inside the box.
                        horizontalOptions = LayoutOptions.FillAndExpand;
                        tc.SetBinding(Entry.TextProperty, "[Value]", BindingMode.TwoWay);
                        // IsEnabled is bound through a negating converter, so a later change to
                        // IsReadOnly enables or disables the entry. The Num, TxtA, Date and Time
                        // cases set IsEnabled once at build time instead.
                        tc.SetBinding(VisualElement.IsEnabledProperty, "[IsReadOnly]", converter: new NegatingBooleanConverter());
                        control = tc;
                        question["PrimaryControl"] = tc;
                        break;
                    }
                case "Survey.Num":
                    {
                        // Missing bounds default to the full double range and a missing precision
                        // defaults to 2. Select-all on focus is off on Android and on elsewhere.
                        var tc = new NumericEntry
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            Placeholder = question["EmptyMessage"] as string ?? "Empty",
                            ClassId = "Classic",
                            Minimum = (double?)question["Minimum"] ?? double.MinValue,
                            Maximum = (double?)question["Maximum"] ?? double.MaxValue,
                            Precision = (int?)question["Precision"] ?? 2,
                            SelectAllOnFocus = Device.RuntimePlatform != "Android",
                        };

                        // Unlike the text entry, an unlisted alignment aligns numbers to the end.
                        switch (horizontalOptions.Value.Alignment)
                        {
                            case LayoutAlignment.Center:
                                tc.HorizontalTextAlignment = TextAlignment.Center;
                                break;

                            case LayoutAlignment.End:
                                tc.HorizontalTextAlignment = TextAlignment.End;
                                break;

                            case LayoutAlignment.Start:
                                tc.HorizontalTextAlignment = TextAlignment.Start;
                                break;
                            default:
                                tc.HorizontalTextAlignment = TextAlignment.End;
                                break;
                        }

                        horizontalOptions = LayoutOptions.FillAndExpand;
                        tc.SetBinding(Entry.TextProperty, "[Value]", BindingMode.TwoWay);
                        control = tc;
                        question["PrimaryControl"] = tc;

                        tc.IsEnabled = !((question["IsReadOnly"] as bool?) ?? false);

                        break;
                    }
                case "Survey.TxtA":
                    {

                        // Height may arrive as a boxed double or a boxed int. The int form is
                        // converted, so an entry of 120 becomes 120.0.
                        var height = question["Height"] as double?;
                        if (!height.HasValue)
                        {
                            if (question["Height"] is int)
                            {
                                var heightTemp = (int)question["Height"];
                                height = Convert.ToDouble(heightTemp);
                            }
                        }

                        // A missing or NaN height falls back to 200.
                        var tc = new Editor
                        {
                            HeightRequest = height.HasValue && !double.IsNaN(height.Value) ? height.Value : 200,
                            MaxLength = 4000
                        };

                        tc.SetBinding(Editor.TextProperty, "[Value]", BindingMode.TwoWay);
                        question["PrimaryControl"] = tc;
                        control = tc;

                        tc.IsEnabled = !((question["IsReadOnly"] as bool?) ?? false);

                        break;
                    }
                case "Survey.Rad":
                case "Survey.RadH":
                case "Survey.RadV":
                    bool vertical;
                    // Plain Rad chooses its orientation from the device. RadH is always horizontal
                    // and RadV always vertical.
                    if (templateControl == "Survey.Rad")
                    {
                        // Vertical is chosen unless the Tablet flag is set in the device type, so
                        // phones stack the options and tablets lay them in a row.
                        vertical = (DeviceType & SyncDeviceType.Tablet) == 0;
                    }
                    else
                    {
                        vertical = templateControl == "Survey.RadV";
                    }

                    control = GetSimpleListPicker(question, vertical);
                    break;
                case "Survey.Chk":
                    {
                        // IsThreeState must hold a boxed bool. True selects the three-state switch
                        // and false the ordinary one.
                        if((bool)question["IsThreeState"])
                        {
                            var tc = new TristateSwitch
                            {
                                VerticalOptions = LayoutOptions.Start
                            };

                            tc.SetBinding(TristateSwitch.TristateProperty, "[Value]", BindingMode.TwoWay);
                            // The three-state switch takes read-only through its own IsReadOnly
                            // property rather than IsEnabled, and this branch does not set
                            // PrimaryControl.
                            tc.IsReadOnly = (question["IsReadOnly"] as bool?) ?? false;
                            control = tc;
                        }
                        else
                        {
                            var tc = new Switch
                            {
                                VerticalOptions = LayoutOptions.Start
                            };

                            // The ordinary switch binds through the application-wide
                            // SafeBooleanConverter resource. The lookup throws if that resource is
                            // absent.
                            tc.SetBinding(Switch.IsToggledProperty, "[Value]", BindingMode.TwoWay, converter: (IValueConverter)Application.Current.Resources["SafeBooleanConverter"]);
                            control = tc;
                            question["PrimaryControl"] = tc;

                            control.IsEnabled = !((question["IsReadOnly"] as bool?) ?? false);
                        }

                        break;
                    }
                case "Survey.ListPicker":
                    control = GetListPicker(question);
                    break;
                case "Survey.Tabbed":
                    control = GetSection(question);
                    break;
                case "Survey.Sld":
                    control = GetSlider(question);
                    break;
                case "Survey.Link":
                    control = GetLink(question);
                    break;
                case "Survey.Date":
                    {
                        var tc = new NullableDatePicker
                        {
                            Placeholder = question["EmptyMessage"] as string,
                            Format = question["Format"] as string,
                            WidthRequest = 130
                        };

                        tc.SetBinding(NullableDatePicker.NullableDateProperty, "[Value]", BindingMode.TwoWay);
                        tc.IsEnabled = !((question["IsReadOnly"] as bool?) ?? false);
                        control = tc;

                        // A disabled date picker is not recorded as PrimaryControl, so focus never
                        // lands on a control the user cannot change.
                        if (!tc.IsEnabled)
                        {
                            break;
                        }

                        question["PrimaryControl"] = tc;

                        break;
                    }
                case "Survey.Time":
                    {
                        var tc = new NullableTimePicker
                        {
                            Placeholder = question["EmptyMessage"] as string,
                            WidthRequest = 130
                        };

                        tc.SetBinding(NullableTimePicker.NullableTimeProperty, "[Value]", BindingMode.TwoWay);
                        tc.IsEnabled = !((question["IsReadOnly"] as bool?) ?? false);
                        control = tc;

                        // As with dates, only an enabled time picker becomes PrimaryControl.
                        if (!tc.IsEnabled)
                        {
                            break;
                        }

                        question["PrimaryControl"] = tc;
                        break;
                    }
                case "Survey.Button":
                    control = GetButton(question);
                    break;
                case "Survey.ButtonSet":
                    // ButtonSet receives the alignment resolved above, which places its grid of
                    // buttons.
                    control = GetButtonSet(question, horizontalOptions.Value);
                    break;
                case "Survey.Location":
                    control = GetLocationControl(question);
                    break;
                case "Survey.Picture":
                    control = GetPictureControl(question);
                    break;
                case "Survey.Repeat":
                    control = GetOldRepeaterControl(question);
                    break;
                case "Survey.RepeatHeader":
                    control = GetRepeaterControl(question);
                    break;
                case "Survey.RepeatSectionHeader":
                    control = GetRepeaterSectionHeader(question);
                    break;
                case "Survey.RepeatFooter":
                    control = GetRepeaterFooter(question);
                    break;
                case "Survey.Scan":
                    control = GetScanControl(question);
                    break;
                default:
                    // An unknown or null template shows a visible "not implemented" label instead
                    // of failing.
                    control = new Label { Text = templateControl + " not implemented" };
                    break;
            }

            // These options override any set inside the helpers, so every control ends up
            // top-aligned with the alignment resolved here.
            control.HorizontalOptions = horizontalOptions.Value;
            control.VerticalOptions = LayoutOptions.Start;

            return control;
        }




        #region Create Label control
        /// <summary>
        /// Builds the content for a Label-template question: its number and a bound text label on a
        /// light grey, padded band across the full width.
        /// </summary>
        private static Grid GetLabelControl(ClrObject question)
        {
            var labelControl = new Label { FontSize = 20 };
            labelControl.SetBinding(Label.TextProperty, "[Label]");
            labelControl.SetBinding(Label.FontSizeProperty, "[FontSize]");
            var grid = new Grid();
            grid.ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star }
            };
            grid.HorizontalOptions = LayoutOptions.FillAndExpand;
            grid.BackgroundColor = Color.FromRgb(0xf7, 0xf7, 0xf7);
            grid.Padding = new Thickness(10, 10, 10, 10);
            // An optional Colour entry is parsed as a hex string through Color.FromHex to colour
            // the text.
            if (question["Colour"] != null)
            {
                labelControl.TextColor = Color.FromHex(question["Colour"].ToString());
            }
            // The number goes in the Auto column and the label in the Star column, so long text
            // wraps beside the number.
            grid.Children.Add(GetQuestionNumber(question), 0, 0);
            grid.Children.Add(labelControl, 1, 0);
            return grid;

        }
        #endregion

        #region Create Scan Control
        /// <summary>
        /// Builds a scan row: a square button that runs the Click command, followed by a label
        /// bound to the scanned [Value]. The button is left out when the question is read-only.
        /// </summary>
        private static View GetScanControl(ClrObject question)
        {
            var isReadOnly = (question["IsReadOnly"] as bool?) ?? false;

            var scanGrid = new Grid
            {
                HeightRequest = 60,
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition {Width = new GridLength(60)}, // width of Button
                    new ColumnDefinition {Width = GridLength.Auto} // remaining width of Label
                }
            };

            Label textLabel;

            // Read-only questions show only the value label, with an empty 60-wide column before
            // it.
            if (!isReadOnly)
            {
                var button = new Button
                {
                    Text = ((char)0xeab3).ToString(),
                    FontFamily = "icomoon",
                    FontSize = 24,
                    TextColor = Color.White,
                    BackgroundColor = ForegroundBrandingColor,
                    CornerRadius = 0,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start,
                    HeightRequest = 60,
                    WidthRequest = 60
                };

                Interaction.SetBehaviors(button, new BehaviorCollection
                    {
                        new EventToScript {EventName = "Clicked", Command = "Click"},
                    }
                );

                Grid.SetColumn(button, 0);

                scanGrid.Children.Add(button, 0, 0); // button in column 0 of grid
                // The scan button is recorded as PrimaryControl only in this editable branch.
                question["PrimaryControl"] = button;
            }

            textLabel = new Label
            {
                HeightRequest = 60,
                VerticalTextAlignment = TextAlignment.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };

            // The label always shows the current [Value], so a result written back by the scan
            // appears without a rebuild.
            textLabel.SetBinding(Label.TextProperty, "[Value]");

            Grid.SetColumn(textLabel, 1);
            scanGrid.Children.Add(textLabel, 1, 0); // text label in column 1 of grid

            return scanGrid;
        }
        #endregion

        #region Create Repeater Control
        /// <summary>
        /// Builds a repeatable group in three rows: a number-and-label header in row 0, a
        /// RepeaterView of sections in row 1 and an ADD button in row 2. Each section item gets a
        /// header strip and an inner RepeaterView whose items are laid out by a new
        /// SurveyTemplateSelector. This is the layout the Header and NumLabel lookup in
        /// SelectTemplate expects.
        /// </summary>
        private static Grid GetOldRepeaterControl(ClrObject question)
        {
            // Read-only is read once here and captured by the item template, so it does not follow
            // later changes.
            var isReadOnly = (question["IsReadOnly"] as bool?) ?? false;

            var containerGrid = new Grid
            {
                Padding = new Thickness(0, 10, 0, 0),
                ColumnSpacing = 0,
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition{Width = new GridLength(1, GridUnitType.Star)},
                    new ColumnDefinition {Width = new GridLength(10)}
                },
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                    new RowDefinition {Height = GridLength.Auto},
                }
            };

            var number = GetQuestionNumber(question);
            number.HorizontalOptions = LayoutOptions.Start;
            var label = new Label
            {
                FontSize = 18,
                TextColor = SecondaryForegroundColor,
                HorizontalOptions = LayoutOptions.Start,
            };
            label.SetBinding(Label.TextProperty, "[Label]");
            label.SetBinding(Label.FontSizeProperty, "[FontSize]");
            var labelStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(10, 0, 0, 0),
                Children = { number, label }
            };
            // The header spans both columns, including the 10-unit right gutter.
            containerGrid.Children.Add(labelStack);
            Grid.SetColumnSpan(labelStack, 2);

            {
                // ADD stays in the layout when read-only but is hidden. Its click runs the Click
                // command.
                var buttonAdd = new Button
                {
                    Text = "ADD",
                    WidthRequest = 80,
                    TextColor = Color.White,
                    FontAttributes = FontAttributes.Bold,
                    FontSize = 14,
                    BackgroundColor = ForegroundBrandingColor,
                    CornerRadius = 0,
                    BorderWidth = 0,
                    HeightRequest = 40,
                    HorizontalOptions = LayoutOptions.End,
                    IsVisible = !isReadOnly
                };

                Interaction.SetBehaviors(buttonAdd, new BehaviorCollection
                    {
                        new EventToScript {EventName = "Clicked", Command = "Click"}
                    }
                );

                containerGrid.Children.Add(buttonAdd, 0, 2);
            }

            var repeater = new RepeaterView<ClrObject>
            {
                ItemTemplate = new DataTemplate(() =>
                {
                    // Opacity is read from the group question each time a section view is built. A
                    // missing value becomes an alpha of 0, which is fully transparent black.
                    var opacity = (double?)question["Opacity"];

                    var grid = new Grid
                    {
                        ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
                        RowDefinitions =
                        {
                            new RowDefinition { Height = GridLength.Auto },
                            new RowDefinition { Height = GridLength.Auto }
                        },
                        RowSpacing = 0,
                        ColumnSpacing = 0,
                        BackgroundColor = Color.FromRgba(0, 0, 0, opacity.GetValueOrDefault())
                    };

                    // A fresh selector lays out the questions inside each section. Its
                    // SelectTemplate sees this RepeaterView as the container and the surrounding
                    // grid as its parent.
                    var innerView = new RepeaterView<ClrObject>
                    {
                        ItemTemplateSelector = new SurveyTemplateSelector()
                    };

                    // Each section's questions come from its [models] entry.
                    innerView.SetBinding(RepeaterView<ClrObject>.ItemsSourceProperty, "[models]");
                    grid.Children.Add(innerView, 0, 1);

                    var button = new Button
                    {
                        BackgroundColor = Color.Transparent,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        WidthRequest = 30,
                        HeightRequest = 30,
                        CornerRadius = 0,
                        BorderWidth = 0,
                        IsVisible = !isReadOnly
                    };

                    var iconLabel = new Label
                    {
                        Text = ((char)0xe94f).ToString(),
                        FontFamily = "icomoon",
                        TextColor = SecondaryForegroundColor,
                        FontSize = 20,
                        HorizontalOptions = LayoutOptions.Center,
                        VerticalOptions = LayoutOptions.Center,
                        IsVisible = !isReadOnly
                    };

                    // The binding replaces the initial IsVisible value, so [ShowContextMenu]
                    // decides whether the remove button shows. The icon label keeps the read-only
                    // setting.
                    button.SetBinding(VisualElement.IsVisibleProperty, "[ShowContextMenu]");
                    Interaction.SetBehaviors(button, new BehaviorCollection
                        {
                            new EventToScript { EventName = "Clicked", Command = "Remove"}
                        }
                    );

                    // The "NumLabel" ClassId is what SelectTemplate searches for inside the
                    // "Header" grid to show the section's question number.
                    var groupLabel = new Label
                    {
                        ClassId = "NumLabel",
                        FontSize = 20,
                        TextColor = SecondaryForegroundColor,
                        HorizontalOptions = LayoutOptions.Start,
                        VerticalOptions = LayoutOptions.Center,
                        BackgroundColor = HorizontalLineColor
                    };

                    // Column 1 layers the remove icon and its transparent button in the same cell.
                    // The button is added last, so it takes the taps.
                    var sectionHeader = new Grid
                    {
                        ColumnSpacing = 0,
                        ColumnDefinitions =
                        {
                            new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star)},
                            new ColumnDefinition {Width = 30}
                        },
                        HorizontalOptions = LayoutOptions.FillAndExpand,
                        Padding = new Thickness(20, 0, 12, 2),
                        BackgroundColor = HorizontalLineColor,
                        ClassId = "Header",
                        Children =
                        {
                            { groupLabel, 0, 0 },
                            { iconLabel, 1, 0 },
                            { button, 1, 0 }
                        }
                    };

                    grid.Children.Add(sectionHeader, 0, 0);

                    return grid;
                })
            };

            // Sections are bound two-way, so a replaced sections collection on either side reaches
            // the other.
            repeater.SetBinding(RepeaterView<ClrObject>.ItemsSourceProperty, "[sections]", BindingMode.TwoWay);

            containerGrid.Children.Add(repeater, 0, 1);
            Grid.SetColumnSpan(repeater, 2);

            return containerGrid;
        }

        /// <summary>
        /// Builds the header row for a RepeatHeader question: its number and a bound label, plus
        /// the warning icon in a 30-wide column.
        /// </summary>
        private static Grid GetRepeaterControl(ClrObject question)
        {
            var grid = new Grid
            {
                Padding = new Thickness(0, 10, 0, 0),
                ColumnSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = 30 },
                    new ColumnDefinition { Width = 10 }
                },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };

            var number = GetQuestionNumber(question);
            number.HorizontalOptions = LayoutOptions.Start;
            var label = new Label
            {
                FontSize = 18,
                TextColor = SecondaryForegroundColor,
                HorizontalOptions = LayoutOptions.Start,
            };
            label.SetBinding(Label.TextProperty, "[Label]");
            label.SetBinding(Label.FontSizeProperty, "[FontSize]");
            var labelStack = new StackLayout()
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(10, 0, 0, 0),
                Children = { number, label }
            };
            grid.Children.Add(labelStack);
            // The label stack spans columns 0 and 1, so it shares the 30-wide column with the
            // warning icon placed there.
            Grid.SetColumnSpan(labelStack, 2);

            var warn = CreateIcoButton('\ue624', Color.FromHex("#FFFFD700"), "Clicked", "SurveyService.ShowImportanceLabel", null, "[ImportanceLabel]", "[ShowWarning]");
            grid.Children.Add(warn, 1, 0);

            return grid;
        }

        /// <summary>
        /// Builds a repeated section's header strip with the ClassId "Header". It shows the number
        /// in a smaller font and, when editable, copy and remove icons that run the Copy and Remove
        /// commands.
        /// </summary>
        private View GetRepeaterSectionHeader(ClrObject question)
        {
            #region content
            var sectionHeader = new Grid
            {
                ColumnSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength (1, GridUnitType.Star)},
                    new ColumnDefinition {Width = 30},
                    new ColumnDefinition {Width = 30}
                },
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(20, 2, 12, 2),
                BackgroundColor = HorizontalLineColor,
                ClassId = "Header"
            };

            // The number is drawn at 80 percent of the question font so it fits the compact strip.
            sectionHeader.Children.Add(GetQuestionNumber(question, true), 0, 0);

            // A missing or non-bool IsReadOnly counts as editable, so the copy and remove buttons
            // are added.
            if (!((question["IsReadOnly"] as bool?) ?? false))
            {
                var buttonCopy = new Button
                {
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 30,
                    HeightRequest = 30,
                    CornerRadius = 0,
                    BorderWidth = 0
                };

                var iconLabelCopy = new Label
                {
                    Text = ((char)0xe98a).ToString(),
                    FontFamily = "icomoon",
                    TextColor = SecondaryForegroundColor,
                    FontSize = 20,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };

                Interaction.SetBehaviors(buttonCopy, new BehaviorCollection
                    {
                        new EventToScript {EventName = "Clicked", Command = "Copy"}
                    }
                );

                var buttonRemove = new Button
                {
                    BackgroundColor = Color.Transparent,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 30,
                    HeightRequest = 30,
                    CornerRadius = 0,
                    BorderWidth = 0
                };

                var iconLabelRemove = new Label
                {
                    Text = ((char)0xe94f).ToString(),
                    FontFamily = "icomoon",
                    TextColor = SecondaryForegroundColor,
                    FontSize = 20,
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center
                };

                Interaction.SetBehaviors(buttonRemove, new BehaviorCollection
                    {
                        new EventToScript {EventName = "Clicked", Command = "Remove"}
                    }
                );

                // In each column the icon label is added before its transparent button, so the
                // button lies on top and catches the tap.
                sectionHeader.Children.Add(iconLabelRemove, 2, 0);
                sectionHeader.Children.Add(buttonRemove, 2, 0);
                sectionHeader.Children.Add(iconLabelCopy, 1, 0);
                sectionHeader.Children.Add(buttonCopy, 1, 0);
            }
            #endregion

            return sectionHeader;
        }

        /// <summary>
        /// Builds the footer under repeated sections. Read-only questions get an empty grid that
        /// keeps the row's top padding, and editable ones get an ADD button that runs Click.
        /// </summary>
        private static Grid GetRepeaterFooter(ClrObject question)
        {
            var isReadOnly = (question["IsReadOnly"] as bool?) ?? false;

            var grid = new Grid
            {
                Padding = new Thickness(0, 10, 0, 0),
                ColumnSpacing = 0,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(10) }
                },
                RowDefinitions = { new RowDefinition { Height = GridLength.Auto } }
            };

            if (isReadOnly)
            {
                return grid;
            }

            var button = new Button
            {
                Text = "ADD",
                WidthRequest = 80,
                TextColor = Color.White,
                FontAttributes = FontAttributes.Bold,
                FontSize = 14,
                BackgroundColor = ForegroundBrandingColor,
                CornerRadius = 0,
                BorderWidth = 0,
                HeightRequest = 40,
                HorizontalOptions = LayoutOptions.End
            };

            Interaction.SetBehaviors(button, new BehaviorCollection
                {
                    new EventToScript { EventName = "Clicked", Command = "Click" }
                }
            );

            grid.Children.Add(button);

            return grid;
        }
        #endregion

        #region Create Picture control
        /// <summary>
        /// Builds a picture question: a thumbnail in column 1 under a transparent button that runs
        /// Click, and a column of action buttons in column 0 (take photo, pick from library and,
        /// when editable, delete).
        /// </summary>
        private static Grid GetPictureControl(ClrObject question)
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition {Width = GridLength.Auto},
                    new ColumnDefinition {Width = GridLength.Star},
                }
            };


            var image = new Image { Aspect = Aspect.AspectFit };

            // The thumbnail entry is turned into an image source by BytesToImageConverter.
            image.SetBinding(Image.SourceProperty, "[Thumbnail]", converter: new BytesToImageConverter());

            var button = new Button
            {
                BackgroundColor = Color.Transparent,
                CornerRadius = 0
            };

            Interaction.SetBehaviors(button, new BehaviorCollection
                {
                    new EventToScript {EventName = "Clicked", Command = "Click"}
                }
            );

            grid.Children.Add(image, 1, 0);
            // The transparent button covers the thumbnail in the same cell, so tapping the picture
            // runs Click. It also becomes PrimaryControl.
            grid.Children.Add(button, 1, 0);

            var stackLayout = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                HorizontalOptions = LayoutOptions.Start,
                Spacing = 1
            };

            // The photo button takes both its caption and its glyph from bindings. Because
            // iconBinding is given, the bound [Icon] text wins over the char argument.
            stackLayout.Children.Add(CreateButtonForPictureControl("[ButtonText]", 'a', "[Icon]", "Clicked", "Click", null, "[ShowPhoto]"));
            // The library button uses a fixed glyph and the caption "Pick", and runs the Upload
            // command.
            stackLayout.Children.Add(CreateButtonForPictureControl("", '\ue9a7', null, "Clicked", "Upload", "Pick", "[ShowLibrary]"));

            if (!((question["IsReadOnly"] as bool?) ?? false))
            {
                // Delete is added only when editable and shows only while [PictureExists] allows
                // it.
                stackLayout.Children.Add(CreateButtonForPictureControl("", '\ue94f', null, "Clicked", "Remove", "Delete", "[PictureExists]"));
            }

            // The two-argument-free Add places the stack at column 0, row 0, to the left of the
            // thumbnail.
            grid.Children.Add(stackLayout);

            question["PrimaryControl"] = button;

            return grid;
        }

        /// <summary>
        /// Builds a captioned icon button: a glyph in row 0 and a caption in row 1, with a
        /// transparent button spanning both rows on top. Its visibility is bound through
        /// SafeBooleanConverter.
        /// </summary>
        private static Grid CreateButtonForPictureControl(string textBinding, char ico, string iconBinding, string eventName, string commandName, string text, string visibilityBinding)
        {
            var grid = new Grid
            {
                Padding = new Thickness(1, 5),
                WidthRequest = 60,
                HeightRequest = 55,
                RowSpacing = 0,
                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };


            var button = new Button
            {
                BackgroundColor = Color.Transparent,
                VerticalOptions = LayoutOptions.FillAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                CornerRadius = 0
            };

            Interaction.SetBehaviors(button, new BehaviorCollection
                {
                    new EventToScript {EventName = eventName, Command = commandName}
                }
            );
            var label = new Label
            {
                FontFamily = "icomoon",
                FontSize = 24,
                TextColor = SecondaryForegroundColor,
                HorizontalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            // A bound glyph takes precedence over the fixed ico char.
            if (iconBinding != null)
            {
                label.SetBinding(Label.TextProperty, iconBinding);
            }
            else
            {
                label.Text = ico.ToString();
            }

            var label2 = new Label
            {
                TextColor = SecondaryForegroundColor,
                HorizontalTextAlignment = TextAlignment.Center,
                FontSize = 12,
                LineBreakMode = LineBreakMode.WordWrap
            };

            // A non-empty literal caption wins. Otherwise the caption is bound to textBinding.
            if (string.IsNullOrEmpty(text))
            {
                label2.SetBinding(Label.TextProperty, textBinding);
            }
            else
            {
                label2.Text = text;
            }
            grid.Children.Add(label);
            grid.Children.Add(label2, 0, 1);

            // The button is added last and spans both rows, so taps on the glyph or the caption
            // both reach it.
            grid.Children.Add(button);
            Grid.SetRowSpan(button, 2);

            grid.SetBinding(Grid.IsVisibleProperty, visibilityBinding, BindingMode.OneWay, new SafeBooleanConverter());

            return grid;
        }

        #endregion

        #region Create Location control
        /// <summary>
        /// Builds a location question on a two-by-two grid: a Locate button that runs Click
        /// (editable only) and a MAP button that runs ShowMap on the top row, with longitude and
        /// latitude labels across the bottom row.
        /// </summary>
        private static Grid GetLocationControl(ClrObject question)
        {
            var isReadOnly = (question["IsReadOnly"] as bool?) ?? false;

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            if (!isReadOnly)
            {
                var button = new Button
                {
                    Text = "Locate",
                    TextColor = Color.White,
                    BackgroundColor = ForegroundBrandingColor,
                    CornerRadius = 0,
                    VerticalOptions = LayoutOptions.Center,
                    HorizontalOptions = LayoutOptions.Start,
                    HeightRequest = 40,
                    WidthRequest = 100
                };
                Interaction.SetBehaviors(button, new BehaviorCollection
                    {
                        new EventToScript {EventName = "Clicked", Command = "Click"}
                    }
                );
                grid.Children.Add(button, 0, 0);
            }
            Label latLabel = new Label();
            latLabel.SetBinding(Label.TextProperty, "[Lat]");
            Label lonLabel = new Label();
            lonLabel.SetBinding(Label.TextProperty, "[Lon]");
            // Longitude is shown before latitude, 14 units apart.
            var stackLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    lonLabel,
                    latLabel,
                },
                Spacing= 14
            };
            Grid.SetColumnSpan(stackLayout, 2);
            // The four-argument Add spans columns 0 to 1 of row 1, the same span SetColumnSpan
            // already gave.
            grid.Children.Add(stackLayout, 0,2,1,2);

            var mapButton = new Button
            {
                Text = "MAP",
                TextColor = Color.DarkBlue,
                BackgroundColor = Color.Transparent,
                CornerRadius = 0,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
                HeightRequest = 40,
                WidthRequest = 100
            };
            // MAP shows only while [ShowMapLink] allows it, whatever the read-only state.
            mapButton.SetBinding(Button.IsVisibleProperty, "[ShowMapLink]");

            Interaction.SetBehaviors(mapButton, new BehaviorCollection
                {
                    new EventToScript {EventName = "Clicked", Command = "ShowMap"}
                }
            );

            grid.Children.Add(mapButton, 1, 0);

            return grid;
        }

        #endregion

        #region Create Button and ButtonSet controls
        /// <summary>
        /// Builds a single end-aligned branded button whose text and font size are bound to the
        /// question. It runs Click and is disabled once at build time when read-only.
        /// </summary>
        private static Grid GetButton(ClrObject question)
        {
            var buttonPadding = new Thickness(15, 6);

            var grid = new Grid { Padding = buttonPadding };

            var isReadOnly = (question["IsReadOnly"] as bool?) ?? false;

            var button = new Button
            {
                BackgroundColor = ForegroundBrandingColor,
                TextColor = Color.White,
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.End,
                BorderWidth = 0,
                CornerRadius = 0,
                FontAttributes = FontAttributes.Bold,
                IsEnabled = !isReadOnly
            };

            button.SetBinding(Button.TextProperty, "[Label]");
            button.SetBinding(Button.FontSizeProperty, "[FontSize]");

            Interaction.SetBehaviors(button, new BehaviorCollection
                {
                    new EventToScript {EventName = "Clicked", Command = "Click"}
                }
            );

            grid.Children.Add(button);

            return grid;
        }

        /// <summary>
        /// Builds one coloured button per option, placed in a row or, when Vertical is true, in a
        /// column. Each button runs the Click command with an action string made from the option's
        /// Action, Reset and ConfirmationMessage entries.
        /// </summary>
        private static View GetButtonSet(ClrObject question, LayoutOptions layoutOptions)
        {
            var buttonPadding = new Thickness(15, 6);

            var isReadOnly = (question["IsReadOnly"] as bool?) ?? false;
            var vertical = (bool?)question["Vertical"] ?? false;

            #region control creation

            // The grid takes the alignment resolved in GetControl. GetControl later assigns the
            // same value again.
            var grid = new Grid { Padding = buttonPadding, HorizontalOptions = layoutOptions };

            // check if icon or normal text
            var icon = (string)question["FontFamily"] == "icomoon";

            // Options must be an ObservableCollection of ClrObject. The count is read on each
            // pass, and an empty collection yields an empty grid.
            for (var index = 0; index < ((ObservableCollection<ClrObject>)question["Options"]).Count; index++)
            {
                var option = ((ObservableCollection<ClrObject>)question["Options"])[index];

                // An option without a Colour uses the branding colour. Otherwise its hex string is
                // parsed.
                Color color = option["Colour"] == null ? ForegroundBrandingColor : Color.FromHex(option["Colour"].ToString());

                var buttonControl = new Button
                {
                    BackgroundColor = color,
                    TextColor = Color.White,
                    VerticalOptions = LayoutOptions.Start,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BorderWidth = 0,
                    CornerRadius = 0,
                    IsEnabled = !isReadOnly
                };

                // In icon mode the font is doubled and the option text is turned into a glyph by
                // TextToGlyphConverter. Otherwise the text is shown bold at the question's font
                // size.
                if (icon)
                {
                    buttonControl.FontFamily = "icomoon";
                    buttonControl.FontSize = (double)question["FontSize"] * 2;
                    buttonControl.Text = (string)TextToGlyphConverter.ObjectToGlyph(option["Text"]);
                }
                else
                {
                    buttonControl.FontAttributes = FontAttributes.Bold;
                    buttonControl.FontSize = (double)question["FontSize"];
                    buttonControl.Text = (string)option["Text"];
                }

                // Optional parts are appended with "|" separators. For example, Action "Save" with
                // Reset "true" and ConfirmationMessage "Sure?" gives "Save|true|Sure?", and with
                // no Reset it gives "Save|Sure?".
                string action = option["Action"] as string;
                if (option["Reset"] != null)
                {
                    action = action + "|" + (option["Reset"])?.ToString();
                }
                if (option["ConfirmationMessage"] != null)
                {
                    action = action + "|" + (option["ConfirmationMessage"])?.ToString();
                }

                var eventToCommand = new EventToCommand
                {
                    EventName = "Clicked",
                    CommandName = "Click",
                    CommandParameter = action
                };

                Interaction.SetBehaviors(buttonControl, new BehaviorCollection { eventToCommand });

                // The option's index picks its column, or its row when vertical, so options keep
                // their collection order on screen.
                grid.Children.Add(buttonControl, vertical ? 0 : index, vertical ? index : 0);
            }
            #endregion

            return grid;
        }
        #endregion

        #region Create Link control
        /// <summary>
        /// Builds a link-styled button bound to [Label] that runs Click. A second row can show when
        /// the link was last viewed.
        /// </summary>
        private static Grid GetLink(ClrObject question)
        {
            var grid = new Grid { HorizontalOptions = LayoutOptions.FillAndExpand, Padding = new Thickness(15, 6), RowSpacing = 0 };

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var button = new Button
            {
                HorizontalOptions = LayoutOptions.StartAndExpand,
                BackgroundColor = Color.Transparent,
                TextColor = Color.FromHex("#0077CC"),
                FontSize = (double)question["FontSize"],
                Margin = 0
            };

            button.SetBinding(Button.TextProperty, "[Label]");

            Interaction.SetBehaviors(button, new BehaviorCollection
                {
                    new EventToScript {EventName = "Clicked", Command = "Click"}
                }
            );

            grid.Children.Add(button);

            // The timestamp row is added only when ShowViewedTimestamp is true. The label is shown
            // only while [Modified] passes SafeBooleanConverter.
            if ((bool?)question["ShowViewedTimestamp"] ?? false)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var label = new Label
                {
                    HorizontalTextAlignment = TextAlignment.Start,
                    HorizontalOptions = LayoutOptions.Start,
                    VerticalOptions = LayoutOptions.Center,
                    FontSize = 12,
                    Margin = new Thickness(15, 0, 0, 0)
                };

                // In the custom date format the backslash keeps the final "d" of the word literal,
                // so it is not read as the day-of-month specifier.
                label.SetBinding(Label.TextProperty, "[Modified]", converter: new FormattingDateConverter(@"Viewe\d dd MMM yyyy HH:mm"));
                label.SetBinding(Label.IsVisibleProperty, "[Modified]", converter: new SafeBooleanConverter());

                grid.Children.Add(label, 0, 1);
            }

            return grid;
        }
        #endregion

        #region Create Slider control
        /// <summary>
        /// Builds a slider row: the current value centred in row 0 and, in row 1, the slider
        /// between its minimum and maximum labels. The slider is bound two-way to [Value] and runs
        /// Load when its binding context changes.
        /// </summary>
        private static Grid GetSlider(ClrObject question)
        {
            var grid = new Grid { Padding = new Thickness(6, 0, 6, 0), ColumnSpacing = 8, RowSpacing = 0 };

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Label left
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // The slider
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // Label right

            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });

            // Missing bounds default to 0 and 100, for the slider and its end labels alike.
            var min = (double?)question["Minimum"];
            var max = (double?)question["Maximum"];

            var slider = new ExtendedSlider
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.FillAndExpand,
                Maximum = max.GetValueOrDefault(100),
                Minimum = min.GetValueOrDefault(0)
            };

            slider.SetBinding(ExtendedSlider.NullableValueProperty, "[Value]", BindingMode.TwoWay);
            slider.IsEnabled = !((question["IsReadOnly"] as bool?) ?? false);

            // Load runs on BindingContextChanged, so it fires again whenever the control is
            // rebound to another item.
            Interaction.SetBehaviors(slider, new BehaviorCollection
                {
                    new EventToScript {Command = "Load", EventName = "BindingContextChanged"}
                }
            );

            grid.Children.Add(slider, 1, 1);

            // The bounds are formatted with "##,##0.##" in the current culture. In an English
            // culture 12345.678 becomes "12,345.68" and 0 becomes "0".
            var labelLeft = new Label
            {
                HorizontalTextAlignment = TextAlignment.End,
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                Text = min.GetValueOrDefault(0).ToString("##,##0.##")
            };

            grid.Children.Add(labelLeft, 0, 1);

            var labelRight = new Label
            {
                HorizontalTextAlignment = TextAlignment.Start,
                HorizontalOptions = LayoutOptions.Start,
                VerticalOptions = LayoutOptions.Center,
                Text = max.GetValueOrDefault(100).ToString("##,##0.##")
            };
            grid.Children.Add(labelRight, 2, 1);

            var labelCenter = new Label { HorizontalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand, HeightRequest = 30 };
            // The centre label uses the same format, so the live value and the end labels round to
            // at most two decimals alike.
            labelCenter.SetBinding(Label.TextProperty, "[Value]", stringFormat: "{0:##,##0.##}");
            grid.Children.Add(labelCenter, 1, 0);
            question["PrimaryControl"] = slider;

            return grid;
        }
        #endregion

        #region Create Section
        /// <summary>
        /// Builds a tappable section row with its number, label, bound progress bar, warning icon
        /// and separator line. A transparent button covers the first two columns and runs Click.
        /// </summary>
        private static Grid GetSection(ClrObject question)
        {
            var grid = new Grid
            {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.Start,
                Padding = new Thickness(10, 10, 0, 0),
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(30) }
                },

                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = new GridLength(4) },
                    new RowDefinition { Height = new GridLength(10) },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            grid.Children.Add(GetQuestionNumber(question), 0, 0);

            var label = new Label { FontSize = (double)question["FontSize"] };
            label.SetBinding(Label.TextProperty, "[Label]");
            grid.Children.Add(label, 1, 0);

            var progressIndicator = new ProgressBar { HeightRequest = 4, BackgroundColor = HorizontalLineColor };
            // Section progress passes through PercentageToDecimalConverter before it reaches the
            // bar.
            progressIndicator.SetBinding(ProgressBar.ProgressProperty, "[SectionProgress]", converter: new PercentageToDecimalConverter());
            grid.Children.Add(progressIndicator, 1, 1);

            // The warning icon spans rows 0 and 1 of the 30-wide column 2, outside the overlay
            // button, so its own tap still reaches it.
            var warn = CreateIcoButton('\ue624', Color.FromHex("#FFFFD700"), "Clicked", "SurveyService.ShowImportanceLabel", null, "[ImportanceLabel]", "[ShowWarning]");
            grid.Children.Add(warn, 2, 0);
            Grid.SetRowSpan(warn, 2);

            var boxView = new BoxView { HeightRequest = 1, Color = HorizontalLineColor, HorizontalOptions = LayoutOptions.FillAndExpand };
            grid.Children.Add(boxView, 1, 3);
            Grid.SetColumnSpan(boxView, 2);

            // Added last and spanning columns 0 to 1 and all four rows, the overlay takes taps on
            // the number, label and progress bar.
            var button = new Button { HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.FillAndExpand, BackgroundColor = Color.Transparent };
            grid.Children.Add(button);
            Grid.SetColumnSpan(button, 2);
            Grid.SetRowSpan(button, 4);

            Interaction.SetBehaviors(button, new BehaviorCollection
                {
                    new EventToScript {EventName = "Clicked", Command = "Click"}
                }
            );

            return grid;
        }
        #endregion

        #region Create ListPicker control - Big and Simple version
        /// <summary>
        /// Builds the full ListPicker row: its number, a picker titled with the question label, and
        /// the details icons in the trailing column. An optional big-button strip and a separator
        /// line follow below. SelectTemplate treats ListPicker as custom, so this method supplies
        /// the number and buttons that the standard row would add.
        /// </summary>
        private Grid GetListPicker(ClrObject question)
        {
            var listPicker = new ListPicker
            {
                DisplayProperty = "Text",
                LabelColor = SecondaryForegroundColor,
                ValueFontSize = 20,
                Stacked = (bool)question["LabelOnTop"],
                ValueColor = Color.Black,
                IsMultiselect = (bool?)question["IsMultiselect"] ?? false,
                Title = (string)question["Label"],
                HasLine = false,
                LabelFontSize = (double)question["FontSize"],
                Padding = new Thickness(0, 10, 0, 20),
                MaxLines = 5,
                VerticalOptions = LayoutOptions.Fill,
                SelectSingleItem = (bool?)question["SelectSingleItem"] ?? false
            };

            // Options feed the picker, the selection is two-way with [SelectedOptions], and
            // enabled state follows [IsEnabled].
            listPicker.SetBinding(ListPicker.ItemsSourceProperty, "[Options]");
            listPicker.SetBinding(ListPicker.SelectedItemsProperty, "[SelectedOptions]", BindingMode.TwoWay);
            listPicker.SetBinding(VisualElement.IsEnabledProperty, "[IsEnabled]");

            // The picker's SelectionChanged and FlyoutOpening events run script commands of the
            // same names.
            Interaction.SetBehaviors(listPicker, new BehaviorCollection
                {
                    new EventToScript
                    {
                        EventName = "SelectionChanged",
                        Command = "SelectionChanged"
                    },
                    new EventToScript
                    {
                        EventName = "FlyoutOpening",
                        Command = "FlyoutOpening"
                    }
                }
            );

            var number = GetQuestionNumber(question);
            number.Margin = new Thickness(10, 10, 0, 0);

            #region stack of ico buttons

            var model = question as SurveyAnswerModel;
            // A non-SurveyAnswerModel item counts as having no big buttons, so the small detail
            // icons are included.
            var buttons = GetDetailsButtonStack(question, model?.BigButtons ?? false);

            buttons.Margin = new Thickness(0, 10, 0, 0);

            #endregion

            var answerLayout = new Grid
            {
                ColumnSpacing = 10,
                RowSpacing = 0,
                Padding = new Thickness(0, 0, 0, 15),
                ColumnDefinitions = new ColumnDefinitionCollection
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = GridLength.Auto }
                },

                RowDefinitions = new RowDefinitionCollection
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            answerLayout.Children.Add(number);
            answerLayout.Children.Add(listPicker, 1, 0);
            answerLayout.Children.Add(buttons, 2, 0);

            // With big buttons a third row is added, and the strip spans all three columns of row
            // 1.
            if (model?.BigButtons ?? false)
            {
                answerLayout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                answerLayout.Children.Add(GetBigButtonsStack(model), 0, 3, 1, 2);
            }

            // The line always takes the last row. Without big buttons it sits in row 1 across
            // columns 1 and 2. With big buttons it sits in row 2 across all three columns, under
            // the strip.
            answerLayout.Children.Add(new BoxView { HeightRequest = 1, Color = HorizontalLineColor, HorizontalOptions = LayoutOptions.FillAndExpand }, !model?.BigButtons ?? true ? 1 : 0, 3, answerLayout.RowDefinitions.Count - 1, answerLayout.RowDefinitions.Count);

            return answerLayout;
        }

        /// <summary>
        /// Builds an inline picker for radio-style questions, stacked when vertical is true. It
        /// shows each option's Name, selects by Value and binds the chosen value two-way to
        /// [Value].
        /// </summary>
        private Grid GetSimpleListPicker(ClrObject question, bool vertical)
        {
            // The values are drawn at 75 percent of the question font. IsEnabled is read once from
            // the item and must be a boxed bool.
            var listPicker = new ListPicker
            {
                DisplayProperty = "Name",
                ValueProperty = "Value",
                LabelColor = SecondaryForegroundColor,
                Stacked = vertical,
                IsInline = true,
                ValueColor = Color.Black,
                ValueFontSize = (double)question["FontSize"] * .75,
                LabelFontSize = (double)question["FontSize"],
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0, 0, 1),
                IsEnabled = (bool)question["IsEnabled"]
            };

            if (question["FontFamily"] != null)
            {
                listPicker.FontFamily = (string)question["FontFamily"];

                // Icon-font options double the value size, so a FontSize of 16 gives 12 and then
                // 24.
                if ((string)question["FontFamily"] == "icomoon")
                {
                    listPicker.ValueFontSize *= 2;
                }
            }

            if (question["Options"] != null)
            {
                // Per-item colours are switched on when any option has a "Color" key. Options must
                // then be an ObservableCollection of ClrObject.
                if (((ObservableCollection<ClrObject>)question["Options"]).Any(o => o.AllKeys.Contains("Color")))
                {
                   listPicker.ItemColourProperty = "[Color]";
                }
            }

            listPicker.SetBinding(ListPicker.ItemsSourceProperty, "[Options]");
            listPicker.SetBinding(ListPicker.SelectedItemProperty, "[Value]", BindingMode.TwoWay);

            listPicker.HasLine = false;
            return listPicker;
        }

        #endregion
    }
}
