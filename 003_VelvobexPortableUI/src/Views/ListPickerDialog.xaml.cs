using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Model.ViewModel;
using Velvobex.Portable.Views;
using Xamarin.Forms;


namespace Velvobex.Portable.UI.Views
{
	public partial class ListPickerDialog : ViewPage, IDisposable
	{

		#region Public Events

		public event EventHandler<SelectedItemChangedEventArgs> SelectedItemChanged;
		public event EventHandler<SelectionChangedEventArgs> SelectionChanged;
		public event EventHandler<EventArgs> Closing;

		#endregion

		#region Private Fields

		private readonly bool _isMultiselect;
		private IList<PickerItem> _itemsSource;
		private readonly INotificationService _notificationService;
		private bool _isNavigating;

		#endregion

		#region Public Methods

		/// <summary>
		/// Raises the <see cref="E:Appearing" />/ event.
		/// </summary>
		protected override void OnAppearing()
		{
			base.OnAppearing();
			ViewModel.OnLoad(NavigationDirection.Forward);
		}

		/// <summary>
		/// When overridden, allows application developers to customize behavior immediately before the <see cref="P:Xamarin.Forms.Page.Disappearing" /> event is raised.
		/// </summary>
		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// While the app is in the background, unload and Closing are skipped, so handlers only
			// see Closing when the page really goes away.
			if (_notificationService.IsInBackground)
				return;

			ViewModel.OnUnload();
			Closing?.Invoke(this, new EventArgs());
		}

		/// <summary>Initializes a new instance of the <see cref="ListPickerDialog" /> class.</summary>
		/// <param name="itemsSource">The items source.</param>
		/// <param name="title">The title.</param>
		/// <param name="isMultiselect">if set to <c>true</c> [is multiselect].</param>
		public ListPickerDialog(IList<PickerItem> itemsSource, string title, bool isMultiselect)
		{
			_notificationService = Bootstrapper.Resolve<INotificationService>();
			ReferenceCounter.Register(this);
			_isMultiselect = isMultiselect;
			_itemsSource = itemsSource;

			InitializeComponent();
			ItemsListView.ItemsSource = itemsSource;
			BindingContext = new BasicDialogViewModel(Bootstrapper.Container)
			{
				PageName = GetType().Name,
				PageTitle = title
			};
		}

		#endregion



		#region Private Methods

		/// <summary>
		/// Handles the TextChanged event of the SearchBar control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="TextChangedEventArgs" /> instance containing the event data.</param>
		private void SearchTextChanged(object sender, TextChangedEventArgs e)
		{
			// Empty text restores the original list instance, not a copy. Any other text builds a
			// new list matching case-insensitively under the current culture, so "ab" matches
			// "Cab". A null SearcheableText on any item throws here.
			var filteredSource = string.IsNullOrEmpty(e.NewTextValue) ?
				_itemsSource :
				_itemsSource.Where(i => i.SearcheableText.IndexOf(e.NewTextValue, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();

			ItemsListView.ItemsSource = filteredSource;
		}

		/// <summary>
		/// Handles the OnItemTapped event of the ListView control.
		/// </summary>
		/// <param name="sender">The source of the event.</param>
		/// <param name="e">The <see cref="ItemTappedEventArgs" /> instance containing the event data.</param>
		private async void ListView_OnItemTapped(object sender, ItemTappedEventArgs e)
		{
			if (_isMultiselect)
			{
				PickerItem item = (PickerItem) e.Item;
				item.IsSelected = !item.IsSelected;
				if (SelectionChanged != null)
				{
					List<object> removedItems = new List<object>();
					List<object> addedItems = new List<object>();
					if (item.IsSelected)
						addedItems.Add(item);
					else
						removedItems.Add(item);

					// Each tap reports exactly one item, either as added or as removed, never
					// both.
					SelectionChanged?.Invoke(this, new SelectionChangedEventArgs(removedItems.ToArray(), addedItems.ToArray()));
				}
				// Clearing the ListView selection keeps the row from staying highlighted, so
				// IsSelected alone shows the multiselect state.
				ItemsListView.SelectedItem = null;
			}
			else
			{
				SelectedItemChanged?.Invoke(this, new SelectedItemChangedEventArgs(e.Item));

				// The selection event fires on every tap, but only the first tap pops the page;
				// later taps while PopAsync runs only report again.
				if (_isNavigating)
					return;

				_isNavigating = true;
				// This assumes the app's main page is a NavigationPage and that this dialog is on
				// top of its stack; any other main page makes the cast throw.
				await ((NavigationPage)Application.Current.MainPage).PopAsync(true);
				_isNavigating = false;
			}
		}

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public override void Dispose()
		{
			// Dispose does nothing while in the background, not even base.Dispose, so the lists
			// and cells stay intact until a later call.
			if (_notificationService.IsInBackground)
				return;

			try
			{
				// Cells lose their binding context and their views before the templated item
				// collection itself is disposed.
				if (ItemsListView.TemplatedItems != null)
				{
					foreach (var item in ItemsListView.TemplatedItems)
					{
						item.BindingContext = null;
						DisposeView((item as ViewCell)?.View);
					}
					ItemsListView.TemplatedItems.Dispose();
				}

				// When a search is active, ItemsSource is the filtered copy from
				// SearchTextChanged, so only that copy is cleared here; the full list is cleared
				// below through _itemsSource.
				if (ItemsListView.ItemsSource is IList<PickerItem> internalItemsSource)
				{
					internalItemsSource.Clear();
				}

				ItemsListView.ItemsSource = null;
				if (_itemsSource != null)
				{
					foreach (var pickerItem in _itemsSource)
					{
						// Picker items are detached from their payload, template and binding
						// context before the caller's list is emptied, so anyone still holding
						// that list sees it empty.
						pickerItem.Item = null;
						pickerItem.ItemTemplate = null;
						pickerItem.BindingContext = null;
					}
					_itemsSource.Clear();
					_itemsSource = null;
				}
			}
			catch (Exception ex)
			{
				Logger.GetLogger(GetType()).Warn(ex, "Error disposing of ListPickerDialog. {0}", ex.Message);
			}

			base.Dispose();
		}
		#endregion
	}

	/// <summary>
	/// A wrapper for picker items that can be selectable.
	/// </summary>
	public class PickerItem : BindableObject
	{
		/// <summary>
		/// The default value is false, and the binding is two-way so cell controls can write the
		/// selection back.
		/// </summary>
		public static readonly BindableProperty IsSelectedProperty = BindableProperty.Create(
			nameof(IsSelected),
			typeof(bool),
			typeof(PickerItem),
			false,
			BindingMode.TwoWay);

		/// <summary>
		/// Gets or sets the item.
		/// </summary>
		/// <value>The item.</value>
		public object Item { get; set; }

		/// <summary>
		/// Gets or sets the item template.
		/// </summary>
		/// <value>The item template.</value>
		public DataTemplate ItemTemplate { get; set; }


		public string SearcheableText { get; set; }

		/// <summary>
		/// Gets or sets a value indicating whether this instance is selected.
		/// </summary>
		/// <value><c>true</c> if this instance is selected; otherwise, <c>false</c>.</value>
		public bool IsSelected
		{
			get { return (bool)GetValue(IsSelectedProperty); }
			set { SetValue(IsSelectedProperty, value); }
		}

		public override string ToString()
		{
			return "PicketItem " + (Item == null ? "NULL" : Item.GetType().Name) + " " + SearcheableText;
		}
	}

	/// <summary>
	/// EventArgs class for Multiselect ListPickerView
	/// </summary>
	public class SelectionChangedEventArgs : EventArgs
	{
		public SelectionChangedEventArgs(object[] removedItems, object[] addedItems)
		{
			this.AddedItems = addedItems;
			this.RemovedItems = removedItems;
		}

		public object[] AddedItems { get; set; }
		public object[] RemovedItems { get; set; }
	}
}
