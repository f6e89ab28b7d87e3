/*
 * Navigation directions and page orientations; NavigatedBack equals Back (0), and the Orientation
 * flags combine so that PortraitOrLandscape, All and Both all equal 3.
 */
using Velvobex.Portable.Database;

namespace Velvobex.Portable.Views
{
    public enum NavigationDirection
    {
        Back,

        Forward,

        Refresh,

        New,

        Reset,

        Initial,

        /// <summary>
        /// The name the navigation service passes for Back.
        /// </summary>
        NavigatedBack = Back
    }

    public enum Orientation
    {
        Portrait = 1,

        Landscape = 2,

        PortraitOrLandscape = Portrait | Landscape,

        All = PortraitOrLandscape,

        Both = PortraitOrLandscape
    }
}
