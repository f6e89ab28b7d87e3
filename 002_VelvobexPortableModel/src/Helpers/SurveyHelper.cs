/*
 * Sets an answer's displayed question number from the question's manual or automatic number.
 * Inside a repeater, the '#' placeholder or the parent question's prefix is rewritten using the
 * parent answer's number and the repeat index, and the result always overwrites the answer's
 * number. Outside a repeater, an existing number is kept, and a number is set and saved only when
 * the answer has none.
 */
using Velvobex.Portable.Models.Survey;

namespace Velvobex.Portable.Model.Helpers
{
    public static class SurveyHelper
    {
        public static void SetSurveyAnswerNumber(ClientSurveyAnswer answer, ClientSurveyQuestion question, string parentAnswerNumber, string parentQuestionNumber)
        {
            if (question.DisableAutoNumber == true)
            {
                return;
            }

            var number = question.ManualNumber ?? question.AutoNumber;

            // Null becomes empty so that the concatenations below and the length test in
            // IsRepeaterPassThrough work.
            parentAnswerNumber = parentAnswerNumber ?? string.Empty;

            if (IsRepeaterPassThrough(answer, question, parentAnswerNumber, number, parentQuestionNumber))
            {
                if (answer.RepeatableItemIndex != null)
                {
                    // Example: number "2.#.1", parent question "2.", parent answer "2.", index 3
                    // gives a hashIndex of 2 and a suffix of ".1", so the result is "2.3.1"; with
                    // no '#' after the parent prefix, nothing changes.
                    var hashIndex = number.IndexOf('#', parentQuestionNumber?.Length ?? 0);
                    if (hashIndex < 0)
                    {
                        return;
                    }

                    var childSuffix = number.Substring(hashIndex + 1);
                    number = $"{parentAnswerNumber}{answer.RepeatableItemIndex.Value}{childSuffix}";
                }
                else
                {
                    // Example: parent question "2.#", number "2.#.1", parent answer "2.3" gives
                    // "2.3.1". parentQuestionNumber is non-null here, because the check only
                    // passes without a repeat index when it contains '#'.
                    number = $"{parentAnswerNumber}{number.Substring(parentQuestionNumber.Length)}";
                }
            }
            else if (answer.QuestionNumber != null)
            {
                return;
            }

            answer.QuestionNumber = number;
            answer.Save();
        }

        /// <summary>
        /// True only when the answer is a repeat item or the parent question number contains '#',
        /// the number contains both '#' and '.', and the number is longer than the parent answer
        /// number.
        /// </summary>
        private static bool IsRepeaterPassThrough(ClientSurveyAnswer answer, ClientSurveyQuestion question, string parentAnswerNumber, string number, string parentQuestionNumber)
        {
            if (answer.RepeatableItemIndex == null && !(parentAnswerNumber != null && parentQuestionNumber != null && parentQuestionNumber.Contains("#")))
            {
                return false;
            }

            if (number == null || !number.Contains("#") || !number.Contains("."))
            {
                return false;
            }

            if (number.Length <= parentAnswerNumber.Length)
            {
                return false;
            }

            return true;
        }
    }
}
