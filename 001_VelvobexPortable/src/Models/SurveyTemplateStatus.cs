/*
 * Declares template states numbered 0 to 2, with Draft as the default.
 */
namespace Velvobex.Portable.Models
{
    public enum SurveyTemplateStatus
    {
        Draft = 0,
        Published = 1,
        Archived = 2
    }
}
