/*
 * Carries a tab tap: the tapped button, its index in the strip and the previous selection's index,
 * which TabButtons reports as 0 when nothing was selected.
 */
using System;

namespace Velvobex.Portable.UI.Controls
{
    public class TabButtonTappedEventArgs : EventArgs
    {
        public TabButtonTappedEventArgs()
        {
            
        }

        public TabButtonTappedEventArgs(int buttonIndex, int oldIndex, TabButton button)
        {
            Index = buttonIndex;
            OldIndex = oldIndex;
            Button = button;
        }

        public int Index { get; set; }

        public int OldIndex { get; set; }

        public TabButton Button { get; set; }
    }
}
