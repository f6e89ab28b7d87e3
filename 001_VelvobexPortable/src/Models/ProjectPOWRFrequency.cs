/*
 * Declares frequencies with None at 0; by implicit numbering, Building is 1 and Daily is 2.
 */
namespace Velvobex.Portable.Models
{
    public enum ProjectPOWRFrequency
    {
        None = 0,
        Building,
        Daily
    }
}
