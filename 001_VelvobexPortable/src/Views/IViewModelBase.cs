using Velvobex.Portable.Database;
using Velvobex.Portable.Models;
using System;
using System.Threading.Tasks;

namespace Velvobex.Portable.Views
{
    /// <summary>
    /// Base class for managing a page edge application state.
    /// </summary>
    /// <remarks>
    /// ViewModel pattern is not used in the same way as it typically is.  Instead the full ViewModelBase is expected to be 
    /// provided in an advanced state and should already be fully populated (e.g. Binding Contexts, Selects) on the new page.  This
    /// model is gated at time of instantiation using an Attribute which specifies the page the model binds against.
    /// </remarks>
    public interface IViewModelBase
    {
        /// <summary>
        /// Gets or sets attribute of a model.
        /// </summary>
        /// <remarks>
        /// This indexer allows for unknown Attributes to be managed without breaking certain usage and display patterns.  In instances where the
        /// model is duck typed this should facilitate the exposure of a live model attribute.
        /// </remarks>
        object this[string property] { get; set; }

        void Initialize(string[] parameters);

        void DataBound();

        void ConfigureMenu();

        /// <summary>
        /// Returns a Task, so the next page can be chosen after asynchronous work.
        /// </summary>
        Task<PageRedirect> GetNextPage(NavigationDirection mode, string[] parameters);

        bool CanGoBack { get; }

        void OnUnload();

        /// <summary>
        /// Gets the navigation direction, so a page can tell a back navigation from a new one.
        /// </summary>
        void OnLoad(NavigationDirection navigationDirection);

        void OnProximityScan(ProximityData[] proximityData);

        /// <summary>
        /// Can return PortraitOrLandscape (3) to allow both orientations.
        /// </summary>
        Orientation GetOrientation();


        bool IsWorking { get; set; }

        string PageName { get; set; }

        void Cleanup();
    }
}
