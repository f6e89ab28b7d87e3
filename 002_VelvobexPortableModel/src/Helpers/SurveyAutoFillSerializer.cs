/*
 * Converts a survey's auto-fill-enabled answers into an indented JSON tree, and applies such a
 * tree back onto another survey. Serialize walks answers from the root, where the parent is null,
 * downward, keeping only AutoFillEnabled answers. Deserialize walks the JSON tree level by level
 * and matches each entry to a template question by name under the current parent question. The
 * caller's createAnswer callback supplies the answer record, given the question, repeat index,
 * parent answer and the answers already at that level; values are then copied onto it and saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Velvobex.Portable.Models.Survey;
using Velvobex.Portable.Repositories;
using Newtonsoft.Json;

namespace Velvobex.Portable.Model.Helpers
{
    public class SurveyAutoFillSerializer
    {
        public void Deserialize(string json, IClientSurveyRepository repository, Guid templateId, Guid headerId,
            Func<ClientSurveyQuestion, decimal?, ClientSurveyAnswer, IList<ClientSurveyAnswer>, ClientSurveyAnswer>
                createAnswer)
        {
            var autoFill = JsonConvert.DeserializeObject<SurveyAutoFill>(json);

            // Top-level entries have no parent entry and no parent answer, so lookups start at the
            // template's root questions.
            DeserializeAnswer(repository, templateId, headerId, autoFill.Answers, null, null, createAnswer);
        }

        private void DeserializeAnswer(IClientSurveyRepository repository, Guid templateId, Guid headerId,
            List<SurveyAutoFillAnswer> parentAutoFillAnswers, SurveyAutoFillAnswer parentAutoFillAnswer,
            ClientSurveyAnswer parentAnswer,
            Func<ClientSurveyQuestion, decimal?, ClientSurveyAnswer, IList<ClientSurveyAnswer>, ClientSurveyAnswer>
                createAnswer)
        {
            var templateQuestions = repository.GetAllQuestionsForTemplateId(templateId, parentAnswer?.SurveyQuestionId);
            // Existing answers are filtered by the parent entry's repeat index, except under a
            // Tabbed parent, where the filter is null.
            var templateAnswers = repository.GetAnswersForChildQuestions(headerId, parentAnswer?.SurveyQuestionId,
                parentAutoFillAnswer != null && parentAutoFillAnswer.Template == "Tabbed"
                    ? null
                    : parentAutoFillAnswer?.RepeatableItemIndex);

            foreach (var autoFillAnswer in parentAutoFillAnswers)
            {
                // An entry whose name matches no question at this level is skipped together with
                // all its children; if names repeat, the first question wins.
                var question = templateQuestions.FirstOrDefault(q => q.Name == autoFillAnswer.Name);

                if (question == null)
                    continue;

                var answer =
                    createAnswer(question, autoFillAnswer.RepeatableItemIndex, parentAnswer, templateAnswers);
                answer.Value = autoFillAnswer.Value;
                answer.Label = autoFillAnswer.Label;
                answer.SectionProgress = autoFillAnswer.SectionProgress;
                // Flags the answer through its indexer before Save, so the stored record shows
                // that it came from auto-fill.
                answer["AutoFilled"] = true;
                answer.Save();

                if (autoFillAnswer.Children.Any())
                {
                    // For a Tabbed section, an answer is first created and saved for every
                    // question under it, with a null repeat index; the recursive call then fills
                    // values only for the entries named in the JSON.
                    if (autoFillAnswer.Template == "Tabbed")
                    {
                        //Parent is a tabbed section so the children need to be pre-populated
                        var tabbedSectionQuestions =
                            repository.GetAllQuestionsForTemplateId(templateId, answer.SurveyQuestionId);
                        var tabbedSectionAnswers = repository.GetAnswersForChildQuestions(headerId,
                            answer.SurveyQuestionId, null);

                        for (var i = 0; i < tabbedSectionQuestions.Count; i++)
                        {
                            var tabbedSectionQuestion = tabbedSectionQuestions[i];
                            createAnswer(tabbedSectionQuestion, null, answer, tabbedSectionAnswers).Save();
                        }
                    }

                    // Passing the entry and its saved answer as parents makes the next level look
                    // up questions under answer.SurveyQuestionId and use this entry's Template and
                    // RepeatableItemIndex.
                    DeserializeAnswer(repository, templateId, headerId, autoFillAnswer.Children, autoFillAnswer,
                        answer, createAnswer);
                }
            }
        }

        public string Serialize(IClientSurveyRepository repository, Guid surveyHeaderId)
        {
            var autoFill = new SurveyAutoFill();
            var answers = repository.GetAnswersForParentAnswer(surveyHeaderId, null);

            foreach (var answer in answers)
            {
                // An answer that is not AutoFillEnabled is dropped together with all its
                // descendants, because recursion only starts from enabled answers.
                if (answer.AutoFillEnabled)
                {
                    var autoFillAnswer = new SurveyAutoFillAnswer
                    {
                        Name = answer.QuestionName,
                        Template = answer.QuestionTemplate,
                        Value = answer.Value,
                        SectionProgress = answer.SectionProgress,
                        Label = answer.Label,
                        RepeatableItemIndex = answer.RepeatableItemIndex
                    };
                    autoFill.Answers.Add(autoFillAnswer);
                    SerializeAnswers(repository, autoFillAnswer, surveyHeaderId, answer);
                }
            }
            return JsonConvert.SerializeObject(autoFill, Formatting.Indented);
        }

        /// <summary>
        /// Mirrors the top-level loop for the children of answer.Id and appends each enabled child
        /// to autoFillAnswer.Children, recursing depth-first.
        /// </summary>
        private void SerializeAnswers(IClientSurveyRepository repository, SurveyAutoFillAnswer autoFillAnswer,
            Guid surveyHeaderId, ClientSurveyAnswer answer)
        {
            var questionAnswers = repository.GetAnswersForParentAnswer(surveyHeaderId, answer.Id);

            foreach (var childAnswer in questionAnswers)
            {
                if (childAnswer.AutoFillEnabled)
                {
                    var childAutoFillAnswer = new SurveyAutoFillAnswer
                    {
                        Name = childAnswer.QuestionName,
                        Template = childAnswer.QuestionTemplate,
                        Value = childAnswer.Value,
                        SectionProgress = childAnswer.SectionProgress,
                        Label = childAnswer.Label,
                        RepeatableItemIndex = childAnswer.RepeatableItemIndex
                    };
                    autoFillAnswer.Children.Add(childAutoFillAnswer);
                    SerializeAnswers(repository, childAutoFillAnswer, surveyHeaderId, childAnswer);
                }
            }
        }
    }
}
