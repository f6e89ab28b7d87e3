/*
 * Declares column relationship kinds, with None at 0 as the default.
 */
namespace Velvobex.Portable.Models
{
    public enum ColumnRelationship
    {
        None = 0,
        Child = 1,
        Parent = 2
    }
}
