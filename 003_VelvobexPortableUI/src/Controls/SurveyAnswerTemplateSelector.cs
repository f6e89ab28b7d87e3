/*
 * Adapts the survey template selector for answers: the details area gets a single gold icon
 * button, and the big-button area becomes an empty, hidden layout.
 */
using Xamarin.Forms;
using Velvobex.Portable.Model;
using Velvobex.Portable.Model.Survey;

namespace Velvobex.Portable.UI.Controls
{
    public class SurveyAnswerTemplateSelector : SurveyTemplateSelector
    {
        protected override Layout<View> GetDetailsButtonStack(ClrObject question, bool bigButtons)
        {
            var stack = new StackLayout()
            {
                Orientation = StackOrientation.Vertical,
                Padding = 0,
                Spacing = 0,
                VerticalOptions = LayoutOptions.Start
            };

            // The button comes from the inherited CreateIcoButton helper, which receives the icon
            // code, the colour, the click event name, the handler name and the bracketed arguments
            // unchanged.
            var importanceButton = CreateIcoButton('\uE624', Color.Gold, "Clicked",
                               "SurveyService.ShowImportanceLabel", null, "[ImportanceLabel]", "[ShowWarning]");


            stack.Children.Add(importanceButton);


            return stack;
        }

        protected override StackLayout GetBigButtonsStack(SurveyAnswerModel answerModel)
        {
            // Zero padding, margin and size requests plus IsVisible false mean the slot takes no
            // room, yet callers still receive a non-null layout.
            var layout = new StackLayout()
            {
                Padding = 0,
                Margin = 0,
                HeightRequest = 0,
                WidthRequest = 0,
                IsVisible = false
            };
            return layout;
        }
    }
}
