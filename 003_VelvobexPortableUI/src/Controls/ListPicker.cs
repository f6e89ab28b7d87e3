/*
 * A Xamarin.Forms Grid control that lets the user pick one or several entries from ItemsSource. It
 * shows them either as an inline row or column of toggle buttons, or as a summary row that opens a
 * ListPickerDialog page when tapped. Bindable property changes funnel into Bind, which builds the
 * needed container once through EnsureContainer and then syncs either the toggle states or the
 * title, detail and hint labels. Choices from the dialog or from an inline tap are stored as
 * values produced by GetItemValue, in SelectedItem for single choice or in the SelectedItems list
 * for multiple choice, and the SelectionChanged and SelectedItemChanged events are raised after
 * storing. SelectedItem and SelectedItems mirror each other, and the _synchronisingSelection flag
 * stops their change handlers from feeding back into one another. Bind does nothing until a
 * BindingContext is set, and Dispose detaches the children so later Bind calls do nothing.
 */
using Autofac;
using Velvobex.Portable.Commands;
using Velvobex.Portable.Database;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.UI.Converters;
using Velvobex.Portable.UI.Views;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using Xamarin.Forms;
using XLabs.Forms.Controls;
using SelectionChangedEventArgs = Velvobex.Portable.UI.Views.SelectionChangedEventArgs;

namespace Velvobex.Portable.UI.Controls
{
    /// <summary>
    /// Grid subclass whose children are replaced wholesale by one of the two container builders.
    /// The title label is the only child view kept across them, because it is created in the
    /// constructor.
    /// </summary>
    public class ListPicker : Grid, IDisposable
    {
        /// <summary>
        /// Raised after a single-choice selection is stored, carrying the new SelectedItem value.
        /// </summary>
        public event EventHandler<SelectedItemChangedEventArgs> SelectedItemChanged;
        /// <summary>
        /// Raised in both modes. For single choice it carries the previous and new values; for
        /// multiple choice it carries the underlying source items rather than their values.
        /// </summary>
        public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
        /// <summary>
        /// Raised before the dialog opens; setting Cancel on the arguments stops the dialog from
        /// opening.
        /// </summary>
        public event EventHandler<CancelEventArgs> FlyoutOpening;

        private Label _titleLabel;
        private Label _hintLabel;
        private Label _detailLabelNonStacked;
        private ExtendedLabel _detailLabelStacked;
        private BoxView _line;
        private RepeaterView<PickerItem> _repeater;
        private StackLayout _lowerStack;
        /// <summary>
        /// True while the dialog page is being pushed, so a second tap in that window is ignored.
        /// </summary>
        private bool _isNavigating;
        /// <summary>
        /// Guards the SelectedItem and SelectedItems handlers against feeding changes back into
        /// each other.
        /// </summary>
        private bool _synchronisingSelection;
        /// <summary>
        /// Set while an inline tap is processed, so Bind does not re-derive toggle states from a
        /// half-updated selection.
        /// </summary>
        private bool _handlingUiChange;
        private bool _disposed;
        /// <summary>
        /// Resolved from the container on the first tap, not at construction.
        /// </summary>
        private readonly Lazy<IPageService> _pageService = new Lazy<IPageService>(() => Bootstrapper.Container.Resolve<IPageService>());
        /// <summary>
        /// Colour resources are read once at type initialisation, so these keys must exist in the
        /// application resources before the class is first used.
        /// </summary>
        private static readonly Color _secondaryForegroundColor = (Color)Application.Current.Resources["SecondaryForegroundColor"];
        private static readonly Color _placeholderColor = (Color)Application.Current.Resources["PlaceholderColor"];
        /// <summary>
        /// Most bindable properties re-run Bind when they change. ValueProperty,
        /// ExpandedItemTemplate and ItemColourProperty do not, so they are only read the next time
        /// a template is built or Bind runs for another reason.
        /// </summary>
        public static readonly BindableProperty ValueFontSizeProperty = BindableProperty.Create(nameof(ValueFontSize), typeof(double), typeof(ListPicker), 12.0, BindingMode.TwoWay, null, (bindable, value, newValue) => ((ListPicker)bindable).Bind());
        public static readonly BindableProperty LabelFontSizeProperty = BindableProperty.Create(nameof(LabelFontSize), typeof(double), typeof(ListPicker), 18.0, BindingMode.TwoWay, null, (bindable, value, newValue) => ((ListPicker)bindable).Bind());
        public static readonly BindableProperty LabelColorProperty = BindableProperty.Create(nameof(LabelColor), typeof(Color), typeof(ListPicker), Color.Black, BindingMode.TwoWay, null, (bindable, value, newValue) => ((ListPicker)bindable).Bind());
        public static readonly BindableProperty ValueColorProperty = BindableProperty.Create(nameof(ValueColor), typeof(Color?), typeof(ListPicker), null, BindingMode.TwoWay, null, (bindable, value, newValue) => ((ListPicker)bindable).Bind());
        /// <summary>
        /// ItemsSource, SelectedItem and SelectedItems have dedicated handlers that also repair the
        /// selection before calling Bind.
        /// </summary>
        public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IList), typeof(ListPicker), null, BindingMode.TwoWay, null, OnItemsSourceChanged);
        public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(ListPicker), null, BindingMode.TwoWay, null, OnSelectedItemChanged);
        /// <summary>
        /// Declared as object but read through the IList-typed SelectedItems property, so any bound
        /// non-null value must be an IList.
        /// </summary>
        public static readonly BindableProperty SelectedItemsProperty = BindableProperty.Create(nameof(SelectedItems), typeof(object), typeof(ListPicker), null, BindingMode.TwoWay, null, OnSelectedItemsChanged);
        /// <summary>
        /// Names the member shown for each item. It may be given bare or already in [Name] indexer
        /// form.
        /// </summary>
        public static readonly BindableProperty DisplayPropertyProperty = BindableProperty.Create(nameof(DisplayProperty), typeof(string), typeof(ListPicker), null, BindingMode.TwoWay, null, (bindable, value, newValue) => ((ListPicker)bindable).Bind());
        /// <summary>
        /// Names the member of an Entity or ClrObject item whose value is stored as the selection.
        /// When empty, the item itself is stored (see GetItemValue).
        /// </summary>
        public static readonly BindableProperty ValuePropertyProperty = BindableProperty.Create(nameof(ValueProperty), typeof(string), typeof(ListPicker), null, BindingMode.TwoWay, null, null);
        public static readonly BindableProperty TitleProperty = BindableProperty.Create(nameof(Title), typeof(string), typeof(ListPicker), null, BindingMode.TwoWay, null, (bindable, value, newValue) => ((ListPicker)bindable).Bind());
        public static readonly BindableProperty ExpandedItemTemplateProperty = BindableProperty.Create(nameof(ExpandedItemTemplate), typeof(DataTemplate), typeof(ListPicker), null, BindingMode.TwoWay, null, null);
        public static readonly BindableProperty StackedProperty = BindableProperty.Create(nameof(Stacked), typeof(bool), typeof(ListPicker), true, BindingMode.TwoWay, null, (bindable, value, newValue) => ((ListPicker)bindable).Bind());
        public static readonly BindableProperty HasLineProperty = BindableProperty.Create(nameof(HasLine), typeof(bool), typeof(ListPicker), true, BindingMode.TwoWay, null, (bindable, value, newValue) => ((ListPicker)bindable).Bind());
        public static readonly BindableProperty IsMultiselectProperty = BindableProperty.Create(nameof(IsMultiselect), typeof(bool), typeof(ListPicker), false, BindingMode.TwoWay, null, (bindable, value, newValue) => ((ListPicker)bindable).Bind());
        public static readonly BindableProperty IsInlineProperty = BindableProperty.Create(nameof(IsInline), typeof(bool), typeof(ListPicker), false, BindingMode.TwoWay, null, (bindable, value, newValue) => ((ListPicker)bindable).Bind());
        public static readonly BindableProperty HintProperty = BindableProperty.Create(nameof(Hint), typeof(string), typeof(ListPicker), null, BindingMode.TwoWay, null, (bindable, value, newValue) => ((ListPicker)bindable).Bind());
        private static readonly Color _brandingColor = (Color)Application.Current.Resources["ForegroundBrandingColor"];

        /// <summary>
        /// Names an item member whose string is converted into each inline toggle's primary colour.
        /// </summary>
        public static readonly BindableProperty ItemColourPropertyProperty = BindableProperty.Create(nameof(ItemColourProperty), typeof(string), typeof(ListPicker), null, BindingMode.TwoWay, null, null);

        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(
            nameof(FontFamily),
            typeof(string),
            typeof(ListPicker),
            default(string), BindingMode.TwoWay, propertyChanged: (bindable, value, newValue) => ((ListPicker)bindable).Bind());

        /// <summary>
        /// 0 lets the stacked detail label wrap freely; above 0 it truncates at the tail.
        /// </summary>
        public static readonly BindableProperty MaxLinesProperty = BindableProperty.Create(
            nameof(MaxLines),
            typeof(int),
            typeof(ListPicker),
            0, BindingMode.TwoWay, propertyChanged: (bindable, value, newValue) => ((ListPicker)bindable).Bind());

        /// <summary>
        /// When true, a source with exactly one item gets that item selected automatically.
        /// </summary>
        public static readonly BindableProperty SelectSingleItemProperty = BindableProperty.Create(
            nameof(SelectSingleItem),
            typeof(bool),
            typeof(ListPicker),
            false, BindingMode.TwoWay, propertyChanged: (bindable, value, newValue) => ((ListPicker)bindable).Bind());

        public double ValueFontSize
        {
            get => (double)GetValue(ValueFontSizeProperty);
            set => SetValue(ValueFontSizeProperty, value);
        }

        public double LabelFontSize
        {
            get => (double)GetValue(LabelFontSizeProperty);
            set => SetValue(LabelFontSizeProperty, value);
        }

        public Color LabelColor
        {
            get => (Color)GetValue(LabelColorProperty);
            set => SetValue(LabelColorProperty, value);
        }

        public Color? ValueColor
        {
            get => (Color?)GetValue(ValueColorProperty);
            set => SetValue(ValueColorProperty, value);
        }

        public bool IsMultiselect
        {
            get => (bool)GetValue(IsMultiselectProperty);
            set => SetValue(IsMultiselectProperty, value);
        }

        /// <summary>
        /// Holds values as produced by GetItemValue, not the source items themselves.
        /// </summary>
        public IList SelectedItems
        {
            get => (IList)GetValue(SelectedItemsProperty);
            set => SetValue(SelectedItemsProperty, value);
        }

        /// <summary>
        /// Holds a value from GetItemValue, or null when nothing is chosen.
        /// </summary>
        public object SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public IList ItemsSource
        {
            get => (IList)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string DisplayProperty
        {
            get => (string)GetValue(DisplayPropertyProperty);
            set => SetValue(DisplayPropertyProperty, value);
        }

        public string ValueProperty
        {
            get => (string)GetValue(ValuePropertyProperty);
            set => SetValue(ValuePropertyProperty, value);
        }

        public DataTemplate ExpandedItemTemplate
        {
            get => (DataTemplate)GetValue(ExpandedItemTemplateProperty);
            set => SetValue(ExpandedItemTemplateProperty, value);
        }

        public bool HasLine
        {
            get => (bool)GetValue(HasLineProperty);
            set => SetValue(HasLineProperty, value);
        }

        public bool Stacked
        {
            get => (bool)GetValue(StackedProperty);
            set => SetValue(StackedProperty, value);
        }

        public bool IsInline
        {
            get => (bool)GetValue(IsInlineProperty);
            set => SetValue(IsInlineProperty, value);
        }


        public string ItemColourProperty
        {
            get => (string)GetValue(ItemColourPropertyProperty);
            set => SetValue(ItemColourPropertyProperty, value);
        }

        public string FontFamily
        {
            get => (string)GetValue(FontFamilyProperty);
            set => SetValue(FontFamilyProperty, value);
        }

        public int MaxLines
        {
            get => (int)GetValue(MaxLinesProperty);
            set => SetValue(MaxLinesProperty, value);
        }

        public bool SelectSingleItem
        {
            get => (bool)GetValue(SelectSingleItemProperty);
            set => SetValue(SelectSingleItemProperty, value);
        }

        public string Hint
        {
            get => (string)GetValue(HintProperty);
            set => SetValue(HintProperty, value);
        }

        /// <summary>
        /// The title label is made here rather than in CreateDialogContainer, so it exists before
        /// any container is built. The rest of the visual tree waits for EnsureContainer.
        /// </summary>
        public ListPicker()
        {
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.Start;
            Padding = new Thickness(5, 0, 0, 0);
            _titleLabel = new ExtendedLabel { MaxLines = 5 };
            ReferenceCounter.Register(this);
        }

        /// <summary>
        /// Rebinding on every context change also covers the first assignment, which is when Bind
        /// first builds the container.
        /// </summary>
        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            Bind();
        }

        /// <summary>
        /// Builds the container matching IsInline only if its marker field is still null. Each
        /// builder clears Children first, so building the other kind replaces the current visuals.
        /// </summary>
        private void EnsureContainer()
        {
            if (IsInline)
            {
                if (_repeater is null)
                {
                    CreateInlineContainer();
                }
            }
            else
            {
                if (_detailLabelStacked == null)
                {
                    CreateDialogContainer();
                }
            }
        }

        /// <summary>
        /// Inline mode: one toggle per item in a RepeaterView, laid out vertically when Stacked and
        /// horizontally otherwise.
        /// </summary>
        private void CreateInlineContainer()
        {
            Children.Clear();
            // Clearing recognizers removes the tap handler that a dialog container may have added,
            // so inline items are not also opening the dialog.
            GestureRecognizers.Clear();


            RowSpacing = 0;

            // When not stacked, the repeater sits centred if the control itself is centred, and at
            // the end otherwise.
            _repeater = new RepeaterView<PickerItem>
            {
                Orientation = Stacked ? StackOrientation.Vertical : StackOrientation.Horizontal,
                Spacing = -1,
                Padding = 0,      
                ItemTemplate = GetItemTemplate(true),
                HorizontalOptions = Stacked ? LayoutOptions.Fill : HorizontalOptions.Alignment == LayoutAlignment.Center ? LayoutOptions.Center : LayoutOptions.End,
                ItemClickCommand = new RelayCommand<PickerItem>(OnInlineItemTapped)
            };

            if (Stacked)
            {
                Children.Add(_repeater); 
            }
            else
            {
                Children.Add(new StackLayout { Spacing = 0, Children = { _repeater } });
            }
        }



        /// <summary>
        /// Dialog mode: a two-row grid. The top row holds the title and stacked detail on the left,
        /// the non-stacked detail in the middle and a fixed 30-unit arrow column on the right; the
        /// lower row holds the hint and the line.
        /// </summary>
        private void CreateDialogContainer()
        {
            Children.Clear();
            // Recognizers are cleared before the tap handler is added, so a rebuild does not
            // attach ListPickerTapped twice.
            GestureRecognizers.Clear();
            var tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += ListPickerTapped;
            GestureRecognizers.Add(tapGestureRecognizer);
            RowSpacing = 0;

            ColumnDefinitions = new ColumnDefinitionCollection()
            {
                new ColumnDefinition {Width = GridLength.Auto},
                new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)},
                new ColumnDefinition {Width = new GridLength(30)}
            };

            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition {Height = GridLength.Auto},
                new RowDefinition {Height = GridLength.Auto}
            };


            var panel = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 0, Padding = 0, VerticalOptions = LayoutOptions.Center };
            // The title and the stacked detail share one horizontal panel, so in stacked mode the
            // value follows the title on the same line.
            panel.Children.Add(_titleLabel);
            _detailLabelStacked = new ExtendedLabel
            {
                FontSize = 12
            };
            panel.Children.Add(_detailLabelStacked);
            Children.Add(panel);
            _detailLabelNonStacked = new Label
            {
                HorizontalOptions = LayoutOptions.End,
                TextColor = _secondaryForegroundColor,
                FontSize = 16,
                VerticalOptions = LayoutOptions.Center,
                LineBreakMode = LineBreakMode.TailTruncation
            };
            // Column 1, row 0. It is used only when Stacked is false; otherwise Bind leaves its
            // text null.
            Children.Add(_detailLabelNonStacked, 1, 0);
            // A glyph from the icomoon font drawn in the fixed right column.
            var arrowLabel = new Label
            {
                FontFamily = "icomoon",
                Text = char.ConvertFromUtf32(0xE94A),
                TextColor = _secondaryForegroundColor,
                FontSize = 18,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
            Children.Add(arrowLabel, 2, 0);
            _lowerStack = new StackLayout { Orientation = StackOrientation.Horizontal, Spacing = 10, Padding = 0, VerticalOptions = LayoutOptions.Center };
            // Spans columns 0 to 3 of row 1, the full width under the top row. Bind inserts the
            // hint and the line here.
            Children.Add(_lowerStack, 0, 3, 1, 2);
        }

        /// <summary>
        /// async void because it is an event handler. The checks run in this order: enabled and not
        /// already pushing, then the FlyoutOpening veto, then a non-null ItemsSource.
        /// </summary>
        private async void ListPickerTapped(object sender, EventArgs e)
        {
            if (!IsEnabled || _isNavigating)
                return;

            if (FlyoutOpening != null)
            {
                var args = new CancelEventArgs();
                FlyoutOpening(this, args);
                if (args.Cancel)
                    return;
            }

            if (ItemsSource == null)
                return;

            // Silver marks the row as pressed until the push completes.
            BackgroundColor = Color.Silver;
            var itemTemplate = GetItemTemplate(false);
            // Each source item is wrapped in a PickerItem, flagged selected by comparing its value
            // with the current selection. For example, with ValueProperty Id and SelectedItem 7,
            // only the item whose Id is 7 starts selected.
            var pickerDialog = new ListPickerDialog(ItemsSource.Cast<object>().Select(i =>
            {
                var val = GetItemValue(i);
                return new PickerItem
                {
                    Item = i,
                    SearcheableText = GetItemText(i),
                    IsSelected = IsMultiselect ? (SelectedItems?.Contains(val) ?? false) : (val == null ? SelectedItem == null : val.Equals(SelectedItem)),
                    ItemTemplate = itemTemplate
                };
            }).ToList(), (string)GetValue(TitleProperty), IsMultiselect);

            // Only the event matching the current mode is subscribed, and PickerDialogOnClosing
            // removes the same one.
            if (IsMultiselect)
            {
                pickerDialog.SelectionChanged += PickerDialogOnSelectionChanged;
            }
            else
            {
                pickerDialog.SelectedItemChanged += PickerDialogOnSelectedItemChanged;
            }
            pickerDialog.Closing += PickerDialogOnClosing;
            try
            {
                _isNavigating = true;
                _pageService.Value?.Blur();
                // Application.Current.MainPage must be a NavigationPage, otherwise this cast
                // throws.
                await ((NavigationPage)Application.Current.MainPage).PushAsync(pickerDialog);
            }
            finally { _isNavigating = false; }
            // Runs once the push task has finished.
            BackgroundColor = Color.Transparent;
        }

        /// <summary>
        /// Each dialog is used once. Its handlers are detached and the page is disposed when it
        /// closes, which drops the dialog's references to this picker.
        /// </summary>
        private void PickerDialogOnClosing(object sender, EventArgs eventArgs)
        {
            var page = (ListPickerDialog)sender;
            if (IsMultiselect)
            {
                page.SelectionChanged -= PickerDialogOnSelectionChanged;
            }
            else
            {
                page.SelectedItemChanged -= PickerDialogOnSelectedItemChanged;
            }
            page.Closing -= PickerDialogOnClosing;
            page.Dispose();
        }

        /// <summary>
        /// The previous value is read first because assigning SelectedItem runs
        /// OnSelectedItemChanged, which rewrites SelectedItems and calls Bind before the events
        /// below are raised.
        /// </summary>
        private void PickerDialogOnSelectedItemChanged(object sender, SelectedItemChangedEventArgs args)
        {
            var previousSelectedItem = SelectedItem;
            SelectedItem = GetItemValue(((PickerItem)args.SelectedItem).Item);
            SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(new object[] { previousSelectedItem }, new object[] { SelectedItem }));
            SelectedItemChanged?.Invoke(this, new SelectedItemChangedEventArgs(SelectedItem));
        }

        /// <summary>
        /// Removals are applied before additions, so an item reported in both lists ends up
        /// present.
        /// </summary>
        private void PickerDialogOnSelectionChanged(object sender, SelectionChangedEventArgs args)
        {
            // With no bound list there is nowhere to store the change, and no event is raised.
            if (SelectedItems == null)
                return;

            foreach (var item in args.RemovedItems)
            {
                SelectedItems.Remove(GetItemValue(((PickerItem)item).Item));
            }

            foreach (var item in args.AddedItems)
            {
                SelectedItems.Add(GetItemValue(((PickerItem)item).Item));
            }

            // The events carry the underlying source items, while SelectedItems receives their
            // values.
            SelectionChanged?.Invoke(this,
                new SelectionChangedEventArgs(args.RemovedItems.Select(p => ((PickerItem)p).Item).ToArray(), args.AddedItems.Select(p => ((PickerItem)p).Item).ToArray()));
        }


        /// <summary>
        /// A null source returns at once, leaving the repeater items, the selection and the labels
        /// as they were.
        /// </summary>
        private static void OnItemsSourceChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (newValue == null)
                return;

            var picker = (ListPicker)bindable;
            picker.EnsureContainer();

            if (picker.IsInline)
            {
                // The PickerItems are created unselected and in source order. The Bind call at the
                // end sets their IsSelected flags by index.
                picker._repeater.ItemsSource = picker.ItemsSource.Cast<object>().Select(i =>

                    new PickerItem()
                    {
                        Item = i,
                        SearcheableText = picker.GetItemText(i)
                    }).ToList();
            }

            // Multiple choice: drops selected values that no longer match any value in the new
            // source.
            if (picker.IsMultiselect && picker.SelectedItems != null)
            {
                // Walks backwards so RemoveAt does not shift entries still to be checked. If the
                // list raises CollectionChanged, each removal reaches
                // SelectedItemsCollectionChanged, which sets SelectedItem to null.
                for (int i = picker.SelectedItems.Count - 1; i >= 0; i--)
                {
                    if (!picker.ItemsSource.Cast<object>().Any(t => Equals(picker.GetItemValue(t), picker.SelectedItems[i])))
                    {
                        picker.SelectedItems.RemoveAt(i);
                    }
                }
            }
            else
            {
                // Single choice with a current value absent from the new source: selects the only
                // item when SelectSingleItem is on and there is exactly one item, otherwise clears
                // the selection.
                if (!picker.IsMultiselect && picker.SelectedItem != null && (picker.ItemsSource == null ||
                     !picker.HasValue(picker.SelectedItem)))
                {
                    if (picker.SelectSingleItem && picker.ItemsSource != null &&
                        picker.ItemsSource.Count == 1)
                    {
                        picker.SelectedItem = picker.GetItemValue(picker.ItemsSource[0]);
                    }
                    else
                    {
                        picker.SelectedItem = null;
                    }
                }
                else
                {
                    if (picker.SelectSingleItem && picker.ItemsSource != null &&
                                             picker.ItemsSource.Count == 1 && picker.SelectedItem == null)
                    {
                        // Goes through PickerDialogOnSelectedItemChanged so both events are
                        // raised. The wrapper already holds the value, and GetItemValue in the
                        // handler returns it unchanged when it is neither an Entity nor a
                        // ClrObject.
                        picker.PickerDialogOnSelectedItemChanged(picker, new SelectedItemChangedEventArgs(new PickerItem { Item = picker.GetItemValue(picker.ItemsSource[0]) }));
                    }
                }
            }
            picker.Bind();
        }

        /// <summary>
        /// Linear scan comparing the given value with each item's value through Equals. The caller
        /// ensures value is not null.
        /// </summary>
        private bool HasValue(object value)
        {
            foreach (var item in ItemsSource)
            {
                if (value.Equals(GetItemValue(item)))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// For Entity or ClrObject sources, a bare DisplayProperty such as Name becomes [Name], the
        /// indexer form of a Xamarin.Forms binding path. Only the first source item is checked to
        /// decide this.
        /// </summary>
        private DataTemplate GetItemTemplate(bool inline)
        {
            var dp = DisplayProperty;

            if (dp != null && ItemsSource != null && ItemsSource.Count > 0 && !dp.StartsWith("[") && (ItemsSource[0] is Database.Entity || ItemsSource[0] is ClrObject))
            {
                dp = "[" + dp + "]";
            }

            if (inline)
            {
                // Inline items use ExpandedItemTemplate when set. Otherwise each is a
                // ToggleButtonEx bound to the PickerItem's IsSelected, with its text bound to Item
                // or Item.[Name] through TextToGlyphConverter.
                return ExpandedItemTemplate ?? new DataTemplate(() =>
                 {
                     var expandedToggle = new ToggleButtonEx()
                     {
                         FontAttributes = FontFamily is "icomoon" ? FontAttributes.None : FontAttributes.Bold,
                         SecondaryColor = Color.White,
                         FontFamily = FontFamily,
                         FontSize = ValueFontSize
                         , Margin = new Thickness(0, 0, 1, 0)
                     };
                     expandedToggle.SetBinding(ToggleButtonEx.IsToggledProperty, nameof(PickerItem.IsSelected));
                     expandedToggle.SetBinding(ToggleButtonEx.ButtonTextProperty, dp == null ? "Item" : "Item." + dp, converter: new TextToGlyphConverter());
                     // With ItemColourProperty set, each toggle's primary colour is bound to that
                     // item member through a StringToColorConverter built with the branding
                     // colour. Without it, the branding colour is applied directly.
                     if (ItemColourProperty != null)
                     {
                         expandedToggle.SetBinding(ToggleButtonEx.PrimaryColorProperty, "Item." + ItemColourProperty, converter: new StringToColorConverter(_brandingColor));
                     }
                     else
                     {
                         expandedToggle.PrimaryColor = _brandingColor;
                     }
                     return expandedToggle;
                 });
            }

            // Dialog rows are a padded label bound to the display path, or to the whole binding
            // context when DisplayProperty is null.
            return new DataTemplate(() =>
            {
                var expandedLabelGrid = new Grid { Padding = new Thickness(10, 10, 10, 10) };
                var expandedLabel = new Label { VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.StartAndExpand, FontSize = 18 };
                expandedLabel.SetBinding(Label.TextProperty, dp ?? ".");
                expandedLabelGrid.Children.Add(expandedLabel);
                return expandedLabelGrid;
            });
        }

        /// <summary>
        /// Invoked through the repeater's ItemClickCommand, and ignored while the control is
        /// disabled.
        /// </summary>
        private void OnInlineItemTapped(PickerItem pickerItem)
        {
            if (!IsEnabled)
                return;

            // Set around the whole update, so the Bind calls triggered by the selection changes
            // below leave the toggle states alone.
            _handlingUiChange = true;

            if (IsMultiselect)
            {
                pickerItem.IsSelected = !pickerItem.IsSelected;
                // The toggled item goes into AddedItems when it became selected and into
                // RemovedItems when it was cleared, the same shape the dialog raises.
                var changedArgs = new SelectionChangedEventArgs(
                    pickerItem.IsSelected ? System.Array.Empty<object>() : new object[] { pickerItem },
                                 pickerItem.IsSelected ? new object[] { pickerItem } : System.Array.Empty<object>());
                PickerDialogOnSelectionChanged(null, changedArgs);
            }
            else
            {
                // Single choice: only the tapped PickerItem stays selected, compared by reference.
                // Tapping the selected one again still re-stores it and raises the events.
                foreach (var t in _repeater.ItemsSource)
                    t.IsSelected = (t == pickerItem);
                PickerDialogOnSelectedItemChanged(null, new SelectedItemChangedEventArgs(pickerItem));
            }

            _handlingUiChange = false;
        }

        /// <summary>
        /// When SelectedItems is bound, a new single value shrinks that list to that value alone.
        /// With [A, B] and new value B, A is removed and B kept; with [A] and new value C, A is
        /// removed and C added.
        /// </summary>
        private static void OnSelectedItemChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var listPicker = ((ListPicker)bindable);
            // Skipped while the list itself is driving the change, which is how the list-to-single
            // path avoids a loop.
            if (listPicker.SelectedItems != null && !listPicker._synchronisingSelection)
            {
                var found = false;
                listPicker._synchronisingSelection = true;
                for (int i = listPicker.SelectedItems.Count - 1; i >= 0; i--)
                {
                    // Entries are compared with != on object, which compares references.
                    if (listPicker.SelectedItems[i] != newValue)
                    {
                        listPicker.SelectedItems.RemoveAt(i);
                    }
                    else
                    {
                        found = true;
                    }
                }

                if (!found)
                {
                    listPicker.SelectedItems.Add(newValue);
                }
                listPicker._synchronisingSelection = false;
            }
            listPicker.Bind();
        }

        /// <summary>
        /// Turns a selected value or a source item into display text. With both ValueProperty and
        /// DisplayProperty set, a value that is not itself an entity is looked up among the
        /// EntityStub or ClrObject source entries whose value member equals it. For example, value
        /// 7 with an entry of Id 7 and Name Red gives Red. An empty source or no match gives an
        /// empty string.
        /// </summary>
        private string GetItemText(object item)
        {
            if (ValueProperty != null && DisplayProperty != null)
            {
                if (ItemsSource == null || ItemsSource.Count == 0)
                    return string.Empty;

                if (GetItemTextFromObjectProperty(item, out string s))
                    return s;

                foreach (var _item in ItemsSource)
                {
                    if (_item is EntityStub es)
                    {
                        if ((item == null && es[ValueProperty] == null) || (item != null && item.Equals(es[ValueProperty])))
                        {
                            return es[DisplayProperty]?.ToString() ?? string.Empty;
                        }
                    }
                    else if (_item is ClrObject co)
                    {
                        if ((item == null && co[ValueProperty] == null) || (item != null && item.Equals(co[ValueProperty])))
                        {
                            return co[DisplayProperty]?.ToString() ?? string.Empty;
                        }
                    }
                }

                return string.Empty;
            }

            // Without DisplayProperty, or for items that are neither Entity nor ClrObject, the
            // text is the item's own ToString.
            if (DisplayProperty == null)
            {
                return item.ToString();
            }

            if (GetItemTextFromObjectProperty(item, out string text))
                return text;

            return item.ToString();
        }

        /// <summary>
        /// Reads the display member from an Entity or ClrObject and returns true, with an empty
        /// string when the member is null. Other items return false so the caller can fall back.
        /// DisplayProperty must be non-null, which both callers ensure.
        /// </summary>
        private bool GetItemTextFromObjectProperty(object item, out string s)
        {
            s = null;
            var entity = item as Database.Entity;
            if (entity != null)
            {
                var itemValue = entity[StripPropertyName()];
                s = itemValue?.ToString() ?? string.Empty;
                return true;
            }

            var co = item as ClrObject;
            if (co != null)
            {
                var itemValue = co[StripPropertyName()];
                s = itemValue?.ToString() ?? string.Empty;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Central refresh run by most property changes. It returns early when disposed or without
        /// a BindingContext, builds the container if needed, and then either syncs the inline
        /// toggles or updates the dialog row labels.
        /// </summary>
        private void Bind()
        {
            if (_disposed || BindingContext == null)
                return;

            EnsureContainer();

            if (IsInline)
            {
                // Skipped during an inline tap, so flags set by OnInlineItemTapped are not
                // reapplied from a half-updated selection.
                if (_handlingUiChange)
                    return;

                // A snapshot of the PickerItems. It lines up with ItemsSource by index because
                // OnItemsSourceChanged builds it in source order.
                var items = _repeater.ItemsSource == null ? null : _repeater.ItemsSource.ToList();

                // Multiple choice only turns flags on for items whose value is in SelectedItems.
                // Clearing a flag in this mode comes from the tap toggling it.
                if (IsMultiselect && SelectedItems != null && ItemsSource != null && SelectedItems.Count > 0 && items != null)
                {
                    foreach (var item in ItemsSource.Cast<object>().Where(t => SelectedItems.Contains(GetItemValue(t))))
                    {
                        // IndexOf finds the first equal item, so duplicate source entries map to
                        // the first position.
                        var index = ItemsSource.IndexOf(item);

                        if (index >= 0)
                        {
                            var pickerItem = items.ElementAtOrDefault(index);
                            if (pickerItem != null)
                                pickerItem.IsSelected = true;
                        }
                    }
                }
                else if (!IsMultiselect && SelectedItem != null && items != null && ItemsSource != null)
                {
                    // Single choice sets every flag, true only where the item's value equals
                    // SelectedItem. It expects the snapshot to hold as many entries as
                    // ItemsSource.
                    for (var i = 0; i < ItemsSource.Count; i++)
                    {
                        var val = GetItemValue(ItemsSource[i]);
                        var isSel = val == null ? (SelectedItem == null) : val.Equals(SelectedItem);
                        items[i].IsSelected = isSel;
                    }
                }

                // Pushes a changed FontFamily onto toggles the repeater has already created. The
                // loop stops at the first child that is not a ToggleButton.
                var fontFamily = (string)GetValue(ListPicker.FontFamilyProperty);
                if (fontFamily != null)
                {
                    foreach (var child in _repeater.Children)
                    {
                        if (!(child is ToggleButton childToggle))
                            return;

                        if (childToggle.FontFamily != fontFamily)
                        {
                            childToggle.FontFamily = fontFamily;
                        }
                    }
                }
                return;
            }

            // The separator line is created once and is then only added to or removed from the
            // lower stack, never rebuilt.
            if (HasLine)
            {
                if (_line == null)
                {
                    _line = new BoxView { HeightRequest = 1, Color = (Color)Application.Current.Resources["HorizontalLineColorDark"], HorizontalOptions = LayoutOptions.FillAndExpand };
                }
                if (!_lowerStack.Children.Contains(_line))
                {
                    _lowerStack.Children.Add(_line);
                }
            }
            else
            {
                if (_line != null && _lowerStack.Children.Contains(_line))
                {
                    _lowerStack.Children.Remove(_line);
                }
            }

            string detail = string.Empty;
            // An empty hint is treated the same as no hint.
            string hint = (string)GetValue(HintProperty);
            if (hint == string.Empty)
                hint = null;
            // Detail text for multiple choice is the non-null selected values mapped through
            // GetItemText and joined with a comma and a space; for example, values 3 and 7 give
            // Red, Blue. For single choice it is the text of SelectedItem, and otherwise it is
            // empty.
            if (IsMultiselect && SelectedItems != null && SelectedItems.Count > 0)
            {
                detail = String.Join(", ", SelectedItems.Cast<object>().Where(i => i != null).Select(GetItemText).ToArray());
            }
            else if (!IsMultiselect && SelectedItem != null)
            {
                detail = GetItemText(SelectedItem);
            }

            // Stacked puts the value in the label beside the title and leaves the middle column
            // empty; not stacked does the reverse. The unused label gets the placeholder colour
            // and a fixed size of 16.
            var detailLabelNonStackedText = Stacked ? null : detail;
            // Without ValueColor, the non-stacked label keeps its current colour.
            var detailLabelNonStackedTextColor = Stacked ? _placeholderColor : ValueColor.GetValueOrDefault(_detailLabelNonStacked.TextColor);
            var detailLabelNonStackedFontSize = Stacked ? 16 : ValueFontSize;
            var detailLabelStackedText = Stacked ? detail : null;
            // A stacked value longer than 60 characters gets a trailing newline when MaxLines is
            // above 0.
            if (detailLabelStackedText != null && detailLabelStackedText.Length > 60 && MaxLines > 0)
            {
                detailLabelStackedText += Environment.NewLine;
            }
            var detailLabelStackedTextColor = Stacked ? ValueColor.GetValueOrDefault(_secondaryForegroundColor) : _placeholderColor;
            // HeightRequest 0 collapses the stacked label when there is no visible value; -1
            // returns it to its measured height.
            var detailLabelStackedHeight = Stacked ? (string.IsNullOrWhiteSpace(detail) ? 0 : -1) : 0;
            var detailLabelStackedFontSize = Stacked ? ValueFontSize : 16;
            var titleLabelText = Title;

            // The hint label is created on first need and kept at the front of the lower stack,
            // before the line.
            if (hint != null)
            {
                if (_hintLabel == null)
                {
                    _hintLabel = new Label
                    {
                        FontSize = 16,
                        TextColor = _placeholderColor,
                        HeightRequest = 22,
                        VerticalTextAlignment = TextAlignment.End
                    };
                }

                if (!_lowerStack.Children.Contains(_hintLabel))
                {
                    _lowerStack.Children.Insert(0, _hintLabel);
                }
                if (_hintLabel.Text != hint)
                {
                    _hintLabel.Text = hint;
                }
            }
            else
            {
                if (_hintLabel != null && _lowerStack.Children.Contains(_hintLabel))
                {
                    _lowerStack.Children.Remove(_hintLabel);
                }
            }

            // From here on, each label property is written only when the computed value differs
            // from the current one.
            if (_titleLabel.Text != titleLabelText)
            {
                _titleLabel.Text = titleLabelText;
            }
            if (_titleLabel.TextColor != LabelColor)
            {
                _titleLabel.TextColor = LabelColor;
            }
            if (_titleLabel.FontSize != LabelFontSize)
            {
                _titleLabel.FontSize = LabelFontSize;
            }


            if (_detailLabelNonStacked.Text != detailLabelNonStackedText)
            {
                _detailLabelNonStacked.Text = detailLabelNonStackedText;
            }
            if (_detailLabelNonStacked.TextColor != detailLabelNonStackedTextColor)
            {
                _detailLabelNonStacked.TextColor = detailLabelNonStackedTextColor;
            }
            // Font sizes are compared after Convert.ToInt32 rounding, so 16.3 and 16 count as
            // equal and no write happens.
            if (Convert.ToInt32(_detailLabelNonStacked.FontSize) != Convert.ToInt32(detailLabelNonStackedFontSize))
            {
                _detailLabelNonStacked.FontSize = detailLabelNonStackedFontSize;
            }
            if (_detailLabelStacked.Text != detailLabelStackedText)
            {
                _detailLabelStacked.Text = detailLabelStackedText;
            }
            if (_detailLabelStacked.TextColor != detailLabelStackedTextColor)
            {
                _detailLabelStacked.TextColor = detailLabelStackedTextColor;
            }
            // The current height is floored before it is compared with the whole-number target.
            if (Convert.ToInt32(Math.Floor(_detailLabelStacked.HeightRequest)) != detailLabelStackedHeight)
            {
                _detailLabelStacked.HeightRequest = detailLabelStackedHeight;
            }
            if (Convert.ToInt32(_detailLabelStacked.FontSize) != Convert.ToInt32(detailLabelStackedFontSize))
            {
                _detailLabelStacked.FontSize = detailLabelStackedFontSize;
            }
            if (_detailLabelStacked.MaxLines != MaxLines)
            {
                _detailLabelStacked.MaxLines = MaxLines;
            }
            // MaxLines above 0 truncates the tail; 0 lets the text wrap over as many lines as it
            // needs.
            var detailLabelStackedLineBreakMode = _detailLabelStacked.MaxLines > 0 ?
                LineBreakMode.TailTruncation : LineBreakMode.WordWrap;
            if (_detailLabelStacked.LineBreakMode != detailLabelStackedLineBreakMode)
            {
                _detailLabelStacked.LineBreakMode = detailLabelStackedLineBreakMode;
            }
        }

        /// <summary>
        /// Moves the CollectionChanged subscription from the old list to the new one, then sets
        /// SelectedItem from the list. The guard flag keeps OnSelectedItemChanged from rewriting
        /// the list, so only its Bind call still runs.
        /// </summary>
        private static void OnSelectedItemsChanged(BindableObject bindable, object oldvalue, object newvalue)
        {
            var listPicker = (ListPicker)bindable;
            if (oldvalue is INotifyCollectionChanged oldCollectionNotify)
            {
                oldCollectionNotify.CollectionChanged -= listPicker.SelectedItemsCollectionChanged;
            }
            if (newvalue is INotifyCollectionChanged newCollectionNotify)
            {
                newCollectionNotify.CollectionChanged += listPicker.SelectedItemsCollectionChanged;
            }
            listPicker._synchronisingSelection = true;
            // On the first assignment of an empty list, when SelectSingleItem applies to a
            // one-item source, the list is seeded with the current SelectedItem instead of
            // clearing it.
            if (IsFirstSetAndNeedsReadingFromSingleItem(listPicker, oldvalue, newvalue))
            {
                listPicker.SelectedItems.Add(listPicker.SelectedItem);
            }
            else
            {
                if (listPicker.SelectedItems == null || listPicker.SelectedItems.Count == 0)
                {
                    // If clearing, also clear the single if bound.
                    listPicker.SelectedItem = null;
                }
                else
                {
                    // Otherwise the single value follows the list: null for an empty or cleared
                    // list, else its first entry, so [5, 9] gives 5.
                    listPicker.SelectedItem = listPicker.SelectedItems[0];
                }
            }
            listPicker._synchronisingSelection = false;
            listPicker.Bind();
        }

        /// <summary>
        /// True only when the list goes from unset to set, the new list is empty, SelectSingleItem
        /// is on and the source holds exactly one item. A null source fails the last test, because
        /// the null-conditional Count does not compare equal to 1.
        /// </summary>
        private static bool IsFirstSetAndNeedsReadingFromSingleItem(ListPicker listPicker, object oldvalue, object newvalue)
        {
            return oldvalue == null &&
                    newvalue != null &&
                    listPicker.SelectedItems.Count == 0 &&
                    listPicker.SelectSingleItem &&
                    listPicker.ItemsSource?.Count == 1;
        }

        /// <summary>
        /// Reacts to edits made directly on the bound list. Outside synchronisation, SelectedItem
        /// becomes the first added entry, or null for removals and resets, which carry no new
        /// items: Add(X) gives X and Remove(X) gives null. Bind runs in every case.
        /// </summary>
        private void SelectedItemsCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            if (!_synchronisingSelection)
            {
                _synchronisingSelection = true;
                SelectedItem = args.NewItems == null || args.NewItems.Count == 0 ? null : args.NewItems[0];
                _synchronisingSelection = false;
            }
            Bind();
        }

        /// <summary>
        /// Turns [Name] back into Name for the Entity and ClrObject indexers; Trim removes every
        /// leading and trailing bracket. DisplayProperty must not be null here.
        /// </summary>
        private string StripPropertyName()
        {
            var dp = DisplayProperty;
            if (dp.StartsWith("["))
                dp = dp.Trim('[', ']');

            return dp;
        }

        /// <summary>
        /// Maps a source item to the value stored as the selection. That is the ValueProperty
        /// member of an Entity or ClrObject, and otherwise the item itself, including when
        /// ValueProperty is null or empty.
        /// </summary>
        private object GetItemValue(object item)
        {
            if (string.IsNullOrEmpty(ValueProperty))
                return item;

            if (item is Database.Entity entity)
                return entity[ValueProperty];

            if (item is ClrObject co)
                return co[ValueProperty];

            return item;
        }

        /// <summary>
        /// Clearing BindingContext first makes any Bind call it triggers return at once, and once
        /// _disposed is set every later Bind returns too. The repeater's source is cleared before
        /// the lower stack and repeater are handed to ViewPage.DisposeView.
        /// </summary>
        public void Dispose()
        {
            BindingContext = null;
            _detailLabelNonStacked = null;
            _detailLabelStacked = null;
            _hintLabel = null;
            _line = null;
            if (_lowerStack != null)
            {
                ViewPage.DisposeView(_lowerStack);
                _lowerStack = null;
            }
            if (_repeater != null)
            {
                _repeater.ItemsSource = null;
                ViewPage.DisposeView(_repeater);
                _repeater = null;
            }
            _titleLabel = null;
            Children.Clear();
            _disposed = true;
        }
    }
}
