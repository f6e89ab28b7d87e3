/*
 * Lets a caller set and get values by string name as plain objects.
 */
namespace Velvobex.Portable.Script
{
    public interface IDynamicProperty
    {
        void SetDynamicValue(string name, object value);
        object GetDynamicValue(string name);
    }
}
