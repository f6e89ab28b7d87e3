/*
 * Builds the view model for one survey answer. The constructor copies the stored
 * ClientSurveyAnswer and its question's configuration into indexer-backed properties, attaches the
 * template control, loads the stored value and wires change handlers. Each later Value change goes
 * through RaiseValueChanged, which runs inside a SurveyProgressLock. It re-runs sibling
 * expressions, updates the visibility of local and external dependants, and autofills the header's
 * location, building, area and object ids. It then re-runs the detail triggers, saves the answer
 * and refreshes the parent or tab labels. Trigger results and pending visibility for unsaved
 * dependants are kept in lists inside the header's config, so both are written back through
 * SetConfig and Save.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using Jint.Native;
using Velvobex.Portable.Database;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Models.Survey;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Script;
using Velvobex.Portable.Services;
using Velvobex.Portable.Synchronization;
using Newtonsoft.Json;
using Autofac;

namespace Velvobex.Portable.Model.Survey
{
    public class SurveyAnswerModel : ClrObject
    {
        /// <summary>
        /// Badge text put into NotesBadge whenever the answer has notes, both at construction and
        /// after every notes or trigger update.
        /// </summary>
        const string TickSymbol = "\u2714";
        readonly IRepositoryContext _context;
        internal IClientSurveyRepository ClientSurveyRepository { get; }
        internal SurveyAnswerModel ParentModel { get; private set; }
        internal SurveySectionModel SectionModel { get; private set; }

        public SurveyModel Survey { get; private set; }

        /// <summary>
        /// Static, so every instance shares it. It is filled the first time DeviceType is read, and
        /// later instances skip the container lookup.
        /// </summary>
        [NonSerialized]
        static SyncDeviceType? _deviceTypeInternal;

        /// <summary>
        /// Resolves IHardwareService once and caches its device type. Callers test it with bit
        /// masks, so one value can carry several flags, for example TouchUI and Mobile together.
        /// </summary>
        internal static SyncDeviceType DeviceType
        {
            get
            {
                if (!_deviceTypeInternal.HasValue)
                {
                    _deviceTypeInternal = Bootstrapper.Container.Resolve<IHardwareService>().GetDeviceType();
                }
                return _deviceTypeInternal.Value;
            }
        }

        /// <summary>
        /// Flags computed once in the constructor from the configuration and the question name.
        /// They decide whether a value change also updates the parent label, dependants, location
        /// autofill, or the header's building, area and object ids.
        /// </summary>
        readonly bool _isParentLabel;
        readonly bool _hasDependants;
        readonly bool _hasLocationAutofill;
        readonly bool _isBuildingQuestion;
        readonly bool _isAreaQuestion;
        readonly bool _isObjectIdQuestion;

        /// <summary>
        /// Written into __InsertId or __UpdateId before each save of an answer or header.
        /// _customerId is passed to the repository calls for external dependants and section
        /// progress.
        /// </summary>
        internal Guid _userId;
        readonly Guid? _customerId;

        /// <summary>
        /// The order of steps matters. The stored value is loaded only after
        /// SurveyAnswerControl.GetControl, because loading calls this["SetValue"] through the
        /// indexer. ProcessTriggers(false, true) runs while events are still disabled, so the first
        /// Require flags are set without saving the header. The warning label is computed last.
        /// </summary>
        public SurveyAnswerModel(
            SurveyModel survey,
            ClientSurveyAnswer answer,
            ClientSurveyHeader surveyHeader,
            SurveyAnswerModel parentModel,
            int childOrder,
            IList<SurveyAnswerModel> siblings,
            SurveyAnswerModelType modelType,
            SurveySectionModel sectionModel,
            ILifetimeScope lifetimeScope,
            Guid userId,
            Guid? customerId
        )
        {
            SupportsDetailsButton = true;

            Survey = survey;

            _context = lifetimeScope.Resolve<IRepositoryContext>();
            ClientSurveyRepository = lifetimeScope.Resolve<IClientSurveyRepository>();
            ParentModel = parentModel;

            // Set this flag to true to stop Entity change events being fired during setting of defaults
            DisableEvents = true;

            // c holds the question's configuration. Boolean options are read as text and compared
            // case-insensitively with "true", so any other text, including an absent key with its
            // "False" default, yields false.
            var c = ClrObject.FromSurveyQuestionConfig(answer.question.Configuration);

            SurveyHeader = surveyHeader;
            this["AnswerId"] = answer.Id;
            this["Created"] = answer[nameof(answer.Created)];
            this["Modified"] = answer[nameof(answer.Modified)];
            this.answer = answer;
            this["Label"] = answer.Label ?? answer.question.Label;
            this["LabelWrap"] = "Wrap";
            this["LabelMargin"] = "0,0,0,0";
            this["LabelMaxHeight"] = 1000;
            // Falls back to the question id as text, so name lookups such as DependencyOf and
            // GetAnswerByQuestionName still have a key for unnamed questions.
            Name = string.IsNullOrWhiteSpace(answer.question.Name) ? answer.question.Id.ToString() : answer.question.Name;
            Compulsory = answer.question.Compulsory != null && answer.question.Compulsory.Value;
            this["ParentSurveyQuestionId"] = answer.question.ParentSurveyQuestionId;
            this["ParentModel"] = parentModel;
            Siblings = siblings;

            _userId = userId;
            _customerId = customerId;
            this["HasExtensibilityResourceKey"] = false;
            this["ExtensibilityResourceKey"] = "Survey.NullResource";

            Custom = false;
            this["ReadOnly"] = c.GetValueOrDefault("ReadOnly", "False").Equals("true", StringComparison.OrdinalIgnoreCase);

            // Both TouchUI and Mobile must be set. In that case the LabelOnTop configuration is
            // ignored for Picture questions.
            if (answer.question.Template == "Picture" && (DeviceType & SyncDeviceType.TouchUI) == SyncDeviceType.TouchUI &&
                (DeviceType & SyncDeviceType.Mobile) == SyncDeviceType.Mobile)
            {
                // On Andriod it looks a bit weird if we don't set LabelOnTop to true as the label has to take up 2 lines
                this["LabelOnTop"] = true;
            }
            else
            {
                this["LabelOnTop"] = c.GetValueOrDefault("LabelOnTop", "False").Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            this["LabelWidth"] = c.GetValueOrDefault("LabelWidth", "*");
            this["ControlWidth"] = c.GetValueOrDefault("ControlWidth", "*");
            Expression = c.GetValueOrDefault("Expression", "");
            ValueChangedExpression = c.GetValueOrDefault("ValueChangedExpression", "");
            ExpressionEvaluating = false;
            this["ShowLine"] = c.GetValueOrDefault("ShowLine", "False").Equals("true", StringComparison.OrdinalIgnoreCase);
            this["LineColor"] = c.GetValueOrDefault("LineColor", "#E5E5E5");
            this["PrimaryTitle"] = "Question Details";
            this["SecondaryTitle"] = surveyHeader.Name;
            this["Notes"] = answer.Notes;
            // Either the question's own ReadOnly option or a read-only survey disables the
            // control.
            IsReadOnly = (bool)this["ReadOnly"] || Survey.IsReadOnly();
            this["IsEnabled"] = !IsReadOnly;
            FontFamily = c.GetValueOrDefault("FontFamily", null);
            var colour = c.GetValueOrDefault("Colour", null);
            if (!string.IsNullOrEmpty(colour))
            {
                this["Colour"] = colour;
            }

            if (answer.question.Template == "Link")
            {
                this["ShowViewedTimestamp"] = c.GetValueOrDefault("ShowViewedTimestamp", "False").Equals("true", StringComparison.OrdinalIgnoreCase);
            }

            // For a repeat item header, the parent's number and the item index are joined. For
            // example, parent Number "3." and RepeatableItemIndex 2 give "3.2.".
            if (parentModel != null && parentModel.answer.question.Template == "Repeat" && modelType == SurveyAnswerModelType.RepeatSectionHeader && sectionModel != null)
            {
                Number = $"{parentModel.Number}{sectionModel.RepeatableItemIndex}.";
            }
            else
            {
                Number = answer.QuestionNumber;
            }

            // An unnumbered compulsory question shows "*" instead of a number. This reads the
            // Compulsory value assigned earlier in the constructor.
            if (string.IsNullOrEmpty(Number) && (bool)this["Compulsory"])
            {
                Number = "*";
            }

            if (answer.question.Template == "Tabbed")
            {
                // WindowsUI receives the progress as a double and other devices receive the
                // decimal. A missing progress becomes 0 in both cases.
                this["SectionProgress"] = DeviceType == SyncDeviceType.WindowsUI ? (object)Convert.ToDouble(answer.SectionProgress ?? 0.0m) : (answer.SectionProgress ?? 0.0m);
            }

            int prec;
            // Precision is stored only for Num questions whose Precision option parses as an
            // integer. Otherwise the getter's default of 2 applies.
            if (answer.question.Template == "Num" && c.HasValue("Precision") && int.TryParse((string)c["Precision"], out prec))
            {
                Precision = prec;
            }

            this["HorizontalAlignment"] = c.GetValueOrDefault("HorizontalAlignment", "Stretch");

            Visible = answer.Visible;
            string templateControl;
            // Repeat header and footer rows are always visible but copy ParentHidden from the
            // parent's visibility. Both cases read parentModel directly, so these model types are
            // only built with a parent. The footer shares the parent's sections list and number.
            switch (modelType)
            {
                case SurveyAnswerModelType.RepeatSectionHeader:
                    this["TemplateControl"] = "Survey.RepeatSectionHeader";
                    this["ShowContextMenu"] = !IsReadOnly;
                    SectionModel = sectionModel;
                    IsRepeatSectionHeader = true;
                    Visible = true;
                    ParentHidden = !parentModel.Visible;
                    break;
                case SurveyAnswerModelType.RepeatFooter:
                    this["TemplateControl"] = "Survey.RepeatFooter";
                    IsRepeatFooter = true;
                    sections = parentModel.sections;
                    Number = parentModel.Number;
                    Visible = true;
                    ParentHidden = !parentModel.Visible;
                    break;
                default:
                    string repeat = string.Empty;
                    if (answer.question.Template == "Repeat")
                    {
                        repeat = "Header";
                        // A repeater requires 0 items and allows at most 99 unless the
                        // ItemsRequired or MaxItems options say otherwise.
                        RepeaterItemsRequired = c.GetIntValueOrDefault("ItemsRequired", 0);
                        MaxRepeaterItems = c.GetIntValueOrDefault("MaxItems", 99);
                    }
                    // The control name comes from the template. For example, template "Repeat"
                    // becomes "Survey.RepeatHeader" and template "Num" becomes "Survey.Num".
                    templateControl = "Survey." + answer.question.Template + repeat;
                    this["TemplateControl"] = templateControl;
                    break;
            }

            this["IsCompulsory"] = answer.question.Compulsory.GetValueOrDefault();
            // FontSize defaults to 20. double.Parse throws if the option holds text that is not a
            // number.
            FontSize = double.Parse(c.GetValueOrDefault("FontSize", "20"));
            // templateControl is reused here to hold the Width option. A missing option leaves
            // Width null, and any present value must parse as an int.
            templateControl = c.GetValueOrDefault("Width", null);
            this["Width"] = templateControl == null ? (int?)null : int.Parse(templateControl);
            this["IsThreeState"] = c.GetValueOrDefault("IsThreeState", "False").Equals("true", StringComparison.OrdinalIgnoreCase);
            EmptyMessage = c.GetValueOrDefault("EmptyMessage", "");
            this["IsRepeatableAnswer"] = answer.RepeatableItemIndex != null;

            // Answers inside a repeat item start hidden-by-parent whenever their parent is hidden.
            if (answer.RepeatableItemIndex != null && parentModel != null)
            {
                ParentHidden = !parentModel.Visible;
            }

            ChildOrder = childOrder;
            DependencyOf = c.GetValueOrDefault("DependencyOf", "");
            DependencyValue = c.GetValueOrDefault("DependencyValue", null);
            DependencyValueNeg = c.GetValueOrDefault("DependencyValueNeg", null);
            ExternalDependency = c.GetValueOrDefault("ExternalDependency", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
            ExternallyUpdated = c.GetValueOrDefault("ExternallyUpdated", "false").Equals("true", StringComparison.OrdinalIgnoreCase);

            Callback = c.GetValueOrDefault("Callback", null);

            // VisibleScoreMin and VisibleScoreMax are set only when the option exists. Otherwise
            // they stay null.
            if (c.HasValue("VisibleScoreMin"))
            {
                VisibleScoreMin = int.Parse(c.GetValueOrDefault("VisibleScoreMin", null));
            }

            if (c.HasValue("VisibleScoreMax"))
            {
                VisibleScoreMax = int.Parse(c.GetValueOrDefault("VisibleScoreMax", null));
            }

            _hasDependants = c.GetValueOrDefault("HasDependents", "False").Equals("true", StringComparison.OrdinalIgnoreCase);

            // Triggers are read only when answer details are enabled. Corrective-action and
            // picture triggers also need their own survey-level switch, while notes triggers need
            // only the details switch.
            if (Survey.SurveyConfig.EnableAnswerDetails)
            {
                if (Survey.SurveyConfig.EnableCorrectiveActions)
                {
                    CorrectiveActionTriggerValue = c.GetValueOrDefault("CorrectiveActionTriggerValue", null);
                    CorrectiveActionTriggerValueNeg = c.GetValueOrDefault("CorrectiveActionTriggerValueNeg", null);
                }

                if (Survey.SurveyConfig.EnableAnswerPictures)
                {
                    PictureTriggerValue = c.GetValueOrDefault("PictureTriggerValue", null);
                    PictureTriggerValueNeg = c.GetValueOrDefault("PictureTriggerValueNeg", null);
                }

                NotesTriggerValue = c.GetValueOrDefault("NotesTriggerValue", null);
                NotesTriggerValueNeg = c.GetValueOrDefault("NotesTriggerValueNeg", null);

                HasTriggers = !string.IsNullOrEmpty(CorrectiveActionTriggerValue) ||
                              !string.IsNullOrEmpty(CorrectiveActionTriggerValueNeg) ||
                              !string.IsNullOrEmpty(PictureTriggerValue) ||
                              !string.IsNullOrEmpty(PictureTriggerValueNeg) ||
                              !string.IsNullOrEmpty(NotesTriggerValue) ||
                              !string.IsNullOrEmpty(NotesTriggerValueNeg);

                // Turning any detail button on or off re-runs the triggers with saveHeader true.
                // For example, adding the first picture sets ShowPicturesButton, which clears
                // RequirePicture. The answer is saved only when a Require flag actually changed.
                if (HasTriggers)
                {
                    AddPropertyChangedClrHandler(nameof(ShowPicturesButton), p =>
                    {
                        if (ProcessTriggers(true, false))
                        {
                            SaveAnswer(this);
                        }
                    });

                    AddPropertyChangedClrHandler(nameof(ShowNotesButton), p =>
                    {
                        if (ProcessTriggers(true, false))
                        {
                            SaveAnswer(this);
                        }
                    });

                    AddPropertyChangedClrHandler(nameof(ShowCAButton), p =>
                    {
                        if (ProcessTriggers(true, false))
                        {
                            SaveAnswer(this);
                        }
                    });
                }
            }

            // Must run before the stored value is loaded, because the lines below call
            // this["SetValue"] through the indexer.
            SurveyAnswerControl.GetControl(answer.question.Template, this, c);

            // Picture answers load the binary value and thumbnail. Every other template gets Value
            // cast with as string, so a stored non-string value arrives as null.
            if (answer.question.Template == "Picture")
            {
                this["SetValue"](answer.BinaryValue);
                this["Thumbnail"] = answer.Thumbnail;
            }
            else
            {
                this["SetValue"](answer.Value as string);
            }

            // Button states and counts come from the stored answer. Without answer details, all
            // three buttons stay off and no badge is set.
            if (Survey.SurveyConfig.EnableAnswerDetails)
            {
                ShowNotesButton = !string.IsNullOrEmpty(answer.Notes);
                ShowPicturesButton = answer.PictureCount > 0;
                ShowCAButton = answer.CaCount > 0;
                PictureCount = answer.PictureCount;
                CaCount = answer.CaCount;
                NotesBadge = ShowNotesButton ? TickSymbol : null;
                var pictureNotes = c.GetValueOrDefault("PictureNotes", null);
                ShowAnswerPictureNotes = pictureNotes != null;
                // Any PictureNotes option shows picture notes, but only the exact text
                // "Compulsory" makes them required.
                RequireAnswerPictureNotes = pictureNotes == "Compulsory";
            }
            else
            {
                ShowNotesButton = false;
                ShowPicturesButton = false;
                ShowCAButton = false;
            }

            // The approval notes button needs approvals enabled and notes that are not blank.
            ShowApprovalNotesButton = survey.SurveyConfig.EnableApprovals && !string.IsNullOrWhiteSpace(answer.ApprovalNotes);

            // Every Value change runs the full RaiseValueChanged path, with saving and expressions
            // turned on.
            AddPropertyChangedClrHandler(nameof(Value), propertyName => RaiseValueChanged(true, true, null));
            // Copies the edited notes back to the stored answer, refreshes the button and badge,
            // and saves straight away.
            AddPropertyChangedClrHandler(nameof(Notes), propertyName =>
            {
                answer.Notes = (string)this["Notes"];
                ShowNotesButton = !string.IsNullOrEmpty(answer.Notes);
                NotesBadge = ShowNotesButton ? TickSymbol : null;
                SaveAnswer(this);
            });

            // A question with no name never matches an autofill name.
            _hasLocationAutofill = survey.TemplateConfig?.LocationAutofillNames != null && survey.TemplateConfig.LocationAutofillNames.Any(n => string.Equals(answer.question.Name, n, StringComparison.OrdinalIgnoreCase));

            // A parent-label question writes its value into the parent's label on every change.
            // ParentLabelFormat is stored only for such questions.
            _isParentLabel = c.GetValueOrDefault("IsParentLabel", "False").Equals("true", StringComparison.OrdinalIgnoreCase);
            if (_isParentLabel)
            {
                this["ParentLabelFormat"] = c.GetValueOrDefault("LabelFormat", string.Empty);
            }

            // The name is compared case-insensitively with the template's configured question
            // name, or with "Building" or "Area" when none is configured. The ObjectId name is
            // fixed. A blank question name leaves all three flags false.
            if (!string.IsNullOrWhiteSpace(answer?.question?.Name))
            {
                _isBuildingQuestion = answer.question.Name.Equals(survey.TemplateConfig?.BuildingQuestionName ?? "Building", StringComparison.OrdinalIgnoreCase);
            }
            if (!string.IsNullOrWhiteSpace(answer?.question?.Name))
            {
                _isAreaQuestion = answer.question.Name.Equals(survey.TemplateConfig?.AreaQuestionName ?? "Area", StringComparison.OrdinalIgnoreCase);
            }

            if (!string.IsNullOrWhiteSpace(answer?.question?.Name))
            {
                _isObjectIdQuestion = answer.question.Name.Equals("ObjectId", StringComparison.OrdinalIgnoreCase);
            }

            // Answers inside a repeat item are indented. The parent's bottom button is shown
            // unless the answer is read-only, and its top button is hidden.
            if (parentModel != null && (bool)this["IsRepeatableAnswer"])
            {
                this["LabelMargin"] = "12,0,0,0";

                parentModel["ShowTopButton"] = false;
                parentModel["ShowBottomButton"] = !IsReadOnly;
            }

            CorrectiveActionHiddenIfNotRequired = c.GetValueOrDefault("CorrectiveActionHiddenIfNotRequired", "False").Equals("true", StringComparison.OrdinalIgnoreCase);
            PicturesHiddenIfNotRequired = c.GetValueOrDefault("PicturesHiddenIfNotRequired", "False").Equals("true", StringComparison.OrdinalIgnoreCase);
            NotesHiddenIfNotRequired = c.GetValueOrDefault("NotesHiddenIfNotRequired", "False").Equals("true", StringComparison.OrdinalIgnoreCase);

            // Big buttons
            BigButtons = c.GetValueOrDefault("BigButtons", (Survey.SurveyConfig.UseBigButtons || SurveyHeader.GetConfig().useBigButtons.GetValueOrDefault(false)).ToString()).Equals("true", StringComparison.OrdinalIgnoreCase);

            // Big-button labels are translated only when answer details are enabled. Otherwise
            // they remain null.
            if (BigButtons && Survey.SurveyConfig.EnableAnswerDetails)
            {
                NotesBigButtonLabel = Survey.TranslationModel["SurveyAnswerDetailView_NotesLabel|Notes"];
                PicturesBigButtonLabel = Survey.TranslationModel["SurveyAnswerDetailView_PicturesTabLabel|PICTURES"];
                CorrectiveActionsBigButtonLabel = Survey.TranslationModel["SurveyAnswerDetailView_CorrectiveActionsTabLabel|ACTIONS"];
                ApprovalNotesBigButtonLabel = Survey.TranslationModel["SurveyAnswerDetailView_ApprovalsTabLabel|APPROVALS"];
            }

            // The initial trigger pass runs with firstRender true, so the visibility-toggle
            // refresh is skipped, and the header config is not saved.
            ProcessTriggers(false, true);

            DisableEvents = false;

            // Runs after events are re-enabled. It can set the answer's ShowWarning and save or
            // recalculate the parent answer.
            SetWarningAndImportanceLabel(this);
        }

        /// <summary>
        /// Searches from the end, so if two siblings share a name the later one is returned. It
        /// returns null when no sibling matches, and uses this model's Siblings when no list is
        /// given.
        /// </summary>
        public SurveyAnswerModel GetAnswerByQuestionName(string name, IList<SurveyAnswerModel> siblings = null)
        {
            if (siblings == null)
            {
                siblings = Siblings;
            }

            for (var i = siblings.Count - 1; i >= 0; i--)
            {
                var m = siblings[i];
                if (m.Name == name)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Wraps the expression as the body of a script function taking (answer, survey) and calls
        /// it with this model and the survey. The result counts only when its text is exactly
        /// "progress". An empty expression, a call made while already evaluating, or any script
        /// error gives false.
        /// </summary>
        bool EvalExpression(string expression)
        {
            if (string.IsNullOrWhiteSpace(expression))
            {
                return false;
            }

            // Stops nested evaluation when the script's own changes lead back into this model. The
            // flag is cleared in the finally block.
            if (ExpressionEvaluating)
            {
                return false;
            }

            var script = "return function(answer, survey) {" + expression + "};";
            try
            {
                var engine = Bootstrapper.Container.Resolve<ISnippetRepository>().GetScriptEngine();
                var function = engine.Run(script) as JsFunction;
                ExpressionEvaluating = true;
                return engine.CallFunction(function, new object[] { this, Survey })?.ToString() == "progress";
            }
            catch
            {
                return false;
            }
            finally
            {
                ExpressionEvaluating = false;
            }
        }

        /// <summary>
        /// Re-runs every other sibling's Expression, passing this changed model as the answer
        /// argument, and assigns the result to the sibling's Value when it differs. That assignment
        /// fires the sibling's own Value handler. Buttons, this model, empty expressions and
        /// siblings already evaluating are skipped. Returns true if any sibling's value changed.
        /// </summary>
        bool EvalSiblingExpressions()
        {
            bool change = false;

            for (var i = 0; i < Siblings.Count; i++)
            {
                if (i > Siblings.Count - 1) break;
                var sibling = Siblings[i];

                if (sibling.Name == Name || sibling.answer.QuestionTemplate == "Button" || sibling.Expression == "" || sibling.ExpressionEvaluating)
                {
                    continue;
                }

                var script = "return function(answer, survey) {" + sibling.Expression + "};";
                try
                {
                    var engine = Bootstrapper.Container.Resolve<ISnippetRepository>().GetScriptEngine();
                    var function = engine.Run(script) as JsFunction;
                    sibling.ExpressionEvaluating = true;
                    object result = engine.CallFunction(function, new object[] { this, Survey });
                    if (!Equals(result, sibling.Value))
                    {
                        sibling.Value = result;
                        change = true;
                    }
                }
                catch
                {
                }
                // Cleared for each sibling whether or not its script threw, so a failing
                // expression is not blocked on the next change.
                sibling.ExpressionEvaluating = false;
            }
            return change;
        }

        /// <summary>
        /// Runs only for questions configured with HasDependents. Local siblings are handled first,
        /// then external answers if ExternalDependency is set. Returns true if any visibility
        /// changed.
        /// </summary>
        bool UpdateDependants(HeaderConfig headerConfig)
        {
            if (!_hasDependants)
            {
                return false;
            }

            bool change = UpdateLocalDependants();

            if (ExternalDependency)
            {
                change |= UpdateExternalDependants(headerConfig);
            }
            return change;
        }

        /// <summary>
        /// A sibling counts as a dependant when its DependencyOf equals this Name and exactly one
        /// of DependencyValue and DependencyValueNeg is set. If both or neither is set, the sibling
        /// is skipped.
        /// </summary>
        bool UpdateLocalDependants()
        {
            bool change = false;

            for (var i = 0; i < Siblings.Count; i++)
            {
                if (i > Siblings.Count - 1) break;
                var sibling = Siblings[i];

                if (sibling.DependencyOf != Name || (string.IsNullOrEmpty(sibling.DependencyValue) == string.IsNullOrEmpty(sibling.DependencyValueNeg)))
                {
                    continue;
                }

                sibling.Visible = GetDependencyVisibility(sibling.DependencyValue, sibling.DependencyValueNeg);

                // The stored flag is compared before SetVisibility updates it, so only real
                // changes are saved and counted.
                if (sibling.answer.Visible != sibling.Visible)
                {
                    SetVisibility(sibling.answer, sibling, sibling.Visible);
                    SaveAnswer(sibling);
                    change = true;
                }
            }
            return change;
        }

        /// <summary>
        /// Dependants that already exist as rows are updated and saved directly. Those without an
        /// Id get a SurveyAnswerEvent in the header config's answerEvents. A headerConfig passed in
        /// is only changed, and the caller saves it. When none is passed, the header's own config
        /// is loaded here and written back if an event was added.
        /// </summary>
        bool UpdateExternalDependants(HeaderConfig headerConfig)
        {
            bool change = false;
            var dependants = ClientSurveyRepository.GetExternalDependants(SurveyHeader.SurveyTemplateId.Value, answer, _customerId);
            var defaultOrSpecificConfig = false;
            bool postConfig = headerConfig != null;
            if (headerConfig == null)
            {
                headerConfig = SurveyHeader.GetConfig();
            }

            // The list is created and attached when missing, so events added in the loop stay with
            // the config.
            var events = (List<SurveyAnswerEvent>)headerConfig.answerEvents;
            if (events == null)
            {
                events = new List<SurveyAnswerEvent>();
                headerConfig.answerEvents = events;
            }

            foreach (var dependant in dependants)
            {
                // A dependant without an Id has no answer row yet, so its visibility can only be
                // recorded as an event.
                bool exists = dependant["Id"] != null;
                var config = ClrObject.FromSurveyQuestionConfig(dependant["Configuration"] as string);
                var dependencyOf = config.GetValueOrDefault("DependencyOf", null);

                // Dodge the fact (I suspect) that when a survey is assigned via QuickRow you only get errant parent questions, e.g. parentSectionQuestionId and parentFolderQuestionId as optimisations
                // The client then figures out the survey questions that belong in each section or folder. Similar problems may exist when setting external dependencies as there can be a race condition between
                // db update and here.
                if (exists && (Siblings.Any(s => s.answer.Id == dependant.Id)))
                {
                    continue;
                }

                // Only dependants whose DependencyOf names this question are evaluated. All others
                // returned by the repository are ignored.
                if (dependencyOf != answer.question.Name)
                {
                    continue;
                }

                // Visibility comes from this question's value tested against the dependant's own
                // DependencyValue or DependencyValueNeg options.
                var visible = GetDependencyVisibility(config.GetValueOrDefault("DependencyValue", null), config.GetValueOrDefault("DependencyValueNeg", null));
                var match = dependant.Visible;

                if (!exists)
                {
                    // A row that does not exist yet starts visible unless its HiddenByDefault
                    // option is "true". That starting state is then replaced by the last recorded
                    // event for the same question.
                    match = !config.GetValueOrDefault("HiddenByDefault", "false").Equals(
                                "true",
                                StringComparison.OrdinalIgnoreCase);

                    // Use event instead of current state.
                    var evt = events.LastOrDefault(
                        a => a.SurveyQuestionId == dependant.SurveyQuestionId.Value);

                    if (evt != null)
                    {
                        match = evt.Visible;
                    }
                }

                // Nothing is written when the current or recorded state already matches, so
                // repeated changes do not pile up duplicate events.
                if (match == visible)
                {
                    continue;
                }

                if (exists)
                {
                    SetVisibility(dependant, null, visible);
                    dependant[dependant.IsNew ? "__InsertId" : "__UpdateId"] = _userId;
                    dependant.Save();
                    change = true;
                }
                else
                {
                    events.Add(new SurveyAnswerEvent
                    {
                        SurveyQuestionId = dependant.SurveyQuestionId.Value,
                        Visible = visible
                    });

                    // Set only when the config was loaded inside this method, so a caller-supplied
                    // config is never saved here.
                    defaultOrSpecificConfig = !postConfig;
                }
            }

            if (!postConfig && defaultOrSpecificConfig)
            {
                SurveyHeader.SetConfig(headerConfig);
            }

            return change;
        }

        /// <summary>
        /// Updates the stored Visible flag and does nothing when it already matches. Showing never
        /// restores a value. Hiding clears the value, except for Repeat and Tabbed templates.
        /// Without a model, Value, BinaryValue and Thumbnail are nulled on the row. With a model,
        /// ClearValue is preferred, then SetValue(object), then SetValue(string), and the thumbnail
        /// is cleared.
        /// </summary>
        internal void SetVisibility(
            ClientSurveyAnswer dependantAnswer,
            SurveyAnswerModel dependantModel,
            bool visible)
        {
            if (visible == dependantAnswer.Visible)
            {
                return;
            }

            dependantAnswer.Visible = visible;
            if (visible)
            {
                return;
            }

            if (dependantAnswer.question != null &&
                (dependantAnswer.question.Template == "Repeat" ||
                dependantAnswer.question.Template == "Tabbed"))
            {
                // Special templates (repeat and tabbed) need to remove
                // themselves from the visible list to hide their sections.
                return;
            }

            if (dependantModel == null)
            {
                dependantAnswer.Value =
                    dependantAnswer.BinaryValue =
                    dependantAnswer.Thumbnail = null;

                return;
            }

            var clearMethod = dependantModel["ClearValue"] as Action;
            if (clearMethod != null)
            {
                clearMethod();
            }
            else
            {
                var setValueObject = dependantModel["SetValue"] as Action<object>;
                if (setValueObject != null)
                {
                    setValueObject(null);
                }
                else
                {
                    var setValueString = dependantModel["SetValue"] as Action<string>;
                    if (setValueString != null)
                    {
                        setValueString(null);
                    }
                }
            }
            dependantModel.Thumbnail = null;
        }

        public string FontFamily
        {
            get { return (string)this["FontFamily"]; }
            set { this["FontFamily"] = value; }
        }

        public double FontSize
        {
            get { return (double)this["FontSize"]; }
            set { this["FontSize"] = value; }
        }

        public string Label
        {
            get { return (string)this["Label"]; }
            set { this["Label"] = value; }
        }

        public string ImportanceLabel
        {
            get { return (string)this["ImportanceLabel"]; }
            set { this["ImportanceLabel"] = value; }
        }

        public object Thumbnail
        {
            get { return this["Thumbnail"]; }
            set { this["Thumbnail"] = value; }
        }

        public object Value
        {
            get { return this["Value"]; }
            set { this["Value"] = value; }
        }

        public string Notes
        {
            get { return (string)this["Notes"]; }
            set { this["Notes"] = value; }
        }

        /// <summary>
        /// Stores text cut to 512 characters; for example, a 600-character value keeps its first
        /// 512. A null value stays null.
        /// </summary>
        public object ValueText
        {
            get { return (string)this["ValueText"]; }
            set
            {
                string text = null;
                if (value != null)
                {
                    text = value.ToString();
                    if (text.Length > 512)
                    {
                        text = text.Substring(0, 512);
                    }
                }
                this["ValueText"] = text;
            }
        }

        public bool Visible
        {
            get { return (bool)this["Visible"]; }
            set { this["Visible"] = value; }
        }

        public bool ParentHidden { get; set; }

        public bool ShowWarning
        {
            get { return (bool)this["ShowWarning"]; }
            set { this["ShowWarning"] = value; }
        }

        public IList<SurveySectionModel> sections { get; set; }

        public ClientSurveyAnswer answer
        {
            get { return (ClientSurveyAnswer)this["answer"]; }
            set { this["answer"] = value; }
        }

        /// <summary>
        /// A missing entry reads as 0.
        /// </summary>
        public int ChildOrder
        {
            get { return (int?)this["ChildOrder"] ?? 0; }
            set { this["ChildOrder"] = value; }
        }

        public string Number
        {
            get { return (string)this["Number"]; }
            set { this["Number"] = value; }
        }

        public string EmptyMessage
        {
            get { return (string)this["EmptyMessage"]; }
            set { this["EmptyMessage"] = value; }
        }

        public ObservableCollection<ClrObject> Options
        {
            get { return (ObservableCollection<ClrObject>)this["Options"]; }
            set { this["Options"] = value; }
        }

        public ObservableCollection<ClrObject> SelectedOptions
        {
            get { return (ObservableCollection<ClrObject>)this["SelectedOptions"]; }
            set { this["SelectedOptions"] = value; }
        }

        public bool LabelOnTop
        {
            get { return (bool)this["LabelOnTop"]; }
            set { this["LabelOnTop"] = value; }
        }

        public bool Custom
        {
            get { return (bool)this["Custom"]; }
            set { this["Custom"] = value; }
        }

        public bool Compulsory
        {
            get { return (bool)this["Compulsory"]; }
            set { this["Compulsory"] = value; }
        }

        public bool IsDataBound
        {
            get { return (bool)this["IsDataBound"]; }
            set { this["IsDataBound"] = value; }
        }

        public bool IsReadOnly
        {
            get { return (bool)this["IsReadOnly"]; }
            set { this["IsReadOnly"] = value; }
        }

        public bool ShowApprovalNotesButton
        {
            get { return (bool)this["ShowApprovalNotesButton"]; }
            set { this["ShowApprovalNotesButton"] = value; }
        }

        public bool ShowDetailsButton
        {
            get { return (bool?)this["ShowDetailsButton"] ?? false; }
            set { this["ShowDetailsButton"] = value; }
        }

        public bool ShowNotesButton
        {
            get { return (bool)this["ShowNotesButton"]; }
            set { this["ShowNotesButton"] = value; }
        }

        public bool ShowPicturesButton
        {
            get { return (bool)this["ShowPicturesButton"]; }
            set { this["ShowPicturesButton"] = value; }
        }

        public bool ShowCAButton
        {
            get { return (bool)this["ShowCAButton"]; }
            set { this["ShowCAButton"] = value; }
        }

        public int Precision
        {
            get { return (int?)this["Precision"] ?? 2; }
            set { this["Precision"] = value; }
        }

        public DateTimeOffset? Modified
        {
            get { return (DateTimeOffset?)this["Modified"]; }
            set { this["Modified"] = value; }
        }

        public decimal? LastChildIndex { get; set; }

        /// <summary>
        /// The list passed to the constructor. It is walked for expressions and dependants and
        /// searched by name, and it is nulled on Dispose.
        /// </summary>
        public IList<SurveyAnswerModel> Siblings { get; private set; }

        public string Name { get; }

        public string Expression { get; }

        public string ValueChangedExpression { get; }

        /// <summary>
        /// Set by this model's EvalExpression and also by another model's EvalSiblingExpressions
        /// when that model evaluates this one's Expression.
        /// </summary>
        public bool ExpressionEvaluating { get; private set; }

        public bool ExternalDependency { get; }

        public bool ExternallyUpdated { get; }

        public string Callback { get; }

        public string DependencyOf { get; }

        public string DependencyValue { get; }

        public string DependencyValueNeg { get; }

        public int? VisibleScoreMin { get; }

        public int? VisibleScoreMax { get; }

        /// <summary>
        /// True when at least one of the six trigger options is set. Only then does the constructor
        /// attach the detail-button handlers and does ProcessTriggers update Require flags.
        /// </summary>
        public bool HasTriggers { get; set; }

        public string CorrectiveActionTriggerValue { get; }

        public string CorrectiveActionTriggerValueNeg { get; }

        public string PictureTriggerValue { get; }

        public string PictureTriggerValueNeg { get; }

        public string NotesTriggerValue { get; }

        public string NotesTriggerValueNeg { get; }

        public bool RequireCorrectiveAction
        {
            get { return (bool?)this["RequireCorrectiveAction"] ?? false; }
            set { this["RequireCorrectiveAction"] = value; }
        }

        public bool RequirePicture
        {
            get { return (bool?)this["RequirePicture"] ?? false; }
            set { this["RequirePicture"] = value; }
        }

        public bool RequireNotes
        {
            get { return (bool?)this["RequireNotes"] ?? false; }
            set { this["RequireNotes"] = value; }
        }

        public bool ShowAnswerPictureNotes { get; }

        public bool RequireAnswerPictureNotes { get; }

        public ClientSurveyHeader SurveyHeader { get; set; }

        public Action<string> NfcAction { get; set; }

        public bool IsRepeatFooter { get;set; }

        public bool IsRepeatSectionHeader { get; set; }

        public bool ShowCorrectiveActions
        {
            get { return (bool?)this["ShowCorrectiveActions"] ?? false; }
            set { this["ShowCorrectiveActions"] = value; }
        }

        public bool ShowPictures
        {
            get { return ((bool?)this["ShowPictures"]) ?? false; }
            set { this["ShowPictures"] = value; }
        }

        public bool ShowNotes
        {
            get { return (bool?)this["ShowNotes"] ?? false; }
            set { this["ShowNotes"] = value; }
        }

        /// <summary>
        /// When set, the matching detail area is hidden unless an item already exists or one is
        /// required.
        /// </summary>
        bool CorrectiveActionHiddenIfNotRequired { get; }

        bool PicturesHiddenIfNotRequired { get; }

        bool NotesHiddenIfNotRequired { get; }

        public bool SupportsDetailsButton { get; set; }

        public Action Copy { get; set; }

        public SurveyAnswerModel RepeaterFooterModel { get; set; }

        public int RepeaterItemsRequired { get; set; }

        public int MaxRepeaterItems { get; set; }

        public bool BigButtons { get; set; }

        public string NotesBadge
        {
            get { return (string)this["NotesBadge"]; }
            set { this["NotesBadge"] = value; }
        }

        public int PictureCount
        {
            get { return (int?)this["PictureCount"] ?? 0; }
            set { this["PictureCount"] = value; }
        }

        public int CaCount
        {
            get { return (int?)this["CaCount"] ?? 0; }
            set { this["CaCount"] = value; }
        }

        public bool Redraw
        {
            get { return (bool?)this["Redraw"] ?? false; }
            set { this["Redraw"] = value; }
        }

        public string NotesBigButtonLabel { get; set; }

        public string PicturesBigButtonLabel { get; set; }

        public string CorrectiveActionsBigButtonLabel { get; set; }

        public string ApprovalNotesBigButtonLabel { get; set; }

        /// <summary>
        /// Assigned only inside ProcessTriggers and only on Android devices. On other devices it
        /// keeps whatever value it had.
        /// </summary>
        public bool RequiresRedraw { get; set; }

        /// <summary>
        /// For each trigger kind that has values, the requirement holds when that detail is still
        /// missing and the value matches. For example, with PictureTriggerValue "No,N/A", Value
        /// "n/a" and no pictures, RequirePicture becomes true and this answer's Id is added to
        /// answersRequiringPicture. The config is set and the header saved only when saveHeader is
        /// true and a flag changed. The Show flags are recomputed in every case. Returns true if
        /// any Require flag changed.
        /// </summary>
        bool ProcessTriggers(bool saveHeader, bool firstRender)
        {
            var change = false;

            if (HasTriggers)
            {
                var config = SurveyHeader.GetConfig();

                if (!string.IsNullOrEmpty(CorrectiveActionTriggerValue) ||
                    !string.IsNullOrEmpty(CorrectiveActionTriggerValueNeg))
                {
                    // Once a corrective action exists (ShowCAButton), the requirement clears
                    // whatever the value is.
                    var match = !ShowCAButton && Match(CorrectiveActionTriggerValue, CorrectiveActionTriggerValueNeg);
                    if (RequireCorrectiveAction != match)
                    {
                        config.answersRequiringAction = UpdateHeaderConfig(match, config.answersRequiringAction);
                        change = true;
                    }

                    RequireCorrectiveAction = match;
                }

                if (!string.IsNullOrEmpty(PictureTriggerValue) || !string.IsNullOrEmpty(PictureTriggerValueNeg))
                {
                    var match = !ShowPicturesButton && Match(PictureTriggerValue, PictureTriggerValueNeg);
                    if (RequirePicture != match)
                    {
                        config.answersRequiringPicture = UpdateHeaderConfig(match, config.answersRequiringPicture);
                        change = true;
                    }

                    RequirePicture = match;
                }

                if (!string.IsNullOrEmpty(NotesTriggerValue) || !string.IsNullOrEmpty(NotesTriggerValueNeg))
                {
                    var match = !ShowNotesButton && Match(NotesTriggerValue, NotesTriggerValueNeg);
                    if (RequireNotes != match)
                    {
                        config.answersRequiringNotes = UpdateHeaderConfig(match, config.answersRequiringNotes);
                        change = true;
                    }

                    RequireNotes = match;
                }

                if (saveHeader && change)
                {
                    SurveyHeader.SetConfig(config);
                }

                if ((DeviceType & SyncDeviceType.Android) == SyncDeviceType.Android)
                {
                    // On Android using ObservableCollection<Cell> to bind particular cell properties causes this too loop and stop other Cell's and View's being rendered
                    // This property is watched for in the view and on change the Render Tree is rebuilt. We should be able to bind to:
                    // Cell.ShowPictures/ShowNotes  and get the same affect but this approach seems to work well.
                    // To force the rebuild of the render tree the list is deserialised, The ObservableCollection raises the correct event but it seems like the binding code will
                    // instead choose to ignore that event and update the binding anyway.
                    RequiresRedraw = change;
                }
            }

            // Captured before the Show flags are recomputed, so it records whether every detail
            // area was hidden beforehand. It is always false on the first render.
            var allHidden = !firstRender && BigButtons && SupportsDetailsButton &&
                Survey.SurveyConfig.EnableAnswerDetails && !ShowNotes && !ShowPictures && !ShowCorrectiveActions && !ShowApprovalNotesButton;
            ShowCorrectiveActions = CorrectiveActionsEnabled();
            // Pictures show when one already exists, when one is required, or when the question is
            // not configured to hide them.
            ShowPictures = SupportsDetailsButton && Survey.SurveyConfig.EnableAnswerDetails && Survey.SurveyConfig.EnableAnswerPictures &&
                (ShowPicturesButton || RequirePicture || !PicturesHiddenIfNotRequired);
            ShowNotes = SupportsDetailsButton && Survey.SurveyConfig.EnableAnswerDetails &&
                (ShowNotesButton || RequireNotes || !NotesHiddenIfNotRequired);

            // The details button appears if any of the three detail areas is shown.
            ShowDetailsButton = ShowCorrectiveActions || ShowPictures || ShowNotes;


            if (BigButtons)
            {
                NotesBadge = ShowNotesButton ? TickSymbol : null;

                // Applies only when details go from all-hidden to at least one shown, and never to
                // ListPicker questions or hidden answers.
                if (allHidden && answer.question.Template != "ListPicker" && Visible && (ShowDetailsButton || ShowApprovalNotesButton))
                {
                    // Toggle visiblity to force refresh
                    Visible = false;
                    Visible = true;
                }
            }

            // Saves the header after SetConfig above, so the updated answer id lists are stored.
            if (saveHeader && change)
            {
                SurveyHeader.Save();
            }

            return change;
        }

        /// <summary>
        /// With corrective actions switched off survey-wide, the area appears only for existing or
        /// required actions. Otherwise it appears when required, and also when none is required
        /// unless it is configured hidden-if-not-required and none exists.
        /// </summary>
        bool CorrectiveActionsEnabled()
        {
            if (!SupportsDetailsButton || !Survey.SurveyConfig.EnableAnswerDetails)
            {
                return false;
            }

            if (!Survey.SurveyConfig.EnableCorrectiveActions)
            {
                return ShowCAButton || RequireCorrectiveAction;
            }

            if (RequireCorrectiveAction)
            {
                return true;
            }

            return !CorrectiveActionHiddenIfNotRequired || ShowCAButton;
        }

        /// <summary>
        /// Keeps this answer's Id in the list at most once: it is added on a match and removed
        /// otherwise. A null list is created. The list is returned so the caller can store it on
        /// the config.
        /// </summary>
        List<Guid> UpdateHeaderConfig(bool match, List<Guid> answerIds)
        {
            if (answerIds == null)
            {
                answerIds = new List<Guid>();
            }
            int idx = answerIds.IndexOf(answer.Id);
            if (match)
            {
                if (idx < 0)
                {
                    answerIds.Add(answer.Id);
                }
            }
            else
            {
                if (idx >= 0)
                {
                    answerIds.RemoveAt(idx);
                }
            }

            return answerIds;
        }

        /// <summary>
        /// Both lists are comma-separated, and empty entries are dropped. The positive list
        /// triggers if any entry matches. The negative list triggers if no entry matches. For
        /// example, with negative list "Yes" and Value "No", the result is true. With Value null,
        /// "Yes" does not match, so the negative list also triggers.
        /// </summary>
        bool Match(string triggerValues, string triggerValuesNeg)
        {
            if (!string.IsNullOrEmpty(triggerValues) && triggerValues.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Any(MatchSingleValue))
            {
                return true;
            }

            if (!string.IsNullOrEmpty(triggerValuesNeg) && !triggerValuesNeg.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Any(MatchSingleValue))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Matching ignores case and uses the value's ToString text. A null value never matches an
        /// ordinary entry.
        /// </summary>
        bool MatchSingleValue(string triggerValue)
        {
            if (triggerValue == "<NULL>")
            {
                return string.IsNullOrEmpty(Value as string);
            }

            if (Value == null)
            {
                return false;  // Cannot match value to trigger as we don't know what the value is yet!
            }

            return triggerValue.Equals(Value.ToString(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A positive value takes precedence over a negative one, and when neither is set the
        /// dependant is visible. With a positive value, a null Value hides the dependant unless the
        /// value is "&lt;NULL&gt;". With a negative value, the dependant is hidden only on a
        /// case-insensitive match. For example, DependencyValueNeg "No" with Value "NO" hides it.
        /// </summary>
        bool GetDependencyVisibility(string dependencyValue, string dependencyValueNeg)
        {
            bool visible = true;

            if (!string.IsNullOrEmpty(dependencyValue))
            {
                if (dependencyValue == "<NULL>")
                {
                    visible = string.IsNullOrEmpty(Value as string);
                }
                else if (Value == null)
                {
                    visible = dependencyValue == "<NULL>";
                }
                else
                {
                    visible = dependencyValue.Equals(Value.ToString(), StringComparison.OrdinalIgnoreCase);
                }
            }
            else if (!string.IsNullOrEmpty(dependencyValueNeg))
            {
                if (dependencyValueNeg == "<NULL>")
                {
                    visible = !string.IsNullOrEmpty(Value as string);
                }
                else if (Value == null)
                {
                    visible = dependencyValueNeg != "<NULL>";
                }
                else
                {
                    visible = !dependencyValueNeg.Equals(Value.ToString(), StringComparison.OrdinalIgnoreCase);
                }
            }

            return visible;
        }

        /// <summary>
        /// Progress counts as changed from the start when the question has a nonzero ProgressCount
        /// or scoring enabled. It also becomes changed when sibling expressions, dependants or the
        /// value-changed expression report a change. Otherwise the lock's SkipUpdate is set.
        /// Exceptions are rethrown only while the model is not disposed.
        /// </summary>
        public void RaiseValueChanged(bool save = true, bool runExpressions = true, HeaderConfig headerConfig = null)
        {
            try
            {
                var progressQuestionSet = (((answer.question[nameof(answer.question.ProgressCount)] as decimal?) ?? 0) != 0);
                var progressCountChanged = (((answer.question[nameof(answer.question.ScoringEnabled)] as bool?) ?? false) || progressQuestionSet);

                using (var progress = new SurveyProgressLock(Survey, ClientSurveyRepository, _userId, _context, _customerId))
                {
                    // Updates all questions in the survey that may need to show/hide themselves
                    // based on this question's new value
                    if (runExpressions)
                    {
                        if (EvalSiblingExpressions())
                        {
                            progressCountChanged = true;
                        }
                    }

                    // Update any question in the survey that depends on this (and auto fill)
                    if (UpdateDependants(headerConfig))
                    {
                        progressCountChanged = true;
                    }

                    // Header autofill and triggers run before the save below, so SaveAnswer sees
                    // the new Require flags when it computes the warning.
                    UpdateLocation();
                    UpdateBuildingId();
                    UpdateAreaId();
                    UpdateObjectId();
                    ProcessTriggers(save, false);

                    // Timestamps are not touched while the survey is initialising. The first real
                    // change sets Created, and later changes set Modified.
                    if (!Survey.Initialising)
                    {
                        if (this["Created"] == null)
                        {
                            this["Created"] = DateTimeOffset.UtcNow;
                        }
                        else
                        {
                            this["Modified"] = DateTimeOffset.UtcNow;
                        }
                    }

                    if (save)
                    {
                        SaveAnswer(this);
                    }

                    // Runs after this answer is saved. With save true it also refreshes the
                    // enclosing tab's section progress.
                    UpdateParentLabel(save);

                    if (runExpressions)
                    {
                        // Command button on Survey summary page will pass in null as this would cause callbacks to be triggered
                        // which it should not do!
                        if (Survey?.ViewModel != null)
                        {
                            Survey.EvaluateAutoFill(SurveyHeader, Name);
                            Survey.EvaluateCallback(SurveyHeader, this, ParentModel);
                        }

                        // Run SurveyAnswerModel child precondition now
                        // in case a survey-wide callback changed any answer values
                        if (EvalExpression(ValueChangedExpression))
                        {
                            progressCountChanged = true;
                        }
                    }

                    if (!progressCountChanged)
                    {
                        progress.SkipUpdate = true;
                    }
                }
            }
            catch
            {
                if (!Disposed)
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Accepts either a Guid value or text that parses as one. Anything else, including null,
        /// clears BuildingId. The header is saved on every call.
        /// </summary>
        void UpdateBuildingId()
        {
            if (!_isBuildingQuestion)
            {
                return;
            }

            Guid? buildingId = Value as Guid?;
            if (buildingId == null)
            {
                Guid newBuildingId;
                if (Guid.TryParse((Value ?? string.Empty).ToString(), out newBuildingId))
                {
                    buildingId = newBuildingId;
                }
            }

            SurveyHeader.BuildingId = buildingId;
            SurveyHeader.Save();
        }

        /// <summary>
        /// Uses the same conversion as UpdateBuildingId, applied to AreaId.
        /// </summary>
        void UpdateAreaId()
        {
            if (!_isAreaQuestion)
            {
                return;
            }

            Guid? areaId = Value as Guid?;
            if (areaId == null)
            {
                Guid newAreaId;
                if (Guid.TryParse((Value ?? string.Empty).ToString(), out newAreaId))
                {
                    areaId = newAreaId;
                }
            }

            SurveyHeader.AreaId = areaId;
            SurveyHeader.Save();
        }

        /// <summary>
        /// Uses the same conversion as UpdateBuildingId, applied to ObjectId.
        /// </summary>
        void UpdateObjectId()
        {
            if (!_isObjectIdQuestion)
            {
                return;
            }

            Guid? objectId = Value as Guid?;
            if (objectId == null)
            {
                Guid newObjectId;
                if (Guid.TryParse((Value ?? string.Empty).ToString(), out newObjectId))
                {
                    objectId = newObjectId;
                }
            }

            SurveyHeader.ObjectId = objectId;
            SurveyHeader.Save();
        }

        /// <summary>
        /// Stores this question's display text under its lower-case name in the header config. It
        /// then rebuilds the header Location from the template's LocationAutofill pattern,
        /// replacing each {Name} with stored text or empty text. For example, the pattern
        /// "{Building}\n{Area}" with only "B1" stored becomes "B1", once the literal \n is turned
        /// into a newline and the trailing newline is trimmed.
        /// </summary>
        void UpdateLocation()
        {
            if (!_hasLocationAutofill)
            {
                return;
            }

            var config = SurveyHeader.GetConfig();
            object val = Value;
            // Radio templates map the option's Value to its Name. A single-select ListPicker uses
            // the first selected option's Text, or empty text when none is selected. A
            // multi-select ListPicker uses SelectionBoxText on WindowsUI and keeps the raw Value
            // on other devices.
            if (answer.question.Template != null && answer.question.Template.StartsWith("Rad"))
            {
                // Radiobuttons use option "Value" and "Name" properties
                foreach (var o in Options)
                {
                    if (o["Value"] == val)
                    {
                        val = o["Name"];
                        break;
                    }
                }
            }
            else if (answer.question.Template == "ListPicker")
            {
                if ((string)this["SelectionMode"] == "Multiple")
                {
                    // Multiselect listpicker on mobile/desktop does not have an innerhost to update
                    if (DeviceType == SyncDeviceType.WindowsUI)
                    {
                        val = this["SelectionBoxText"];
                    }
                }
                else
                {
                    if (SelectedOptions == null || SelectedOptions.Count == 0)
                    {
                        val = string.Empty;
                    }
                    else
                    {
                        val = SelectedOptions[0]["Text"];
                    }
                }
            }

            if (config.locationAutofillValues == null)
            {
                config.locationAutofillValues = new Dictionary<string, string>();
            }
            // The key is lower-cased, so the lookup below finds it whatever case the autofill
            // names use.
            config.locationAutofillValues[answer.question.Name.ToLowerInvariant()] = val == null ? string.Empty : val.ToString();

            var location = Survey.TemplateConfig.LocationAutofill;
            foreach (var n in Survey.TemplateConfig.LocationAutofillNames)
            {
                string s;
                if (!config.locationAutofillValues.TryGetValue(n.ToLowerInvariant(), out s))
                {
                    s = string.Empty;
                }
                location = location.Replace("{" + n + "}", s);
            }

            SurveyHeader["Location"] = location.Replace("\\n", "\n").Trim(new[] { '\n' });
            SurveyHeader.SetConfig(config);

            // Sync reads the user id from these fields.
            // Without it, sync throws exception and saves after having read and then saves again.
            SurveyHeader[SurveyHeader.IsNew ? "__InsertId" : "__UpdateId"] = _userId;
            SurveyHeader.Save();

        }

        /// <summary>
        /// Sets ShowWarning and ImportanceLabel on the given model, copies a changed ShowWarning to
        /// its answer, and returns true on such a change. Tabbed questions take the stored flag and
        /// a fixed label. Other questions use the question's label, or a label built from the
        /// Require flags.
        /// </summary>
        internal bool SetWarningAndImportanceLabel(SurveyAnswerModel model)
        {
            var updateWarning = false;

            model.ImportanceLabel = model.answer.question.ImportanceLabel;

            if (model.answer.question.Template == "Tabbed")
            {
                model.ShowWarning = model.answer.ShowWarning;
                model.ImportanceLabel = Survey.TranslationModel["Survey_SectionWarningLabel|There are unanswered important questions that will prevent from completing the audit."];
                return false;
            }

            if (model.answer.question.Template == "Repeat")
            {
                // Warns when fewer sections exist than are required. For example, 2 required with
                // 1 section warns, and a null sections list also warns.
                model.ShowWarning = (model.RepeaterItemsRequired > 0) && (model.sections == null || model.sections.Count < model.RepeaterItemsRequired);
                model.ImportanceLabel = Survey.TranslationModel["Survey_RepeaterWarningLabel|Minimum number of items required is "] + model.RepeaterItemsRequired;
            }
            else
            {
                var v = model["GetValue"]();

                // With no configured label, the built label lists each required detail on its own
                // line. With none required it is null, and then no warning is shown.
                if (string.IsNullOrEmpty(model.ImportanceLabel))
                {
                    var buildLabel = string.Empty;

                    if (model.RequireCorrectiveAction)
                    {
                        buildLabel += Survey.TranslationModel["Survey_CorrectiveActionRequiredMessage|At least one corrective action is required for this question"] + "\n";
                    }

                    if (model.RequirePicture)
                    {
                        buildLabel += Survey.TranslationModel["Survey_PictureRequiredMessage|At least one picture is required for this question"] + "\n";
                    }

                    if (model.RequireNotes)
                    {
                        buildLabel += Survey.TranslationModel["Survey_NotesRequiredMessage|Notes are required for this question"] + "\n";
                    }

                    if (buildLabel == string.Empty)
                    {
                        buildLabel = null;
                    }

                    model.ImportanceLabel = buildLabel;
                }

                // The Require flags checked here are the model's.
                model.ShowWarning = model.ImportanceLabel != null && (model.RequireCorrectiveAction || model.RequirePicture || model.RequireNotes || v == null || IsNotAnEmail(model, v));
            }

            // When the warning changes, a parent that is not yet warning is flagged and saved. A
            // parent that already warns has its section progress recalculated instead.
            if (model.answer.ShowWarning != model.ShowWarning)
            {
                model.answer.ShowWarning = model.ShowWarning;

                if (model.ParentModel?.answer != null)
                {
                    if (!model.ParentModel.answer.ShowWarning)
                    {
                        model.ParentModel.answer.ShowWarning = true;
                        model.ParentModel.answer.Save();
                    }
                    else
                    {
                        ClientSurveyRepository.UpdateSectionProgress(model.ParentModel.answer, _customerId);
                    }
                }

                updateWarning = true;
            }

            return updateWarning;
        }

        /// <summary>
        /// True only when IsEmailAddress is a true bool and the text fails the address pattern. A
        /// non-string value is tested as empty text, so it fails.
        /// </summary>
        static bool IsNotAnEmail(SurveyAnswerModel model, object value)
        {
            return model["IsEmailAddress"] is bool && (bool)model["IsEmailAddress"] && !Regex.Match(value as string ?? string.Empty, "^\\w+([-+.']\\w+)*@\\w+([-.]\\w+)*\\.\\w+([-.]\\w+)*$").Success;
        }

        /// <summary>
        /// Does nothing on a read-only survey. Otherwise it copies the control's GetValue result
        /// into the stored row, fills the user, label and template, recomputes the warning and
        /// saves. If the warning was just cleared while the parent still warns, the parent's
        /// section progress is recalculated.
        /// </summary>
        void SaveAnswer(SurveyAnswerModel model)
        {
            if (Survey.IsReadOnly())
            {
                return;
            }

            // Fill in db object with values from control
            var a = model.answer;
            object val = model["GetValue"]();

            if (a.question.Template == "Picture")
            {
                a.BinaryValue = val;
                a.Thumbnail = model.Thumbnail;
            }
            else
            {
                a.Value = val;
            }

            // An existing __User is kept, so only an answer with no user gets the current one.
            a.__User = a.__User ?? _userId;
            a.Label = a.Label ?? a.question.Label;
            a.QuestionTemplate = a.question.Template;

            var updateWarning = SetWarningAndImportanceLabel(model);

            a["ValueText"] = model.ValueText;
            a["Created"] = model["Created"];
            a["Modified"] = model["Modified"];
            a.ShowWarning = model.ShowWarning;
            a[a.IsNew ? "__InsertId" : "__UpdateId"] = _userId;
            a.Save();

            // Update warning icon as a job is done
            if (updateWarning && !model.ShowWarning)
            {
                if (model.ParentModel?.answer != null && model.ParentModel.answer.ShowWarning)
                {
                    ClientSurveyRepository.UpdateSectionProgress(model.ParentModel.answer, _customerId);
                }
            }
        }

        /// <summary>
        /// For a parent-label question, the value becomes the parent's label. With
        /// ParentLabelFormat, {0} is the parent question's label and {1} is the value text; for
        /// example, "{0}: {1}" with "Room" and "Kitchen" gives "Room: Kitchen". Without a format,
        /// the value replaces the label, falling back to the question label when blank. Labels are
        /// cut to 256 characters.
        /// </summary>
        void UpdateParentLabel(bool updateProgress)
        {
            if (_isParentLabel)
            {
                string stringValue = null;
                if (Value != null)
                {
                    // A formatting failure leaves stringValue null, so the parent's question label
                    // is used, or the format gets an empty value.
                    try
                    {
                        if (Value is DateTimeOffset)
                        {
                            stringValue = ((DateTimeOffset)Value).ToString(this["Format"]);
                        }
                        else if (Value is DateTime)
                        {
                            stringValue = ((DateTime)Value).ToString(this["Format"]);
                        }
                        else
                        {
                            stringValue = Value.ToString();
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                if (!string.IsNullOrEmpty(this["ParentLabelFormat"]))
                {
                    ParentModel.Label = string.Format(this["ParentLabelFormat"], ParentModel.answer.question.Label == null ? "" : ParentModel.answer.question.Label, stringValue);
                }
                else
                {
                    ParentModel.Label = string.IsNullOrWhiteSpace(stringValue) ? ParentModel.answer.question.Label : stringValue;
                }

                if (!string.IsNullOrWhiteSpace(ParentModel.Label) && ParentModel.Label.Length > 256)
                {
                    ParentModel.Label = ParentModel.Label.Substring(0, 256);
                }
                ParentModel.answer.Label = ParentModel.Label;

                // Sync reads the user id from these fields.
                // Without it, sync throws exception and saves after having read and then saves again.
                ParentModel.answer[ParentModel.answer.IsNew ? "__InsertId" : "__UpdateId"] = _userId;
                ParentModel.answer.Save();
            }

            // Making the Tabbed form title update.
            if (ParentModel?.answer?.QuestionTemplate == "Tabbed")
            {
                // Placeholders in the tabbed parent's label are filled from siblings by name. For
                // "F{WeekEnding:yyyy/MM/dd}", the format "{0:yyyy/MM/dd}" is applied to the
                // WeekEnding sibling's value. A missing sibling or a null value gives empty text,
                // and any error keeps the previous label.
                if (ParentModel.answer.question.Label != null && ParentModel.answer.question.Label.Contains("{"))
                {
                    try
                    {
                        var split = ParentModel.answer.question.Label.Split('{');
                        var parts = new List<string>();
                        parts.Add(split[0]);
                        // e.g. F{WeekEnding:yyyy/MM/dd}
                        for (int j = 1; j < split.Length; j++)
                        {
                            var bits = split[j].Split('}');
                            var order = bits[0].Split(':');
                            string format = null;
                            if (order.Length > 1)
                            {
                                format = "{" + bits[0].Replace(order[0], "0") + "}";
                            }
                            var questionModel = GetAnswerByQuestionName(order[0]);
                            parts.Add(questionModel?.Value == null ? "" : format == null ? questionModel.Value.ToString() : string.Format(format, questionModel.Value));
                            if (bits.Length > 1)
                            {
                                parts.Add(bits[1]);
                            }
                        }
                        ParentModel.answer.Label = string.Join(string.Empty, parts);
                    }
                    catch (Exception)
                    {
                        // Ignore if there's a problem - just use the label.
                    }
                }
                // The page title is the parent's question number followed by a space, when a
                // number exists, and then the resolved label.
                Survey.PageTitle = (ParentModel.answer.QuestionNumber != null ? ParentModel.answer.QuestionNumber + " " : "") + ParentModel.answer.Label;
            }

            // A Repeat parent is skipped in favour of its own parent, so answers inside a repeat
            // item refresh the enclosing tab. Progress is recalculated only when that model is
            // Tabbed.
            if (updateProgress && ParentModel != null)
            {
                SurveyAnswerModel m = ParentModel;

                if (m.answer.question.Template == "Repeat" && m.ParentModel != null)
                {
                    m = m.ParentModel;
                }

                if (m.answer.question.Template == "Tabbed")
                {
                    ClientSurveyRepository.UpdateSectionProgress(m.answer, _customerId);
                }
            }
        }

        /// <summary>
        /// Drops the references to the survey, parent, siblings, header and NFC action. It detaches
        /// and disposes each owned section, then empties and clears the sections list. After this,
        /// RaiseValueChanged no longer rethrows errors.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();

            Survey = null;
            ParentModel = null;
            SectionModel = null;
            Siblings = null;
            SurveyHeader = null;
            NfcAction = null;

            if (sections != null)
            {
                foreach (var section in sections)
                {
                    section.parentModel = null;
                    section.Dispose();
                }

                sections.Clear();
                sections = null;
            }
        }
    }
}
