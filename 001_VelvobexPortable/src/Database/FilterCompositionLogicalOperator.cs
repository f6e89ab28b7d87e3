/*
 * Names the two ways, And and Or, of joining filter conditions.
 */
namespace Velvobex.Portable.Database
{
    public enum FilterCompositionLogicalOperator
    {
        And,
        Or
    }
}
