/*
 * Enumerates the two image viewer modes, Icon and Draw, which take the default underlying values 0
 * and 1.
 */
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.UI.Controls.ImageViewer.Models;
using Velvobex.Portable.Services;
using Velvobex.Portable.Script;

namespace Velvobex.Portable.UI.Controls.ImageViewer
{
    public enum Mode
    {
        Icon,
        Draw
    }
}
