/*
 * Declares page-level UI: prompts, message boxes in callback and async forms, tiles, popups, focus
 * control, unsnapping and termination.
 */
using System;
using System.Threading.Tasks;

namespace Velvobex.Portable.UI
{
    public interface IPageService
    {
        void Prompt(string title, string message, bool isPassword, Action<bool, string> callback);

        void ShowMessage(string message, Action callback);

        Task ShowMessageAsync(string message);

        /// <summary>
        /// Defaults to an OK button with no caption and no callback; the callback receives a bool
        /// result.
        /// </summary>
        void ShowMessage(string message, string caption = null, MessageBoxButton buttons = MessageBoxButton.OK, Action<bool> callback = null);

        Task<bool> ShowMessageAsync(string message, string caption, MessageBoxButton buttons = MessageBoxButton.OKCancel);

        /// <summary>
        /// Async variant with caller-supplied texts for the false and true buttons.
        /// </summary>
        Task<bool> ShowMessageAsync(string message, string caption, string falseButtonText, string trueButtonText);

        void Unsnap();

        void CreateTile(string tileId, string shortName, string displayName, string page, object[] arguments);

        void Terminate();

        void ShowPopup(Object page);

        void HidePopup();

        bool CanNavigateBack();

        void SetFocus(string controlName);

        void Blur();
    }
}
