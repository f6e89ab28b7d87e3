/*
 * Kinds of survey answer model with explicit values 0 to 2. Default, as 0, is what an unset field
 * holds.
 */
namespace Velvobex.Portable.Model.Survey
{
    public enum SurveyAnswerModelType
    {
        Default = 0,
        RepeatSectionHeader = 1,
        RepeatFooter = 2,
    }
}
