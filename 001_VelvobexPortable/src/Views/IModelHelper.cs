using Velvobex.Portable.Database;

namespace Velvobex.Portable.Views
{
    public enum NavigationDirection
    {
        Back,

        Forward,

        Refresh,

        New,

        Reset
    }

    public enum Orientation
    {
        Portrait = 1,

        Landscape = 2,

        /// <summary>
        /// Equals 3, so it has both single orientations set.
        /// </summary>
        PortraitOrLandscape = Portrait | Landscape
    }
}
