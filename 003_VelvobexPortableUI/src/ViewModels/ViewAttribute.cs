using System;

namespace Velvobex.Portable.ViewModels
{
    public enum ViewType
    {
        Dialog
    }

    public enum ViewModelType
    {
        List
    }

    /// <summary>
    /// Names the kind of page and the kind of view model it shows.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class ViewAttribute : Attribute
    {
        public ViewAttribute(ViewType viewType, ViewModelType viewModelType)
        {
            ViewType = viewType;
            ViewModelType = viewModelType;
        }

        public ViewType ViewType { get; }
        public ViewModelType ViewModelType { get; }
    }
}
