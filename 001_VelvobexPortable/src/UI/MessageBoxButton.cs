/*
 * Button sets for message boxes; Ok and OkCancel alias OK (0) and OKCancel (1).
 */
using Velvobex.Portable.Database;

namespace Velvobex.Portable.UI
{
    public enum MessageBoxButton
    {
        OK,
        OKCancel,
        Yes,
        YesNo,
        YesNoCancel,
        Ok = OK,
        OkCancel = OKCancel
    }
}
