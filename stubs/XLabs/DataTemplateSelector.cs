// Stands in for XLabs.Forms (DataTemplateSelector, CellFor): picks a template per item.
using Xamarin.Forms;

namespace XLabs.Forms.Controls
{
    public abstract class DataTemplateSelector
    {
        public abstract DataTemplate SelectTemplate(object item, BindableObject container);
    }

    public static class DataTemplateSelectorExtensions
    {
        public static Cell CellFor(this BindableObject container, object item, DataTemplateSelector selector)
        {
            var content = selector?.SelectTemplate(item, container)?.CreateContent();
            var cell = content as Cell ?? (content is View view ? new ViewCell { View = view } : null);
            if (cell != null)
                cell.BindingContext = item;
            return cell;
        }
    }
}
