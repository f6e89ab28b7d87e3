namespace Velvobex.Portable.Model.Survey
{
    /// <summary>
    /// Describes the SelectionChanged event data.
    /// </summary>
    public class SelectionChangedEventArgs
    {
        /// <summary>
        /// Gets or sets the items that were added to the selection.
        /// </summary>
        /// <returns>
        /// The items that were added to the selection.
        /// </returns>
        public object[] AddedItems { get; set; }
        
        /// <summary>
        /// Gets or sets the items that were removed from the selection.
        /// </summary>
        /// <returns>
        /// The items that were removed from the selection.
        /// </returns>
        public object[] RemovedItems { get; set; }
    }
}
