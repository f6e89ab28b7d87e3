/*
 * Declares form kinds with Unknown fixed at 0; the rest follow implicitly as 1, 2 and 3.
 */
namespace Velvobex.Portable.Models
{
    public enum FormType
    {
        Unknown = 0,
        ListDialog,
        DetailDialog,
        BasicDialog
    }
}
