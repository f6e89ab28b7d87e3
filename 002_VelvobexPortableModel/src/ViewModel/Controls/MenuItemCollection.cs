/*
 * Holds the menu entries of a dialog as an observable list. Each Add variant builds a MenuItem
 * with the collection's dispatcher service, appends it, and then asks the owning dialog view
 * model, if one is set, to raise its menu-changed notification. The icon variants differ only in
 * which flags they set: a plain icon, a button, or a font-glyph button. Lists bound to the
 * collection see every append through the ObservableCollection change events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Velvobex.Portable.UI;
using Velvobex.Portable.ViewModel.Controls;

namespace Velvobex.Portable.Model.ViewModel.Controls
{
    public class MenuItemCollection : ObservableCollection<MenuItem>
    {
        public BaseViewModel DialogViewModel { get; }
        public IDispatcherService DispatcherService { get; }

        public bool ShowExpandIconOnly { get; set; }

        /// <summary>
        /// Both services are read-only and are set only here, so every item created by the Add
        /// overloads shares this dispatcher.
        /// </summary>
        public MenuItemCollection(IDispatcherService dispatcherService, BaseViewModel dialogViewModel)
        {
            DialogViewModel = dialogViewModel;
            DispatcherService = dispatcherService;
        }
        /// <summary>
        /// This constructor sets neither service, so DialogViewModel and DispatcherService stay
        /// null for collections built from an existing sequence.
        /// </summary>
        public MenuItemCollection(IEnumerable<MenuItem> enumerable)
        {
            foreach (var item in enumerable)
                Add(item);

            DialogViewModel?.RaiseMenuChanged();
        }

        /// <summary>
        /// The base Add fires the collection-changed event before the dialog is told that the menu
        /// changed.
        /// </summary>
        public MenuItem Add(string text)
        {
            var item = new MenuItem(DispatcherService) {Text = text};
            Add(item);
            DialogViewModel?.RaiseMenuChanged();
            return item;
        }

        public MenuItem Add(string text, object function)
        {
            var item = new MenuItem(DispatcherService)
            {
                Text = text,
                Function = function
            };

            Add(item);
            DialogViewModel?.RaiseMenuChanged();
            return item;
        }
        public MenuItem Add(string text, string icon, object function)
        {
            // This is the same as the four-argument overload with isButton set to false.
            return Add(text, icon, function, false);
        }
        public MenuItem AddItem(string text, double? glyphCode, string fallbackImage, object function, string popup = null)
        {
            // A missing glyph code defaults to 60068. The double is rounded to an int with
            // banker's rounding (60068.5 gives 60068) and becomes a one-character string. Codes
            // outside 0 to 65535 make Convert.ToChar throw an OverflowException.
            return AddFontButton(text, Convert.ToChar(Convert.ToInt32(glyphCode ?? 60068d)).ToString(), function, popup);
        }
        public MenuItem AddFontButton(string text, string icon, object function, string popup = null)
        {
            var item = new MenuItem(DispatcherService)
            {
                Text = text,
                Icon = icon,
                Function = function,
                IsButton = true,
                IsFontIcon = true,
                Popup = popup
            };

            Add(item);
            DialogViewModel?.RaiseMenuChanged();
            return item;
        }

        public MenuItem Add(string text, string icon, object function, bool isButton)
        {
            var item = new MenuItem(DispatcherService)
            {
                Text = text,
                Icon = icon,
                Function = function,
                IsButton = isButton
            };

            Add(item);
            DialogViewModel?.RaiseMenuChanged();
            return item;
        }
    }
}
