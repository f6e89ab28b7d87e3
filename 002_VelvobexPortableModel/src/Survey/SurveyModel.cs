/*
 * Builds and drives the page model of one survey form. Load resolves services from the Autofac
 * scope, reads the answer header and its template, and merges a script-supplied config override;
 * Initialize then walks the question tree, finding or creating one answer per question.
 * PopulateAnswers recurses through repeat sections and adds each SurveyAnswerModel to the flat
 * AllControls list, which RefreshVisibleControls mirrors, visible entries only and in the same
 * order, into the bound Controls collection. The fields set by Load (answerHeader, Template,
 * SurveyConfig, the repository) must exist before any other member runs. The complete, review,
 * archive and delete entry points confirm through the page service, update or export the header,
 * navigate back and call Cleanup to dispose the models.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Jint.Native;
using Newtonsoft.Json;
using Velvobex.Portable.Database;
using Velvobex.Portable.Exceptions;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Logging;
using Velvobex.Portable.Model.Api;
using Velvobex.Portable.Model.Exceptions;
using Velvobex.Portable.Model.Helpers;
using Velvobex.Portable.Model.ViewModel;
using Velvobex.Portable.Models.Survey;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Script;
using Velvobex.Portable.Services;
using Velvobex.Portable.UI;
using Velvobex.Portable.Utility;
using Velvobex.Portable.Views;

namespace Velvobex.Portable.Model.Survey
{
    /// <summary>
    /// Holds one open survey page: the header being answered, its template and config, and the
    /// answer models shown either for the root of the survey or for the children of one parent
    /// answer.
    /// </summary>
    public class SurveyModel
    {
        /// <summary>
        /// Set only by the three-argument constructor; wherever a user id is needed the code falls
        /// back to the security service's current user when this is null.
        /// </summary>
        private readonly Guid? _userId;
        
        internal Portable.Model.ViewModel.TranslationModel TranslationModel { get; private set; }
        /// <summary>
        /// Source of every service resolved after construction; UpdateLifetimeScope can replace it,
        /// which changes only later resolutions and not the services Load already stored in fields.
        /// </summary>
        private ILifetimeScope _lifetimeScope;
        private readonly ILoggingService _loggingService;
        /// <summary>
        /// NFC question name and data passed to Load; GetOrCreateAnswer uses the data as the
        /// default value of a new answer whose question name matches exactly, provided both strings
        /// are non-empty.
        /// </summary>
        private string _nfcQuestion;
        private string _nfcData;
        /// <summary>
        /// Answer whose child questions this page shows; it stays null on the root page, where the
        /// titles come from the template and UpdateScoringLabel does nothing.
        /// </summary>
        private ClientSurveyAnswer _parentAnswer;
        private IClientSurveyRepository _surveyRepository;
        private IRepositoryContext _context;
        /// <summary>
        /// Section that receives the top-level models; InitializeInternalSection replaces it on
        /// every Initialize, and Cleanup disposes it.
        /// </summary>
        private SurveySectionModel _rootSection;
        private ISecurityService _securityService;
        /// <summary>
        /// External answers passed to Load. When the list is non-null it replaces the header
        /// config's list in ProcessExternalAnswers, even when empty, and entries are removed from
        /// it as they are applied.
        /// </summary>
        private IList<ExpandoObject> _externalAnswerOverride;
        internal SurveyTemplateConfig TemplateConfig { get; set; }
        /// <summary>
        /// Counter that is changed only through Interlocked, so concurrent increments and
        /// decrements are not lost; DecrementUpdateLock returns the new value so a caller can see
        /// when it reaches zero.
        /// </summary>
        private int _updateProgress;

        /// <summary>
        /// Header being answered. Load fills it and Refresh reloads it, and almost every member
        /// reads it, so Load has to run before them.
        /// </summary>
        public ClientSurveyHeader answerHeader;

        /// <summary>
        /// Atomically raises the shared update counter; it is meant to be paired with
        /// DecrementUpdateLock.
        /// </summary>
        internal void IncrementUpdateLock()
        {
            Interlocked.Increment(ref _updateProgress);
        }
        
        internal int DecrementUpdateLock()
        {
            return Interlocked.Decrement(ref _updateProgress);
        }

        /// <summary>
        /// Set by InitializeSurvey; PageScoringLabel is also updated by UpdateScoringLabel and by
        /// Refresh.
        /// </summary>
        public string PageTitle { get; internal set; }
        public string PageSecondaryTitle { get; private set; }
        public string PageScoringLabel { get; private set; }

        /// <summary>
        /// Visible subset of AllControls, kept in AllControls order. RefreshVisibleControls creates
        /// it on first use, so it is null until the first refresh.
        /// </summary>
        public ObservableCollection<SurveyAnswerModel> Controls { get; private set; }
        public SurveyConfig SurveyConfig { get; private set; }
        /// <summary>
        /// Lower-case alias that returns the same SurveyConfig instance.
        /// </summary>
        public SurveyConfig surveyConfig => SurveyConfig;
        /// <summary>
        /// Flat list in display order of every model on the page: questions, repeat section headers
        /// and repeat footers. Models created for an added repeat item are inserted before the
        /// footer of the repeater they belong to.
        /// </summary>
        public List<SurveyAnswerModel> AllControls { get; } = new List<SurveyAnswerModel>();

        public ClientSurveyTemplate Template { get; private set; }
        /// <summary>
        /// Script object given to Load; it is stored even if merging it into SurveyConfig fails.
        /// </summary>
        public JsObject ConfigOverride { get; private set; }

        /// <summary>
        /// Base View MODEL Interface - Used To Set Anything On The View
        /// </summary>
        public IViewModelBase ViewModel { get; set; }

        /// <summary>
        /// Flag to indicate whether we're in the middle of initialising the form.
        /// Prevents graphical artefacts from appearing while we're in the process of
        /// resolving default value and other properties.
        /// </summary>
        public bool Initialising { get; private set; }

        /// <summary>
        /// Null when the one-argument constructor is used; repository calls then receive null, and
        /// the translation repository falls back to the current user's customer.
        /// </summary>
        public Guid? CustomerId { get; }

        /// <summary>
        /// Passed to the header lookups in Load and Refresh and to the repeat index lookup in
        /// PopulateAnswers.
        /// </summary>
        private bool _isSupervisor;
        
        /// <summary>
        /// Chains to the scope-only constructor first, so logging is resolved before the customer
        /// and user are set.
        /// </summary>
        public SurveyModel(ILifetimeScope lifetimeScope, Guid customerId, Guid userId) : this(lifetimeScope)
        {
            CustomerId = customerId;
            _userId = userId;
        }

        public SurveyModel(ILifetimeScope lifetimeScope)
        {
            _lifetimeScope = lifetimeScope;
            // Only logging is resolved at construction; every other service is resolved in Load or
            // on demand.
            _loggingService = _lifetimeScope.Resolve<ILoggingService>();
        }

        /// <summary>
        /// Replaces only the scope; the repository, context and security service resolved by an
        /// earlier Load stay in use.
        /// </summary>
        public void UpdateLifetimeScope(ILifetimeScope lifetimeScope)
        {
            _lifetimeScope = lifetimeScope;
        }
        
        /// <summary>
        /// The order matters: the header is loaded first, the template is found by the header's
        /// template id, and the config is built from the template. The override is merged over that
        /// config, and readOnly is applied last. Throws SurveyHeaderNotFoundException or
        /// SurveyTemplateNotFoundException when a lookup returns null, and SurveyTemplateId.Value
        /// throws if the header has no template id.
        /// </summary>
        public void Load(Guid surveyHeaderId, Guid? parentAnswerId, string nfcQuestion, string nfcData, JsObject configOverride, bool readOnly, bool isSupervisor, IList<ExpandoObject> externalAnswers = null, IViewModelBase viewModel = null, decimal? repeatableItemIndex = null)
        {
            ViewModel = viewModel;
           
            // The security service is resolved before the translation model because the
            // translation customer falls back to the current user.
            _securityService = _lifetimeScope.Resolve<ISecurityService>();
           
            var tRepoFactory = this._lifetimeScope.Resolve<ITranslationRepositoryFactory>();
            this.TranslationModel = new TranslationModel(tRepoFactory.GetTranslationRepository(this.CustomerId ?? this._securityService.CurrentUser.CustomerId), "Survey");
            
            _surveyRepository = _lifetimeScope.Resolve<IClientSurveyRepository>();
            _context = _lifetimeScope.Resolve<IRepositoryContext>();
            _nfcQuestion = nfcQuestion;
            _nfcData = nfcData;
            _isSupervisor = isSupervisor;
            _externalAnswerOverride = externalAnswers;
            // The header lookup passes the supervisor flag and CustomerId, so the same id may be
            // found or not found depending on them.
            answerHeader = _surveyRepository.GetHeader(surveyHeaderId, isSupervisor, this.CustomerId);
            if (answerHeader == null)
            {
                throw new SurveyHeaderNotFoundException(surveyHeaderId);
            }
            Template = _surveyRepository.GetTemplate(answerHeader.SurveyTemplateId.Value);
            if (Template == null)
            {
                throw new SurveyTemplateNotFoundException(answerHeader.SurveyTemplateId.Value);
            }
            // A null or empty template config gives a default SurveyTemplateConfig without calling
            // the deserializer; the same raw string is also passed to GetSurveyConfig.
            TemplateConfig = string.IsNullOrEmpty(Template.TemplateConfig) ? new SurveyTemplateConfig() : JsonConvert.DeserializeObject<SurveyTemplateConfig>(Template.TemplateConfig);
            SurveyConfig = _surveyRepository.GetSurveyConfig(Template.Product, Template.TemplateConfig, this.CustomerId);
            // A JavaScript undefined value counts as no override, just like null.
            if (configOverride != null && !(configOverride is JsUndefined))
            {
                try
                {
                    ConfigOverride = configOverride;
                    // The Jint object is wrapped, converted to JSON and merged with
                    // PopulateObject, so only the properties present in the override replace
                    // values in SurveyConfig.
                    var clrConfig = new ClrObject(configOverride);
                    JsonConvert.PopulateObject(clrConfig.ToJson(), SurveyConfig);
                }
                catch (Exception ex)
                {
                    // A bad override is logged, and loading continues with SurveyConfig as it
                    // stands.
                    _loggingService.Error(nameof(SurveyModel), ex, "Error reading config override, using default config");
                }
            }
            if (readOnly)
            {
                // Applied after the override, so a readOnly argument of true wins over any
                // ReadOnly value in the override; false leaves the override's value in place.
                SurveyConfig.ReadOnly = true;
            }
            
            // The repeat index is passed on so that a page opened for one repeat item only sees
            // that item's answers.
            Initialize(parentAnswerId, repeatableItemIndex);
        }
        
        /// <summary>
        /// Builds the root section before setting Initialising, then keeps the flag on for the
        /// whole tree build. The finally resets it even when population throws, so the view never
        /// stays in the initialising state.
        /// </summary>
        internal void Initialize(Guid? parentAnswerId, decimal? repeatableItemIndex = null)
        {
            InitializeInternalSection(parentAnswerId, repeatableItemIndex);
            Initialising = true;
            try
            {
                InitializeSurvey(parentAnswerId);
            }
            finally
            {
                Initialising = false;
            }
        }

        internal void InitializeInternalSection(Guid? parentAnswerId, decimal? repeatableItemIndex)
        {
            // A fresh root section on every call; EvaluateAutoFill relies on this when it calls
            // Cleanup and then Initialize.
            _rootSection = new SurveySectionModel();

            // The defaults are written through the indexer while DisableEvents is on, so setting
            // them raises no change events.
            _rootSection.DisableEvents = true;
            _rootSection["RepeatableItemIndex"] = null;
            _rootSection["ShowContextMenu"] = false;
            _rootSection["Opacity"] = 0;
            _rootSection.DisableEvents = false;

            // The repeat index is kept only when a parent id and an index are both given and the
            // parent answer exists; for example, parent set, index 2 and a found answer give
            // RepeatableItemIndex 2, otherwise it stays null.
            if (parentAnswerId != null && repeatableItemIndex != null && _surveyRepository.GetAnswer(parentAnswerId.Value, this.CustomerId) != null)
            {
                _rootSection.RepeatableItemIndex = repeatableItemIndex;
            }

        }

        /// <summary>
        /// Decides whether this is a section page or the root page, sets the titles, and then fills
        /// the root section inside a progress lock.
        /// </summary>
        internal void InitializeSurvey(Guid? parentAnswerId)
        {
            
            ClientSurveyQuestion parentQuestion = null;
            SurveyAnswerModel parentAnswerViewModel;
            
            if (parentAnswerId != null)
            {
                // The parent answer must exist and carry a question id, because both are
                // dereferenced on the next line.
                _parentAnswer = _surveyRepository.GetAnswer(parentAnswerId.Value, this.CustomerId);
                parentQuestion = _surveyRepository.GetQuestion(_parentAnswer.SurveyQuestionId.Value, this.CustomerId);
                _parentAnswer.question = parentQuestion;
            }
            else if (ViewModel != null)
            {
                // Marks the view model as the survey root; EvaluateAutoFill reads this flag to
                // choose between rebuilding in place and resetting navigation.
                ViewModel["SurveyRoot"] = true;
            }

            parentAnswerViewModel = null;

            if (parentQuestion != null)
            {

                // A model for the parent answer itself, built only to be the parent of the child
                // models. It is never added to AllControls, so it is never shown.
                parentAnswerViewModel = new SurveyAnswerModel(this, _parentAnswer, answerHeader, null, 0, null, SurveyAnswerModelType.Default, null, this._lifetimeScope, this._userId ?? this._securityService.CurrentUser.UserId, this.CustomerId);

                // The answer is attached while events are off, so the assignment does not trigger
                // change handlers.
                parentAnswerViewModel.DisableEvents = true;
                parentAnswerViewModel.answer = _parentAnswer;
                _parentAnswer.question = parentQuestion;
                parentAnswerViewModel.DisableEvents = false;

                // For example, number "2.1" and label "Kitchen" give "2.1 Kitchen"; with no number
                // the title is just the label.
                PageTitle = (_parentAnswer.QuestionNumber != null ? _parentAnswer.QuestionNumber + " " : "") + _parentAnswer.Label;
                PageSecondaryTitle = answerHeader.Name;
                // The as-cast gives null when the stored value is not a string.
                PageScoringLabel = _parentAnswer["SectionScoringLabel"] as string;
            }
            else
            {
                PageTitle = Template.Name;
                PageSecondaryTitle = "Audit";
            }

            // The lock covers the whole population, and PopulateAnswers opens another lock inside
            // it.
            using (new SurveyProgressLock(this, this._surveyRepository, this._userId ?? this._securityService.CurrentUser.UserId, this._context, this.CustomerId))
            {
                PopulateAnswers(parentAnswerViewModel, _rootSection, null);
            }
        }

        /// <summary>
        /// Re-reads the label from the parent answer; on the root page it does nothing.
        /// </summary>
        public void UpdateScoringLabel()
        {
            if (_parentAnswer != null)
            {
                PageScoringLabel = _parentAnswer["SectionScoringLabel"] as string;
            }
        }

        /// <summary>
        /// The count covers everything in AllControls, including section headers and repeat
        /// footers, not only questions. For example, MaxPageSize 100 with 101 controls returns the
        /// error text, while exactly 100 returns null.
        /// </summary>
        public string GetPageSizeError()
        {
            if (SurveyConfig.MaxPageSize != null)
            {
                if (SurveyConfig.MaxPageSize.Value < AllControls.Count)
                {
                    return SurveyConfig.MaxPageSizeError;
                }
            }
            return null;
        }
        
        public string GetPageSizeWarning()
        {
            if (SurveyConfig.MaxPageSize != null)
            {
                // The threshold is 80% of the maximum, so MaxPageSize 100 gives 80 and 81 or more
                // controls return the warning. Above the maximum, both the error and the warning
                // return text.
                if (SurveyConfig.MaxPageSize.Value * (decimal)0.8 < AllControls.Count)
                {
                    return SurveyConfig.MaxPageSizeWarning;
                }
            }
            return null;
        }

        /// <summary>
        /// Loads the questions under the parent's question, or the template's top level when
        /// parentModel is null, and the saved answers at that level for the repeat index. It
        /// matches or creates one answer per question and builds one model per answer into the
        /// section. Repeat questions recurse once per saved item and then get a footer model. When
        /// parentRepeatFooter is given, each new model is inserted just before that footer in
        /// AllControls instead of being appended.
        /// </summary>
        internal void PopulateAnswers(SurveyAnswerModel parentModel, SurveySectionModel section, decimal? repeatableItemIndex, SurveyAnswerModel parentRepeatFooter = null)
        {
            // Null at the root, which selects top-level questions and answers from the repository.
            Guid? questionId = parentModel?.answer.question.Id;

            IList<ClientSurveyQuestion> questions = _surveyRepository.GetAllQuestionsForTemplateId(Template.Id, questionId);
            IList<ClientSurveyAnswer> answers = _surveyRepository.GetAnswersForChildQuestions(answerHeader.Id, questionId, repeatableItemIndex);
            // One HeaderConfig instance is shared by every answer built here. External answers and
            // answer events are removed from it as they are consumed, and it is written back to
            // the header only when the survey is editable.
            HeaderConfig cfg = answerHeader.GetConfig();

            section.models = new ObservableCollection<SurveyAnswerModel>();
            using (new SurveyProgressLock(this, this._surveyRepository, this._userId ?? this._securityService.CurrentUser.UserId, this._context, this.CustomerId))
            {
                for (var i = 0; i < questions.Count; i++)
                {
                    ClientSurveyQuestion question = questions[i];
                    // The section's own index, not the repeatableItemIndex argument, decides which
                    // answers match; CreateSubSection gives each repeat section the same value as
                    // its item index.
                    ClientSurveyAnswer answer = GetOrCreateAnswer(question, section.RepeatableItemIndex, parentModel?.answer, answers, cfg);
                    
                    // The index argument is the parent's current number of sections, or 0 when it
                    // has none.
                    SurveyAnswerModel model = new SurveyAnswerModel(this, answer, answerHeader, parentModel, parentModel?.sections == null ? 0 : parentModel.sections.Count, section.models, SurveyAnswerModelType.Default, null, this._lifetimeScope, this._userId ?? this._securityService.CurrentUser.UserId, this.CustomerId);

                    
                    section.models.Add(model);
                    if (parentRepeatFooter != null)
                    {
                        AllControls.Insert(AllControls.IndexOf(parentRepeatFooter), model);
                    }
                    else
                    {
                        AllControls.Add(model);
                    }

                    // On a normal build (no parentRepeatFooter), AllControls ends up ordered as:
                    // repeater, header 1, children 1, header 2, children 2, and so on, then the
                    // footer.
                    if (question.Template == "Repeat")
                    {
                        IList<EntityStub> indices = _surveyRepository.GetAnswersIndicesForRepeat(answerHeader.Id, answer.Id, this._isSupervisor, this.CustomerId);
                        foreach (EntityStub index in indices)
                        {
                            // The index comes from the stub as a boxed value and is cast to
                            // decimal? for both the section and the answer query.
                            SurveySectionModel subSection = CreateSubSection(model, (decimal?)index["RepeatableItemIndex"], null);
                            PopulateAnswers(model, subSection, (decimal?)index["RepeatableItemIndex"]);
                        }
                        SurveyAnswerModel repeatFooterModel = new SurveyAnswerModel(this, answer, answerHeader, model, 0, section.models, SurveyAnswerModelType.RepeatFooter, null, this._lifetimeScope, this._userId ?? this._securityService.CurrentUser.UserId, this.CustomerId);

                        // When a repeater's visibility changes, every model whose parent carries
                        // this repeater's answer gets ParentHidden set to match: its child models,
                        // its section headers and its footer. The visible list is then rebuilt.
                        model.AddPropertyChangedClrHandler("Visible", (s) =>
                        {
                            
                            foreach (SurveyAnswerModel child in AllControls)
                            {
                                if (child.ParentModel != null && child.ParentModel.answer == model.answer)
                                {
                                    child.ParentHidden = !model.Visible;
                                }
                            }

                            RefreshVisibleControls();
                        });

                        if (parentRepeatFooter != null)
                        {
                            AllControls.Insert(AllControls.IndexOf(parentRepeatFooter), repeatFooterModel);
                        }
                        else
                        {
                            AllControls.Add(repeatFooterModel);
                        }

                        // Links the footer to its repeater. When SetWarningAndImportanceLabel
                        // returns true, the repeater's answer is saved.
                        model.RepeaterFooterModel = repeatFooterModel;
                        if (model.SetWarningAndImportanceLabel(model))
                        {
                            model.answer.Save();
                        }
                    }
                    else
                    {
                        // Any other question only needs the visible list rebuilt when its own
                        // visibility changes.
                        model.AddPropertyChangedClrHandler("Visible", (s) =>
                        {
                            RefreshVisibleControls();
                        });
                    }
                }

                // Only editable surveys apply external answers and raise value changes. Only the
                // last model in the section passes true for both flags; for example, with three
                // models only the third raises with true and true.
                if (!this.SurveyConfig.ReadOnly)
                {
                    for (int i = 0; i < section.models.Count; i++)
                    {
                        ProcessExternalAnswers(cfg, section.models[i]);
                        bool last = i ==  section.models.Count - 1;
                        section.models[i].RaiseValueChanged(last, last, cfg);
                    }
                    // The consumed config is written back once, after every model in the section
                    // has been processed.
                    answerHeader.SetConfig(cfg);
                }
            }
            // Runs after the lock is released, so the view is updated from the final set of
            // models.
            RefreshVisibleControls();
        }

        /// <summary>
        /// Applies only the last event recorded for the answer's question; for example, events
        /// Visible=true and then Visible=false leave the answer hidden. All events for that
        /// question are then removed from cfg, so answers created later for the same question find
        /// none.
        /// </summary>
        private void ProcessAnswerEvents(HeaderConfig cfg, ClientSurveyAnswer answer)
        {
            if (this.SurveyConfig.ReadOnly) return;
            if (cfg.answerEvents == null || cfg.answerEvents.Count <= 0) return;

            // SurveyQuestionId.Value requires the answer to have a question id, which
            // GetOrCreateAnswer always sets on new answers.
            var relevantAnswerEvents = cfg.answerEvents.Where(a => a.SurveyQuestionId == answer.SurveyQuestionId.Value).ToList();
            var relevantAnswerEvent = relevantAnswerEvents.LastOrDefault();
            if (relevantAnswerEvent == null) return;

            answer.Visible = relevantAnswerEvent.Visible;

            foreach (var e in relevantAnswerEvents)
            {
                cfg.answerEvents.Remove(e);
            }
        }
                
        /// <summary>
        /// Takes the first external entry whose Name equals the model's name, ignoring case, and
        /// whose optional ParentAnswerId and RepeatableItemIndex, when present and parseable, equal
        /// the answer's. For example, an entry with RepeatableItemIndex "2" matches only the answer
        /// in item 2, while an entry without it matches any item. The entry's Value is applied
        /// through the model's SetValue member, and the entry is then removed.
        /// </summary>
        private void ProcessExternalAnswers(HeaderConfig cfg, SurveyAnswerModel answerModel)
        {
            // A non-null list from Load is used in place of the header config's list, even when it
            // is empty.
            var external = this._externalAnswerOverride ?? cfg.externalAnswers;

            if (external == null || external.Count <= 0) return;

            IDictionary<string, object> ea = external.FirstOrDefault(a =>
            {
                // An entry without a Name key, or with a null Name, never matches.
                if (!((IDictionary<string, object>)a).TryGetValue("Name", out var value) || value == null) 
                    return false;

                if (!((string)value).Equals(answerModel.Name, StringComparison.CurrentCultureIgnoreCase))
                    return false;

                // A ParentAnswerId that is absent, null or not a GUID is ignored rather than
                // treated as a mismatch; the same applies to RepeatableItemIndex below.
                if (((IDictionary<string, object>)a).TryGetValue("ParentAnswerId", out var pa) && pa != null && Guid.TryParse(pa.ToString(), out Guid paOut))
                {
                    if (!answerModel.answer.ParentSurveyAnswerId.HasValue || answerModel.answer.ParentSurveyAnswerId != paOut)
                        return false;
                }

                if (((IDictionary<string, object>)a).TryGetValue("RepeatableItemIndex", out var rii) && rii != null && decimal.TryParse(rii.ToString(), out decimal riiOut))
                {
                    if (!(answerModel.answer.RepeatableItemIndex == riiOut))
                        return false;
                }

                return true;
            });

            if (ea == null)
            {
                return;
            }

            try
            {
                // The value is passed on as its ToString form, or as null.
                var val = ea["Value"] == null ? null : ea["Value"].ToString();
                
                // special case for list-picker child data update where the row is no longer present
                // in the data base. We're going to call the set-value code, which does a fresh look-up
                // and if there is a single value, the child questions will automatically updated from the
                // result.
                if (answerModel.answer.QuestionTemplate == "ListPicker" && answerModel.IsDataBound && answerModel.HasValue("ChildQuestions"))
                {
                    // Selections before and after SetValue are keyed by the text of their Value,
                    // so the difference can be reported as added and removed items; duplicate keys
                    // make ToDictionary throw, and the catch below logs that.
                    var oldSelection = answerModel.SelectedOptions.ToDictionary(o => (string)o["Value"].ToString(), o => o);

                    answerModel["SetValue"].Invoke(val);
                    
                    var newSelection = answerModel.SelectedOptions.ToDictionary(o => (string)o["Value"].ToString(), o => o);
                    
                    // if we're single-value, a look-up will be done (when we do set-value)..but, if the current saved value is 
                    // no longer present in the table, nothing will change, so we need to change the child questions with the external
                    // value!
                    var childQuestions = (List<Tuple<string, string>>)answerModel["ChildQuestions"];
                    // For each selected option, the list-picker row whose Id equals the option's
                    // Value is fetched with the child-question columns. When exactly one row comes
                    // back, each column the option does not already carry is copied from it;
                    // columns that are already present are kept.
                    foreach (var clrObject in newSelection)
                    {
                        string ltTableName = (string) answerModel["TableName"];
                        var row = _surveyRepository.GetListPickerOptions(
                            ltTableName, 
                            (Func<string>)answerModel["DisplayColumnSql"],
                            (string)answerModel["DisplayColumn"],
                            (string)answerModel["SortColumn"],
                            q =>
                            {
                                foreach (var childQuestion in childQuestions)
                                {
                                    q.Select(DBField.Field(ltTableName, childQuestion.Item2));
                                }

                                q.Where(DBField.Field(ltTableName, "Id"), Compare.Equal, DBParam.ParamWithValue(clrObject.Value["Value"]));
                            },
                            null,
                            this.CustomerId);

                        // Zero rows, or more than one, leave the option unchanged.
                        if (row.Count == 1)
                        {
                            foreach (var childQuestion in childQuestions)
                            {
                                if (!clrObject.Value.HasValue(childQuestion.Item2))
                                {
                                    clrObject.Value[childQuestion.Item2] = row[0][childQuestion.Item2];
                                }
                            }
                        }
                    }

                    // For example, an old selection {A, B} and a new one {B, C} give AddedItems
                    // [C] and RemovedItems [A].
                    var selectionEvent = new SelectionChangedEventArgs();
                    selectionEvent.AddedItems = newSelection.Where(o => !oldSelection.ContainsKey(o.Key)).Select(o => o.Value).Cast<object>().ToArray();
                    selectionEvent.RemovedItems = oldSelection.Where(o => !newSelection.ContainsKey(o.Key)).Select(o => o.Value).Cast<object>().ToArray();
                    
                    // The event goes through the model's SelectionChanged member with a null
                    // sender.
                    answerModel["SelectionChanged"].Invoke(null, selectionEvent);
                }
                else
                {
                    answerModel["SetValue"].Invoke(val);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged with the header id, and processing of the page continues.
                _loggingService.Error(GetType().Name, ex, "Failed to process external answers for SurveyHeader {0}", answerHeader.Id);
            }

            // Removal happens after the try, so an entry that failed to apply is dropped as well
            // and not retried.
            external.Remove((ExpandoObject)ea);
        }
        
        /// <summary>
        /// Walks AllControls in order so that Controls holds exactly the models that are Visible
        /// and not ParentHidden, in the same order. Missing models are inserted right after the
        /// last shown one, and hidden models are removed; models already in place are not moved.
        /// For example, with AllControls [A, B, C], Controls [A, C] and B now visible, A sets
        /// lastIndex 0, and B is missing with lastIndex not at the end, so B goes to position 1,
        /// giving [A, B, C].
        /// </summary>
        internal void RefreshVisibleControls()
        {
            if(Controls == null)
            {
                Controls = new ObservableCollection<SurveyAnswerModel>();
            }
            int lastIndex = -1;
            // Locks on the collection object, so two refreshes that run at the same time cannot
            // interleave.
            lock(Controls)
            {
                for(int i = 0; i < AllControls.Count; i++)
                {
                    SurveyAnswerModel model = AllControls[i];

                    if (model.Visible && !model.ParentHidden)
                    {
                        // If the control is not elsewhere in this list, we need to add it
                        int position = Controls.IndexOf(model);
                        if(position < 0)
                        {
                            // Are we at the end of the list, or do we need to insert it?
                            if(lastIndex == Controls.Count - 1)
                            {
                                Controls.Add(model);
                                position = Controls.Count - 1;
                            }
                            else
                            {
                                position = lastIndex + 1;
                                Controls.Insert(position, model);
                            }
                        }
                        // Remembers where the last visible model sits, so the next missing one
                        // goes immediately after it.
                        lastIndex = position;
                    }
                    else
                    {
                        // We need to remove the control if it is currently shown
                        int position = Controls.IndexOf(model);
                        if(position >= 0)
                        {
                            Controls.RemoveAt(position);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the existing section with the same repeat index if there is one, so a repeated
        /// call adds nothing. A new section shows a context menu only for repeat questions on an
        /// editable survey and becomes the parent's LastChildIndex. It also gets a section header
        /// model whose ParentHidden follows the parent's visibility. The header is inserted before
        /// insertBefore, or appended when that is null; the caller fills the section's models.
        /// </summary>
        internal SurveySectionModel CreateSubSection(SurveyAnswerModel parentModel, decimal? repeatableItemIndex, SurveyAnswerModel insertBefore)
        {
            if (parentModel.sections == null)
                parentModel.sections = new ObservableCollection<SurveySectionModel>();

            for (int i = 0; i < parentModel.sections.Count; i++)
            {
                // A lifted comparison, so a null index matches a section whose index is also null.
                if (parentModel.sections[i].RepeatableItemIndex == repeatableItemIndex)
                    return parentModel.sections[i];
            }

            var section = new SurveySectionModel()
            {
                DisableEvents = true,
                RepeatableItemIndex = repeatableItemIndex,
                ShowContextMenu = parentModel.answer.question.Template == "Repeat" && !this.IsReadOnly()
            };

            parentModel.sections.Add(section);
            // Records the index created most recently, which is not necessarily the highest one.
            parentModel.LastChildIndex = repeatableItemIndex;

            section.DisableEvents = false;

            // Convert.ToInt32 turns a null index into 0 and an index of 2 into 2 for the header's
            // position argument.
            var sectionHeaderModel = new SurveyAnswerModel(this, parentModel.answer, answerHeader, parentModel,
                Convert.ToInt32(repeatableItemIndex), parentModel.Siblings, SurveyAnswerModelType.RepeatSectionHeader,
                section, this._lifetimeScope, this._userId ?? this._securityService.CurrentUser.UserId, this.CustomerId);

            // Each header gets its own handler, so hiding the repeater hides its headers even
            // without the handler added in PopulateAnswers.
            parentModel.AddPropertyChangedClrHandler("Visible", (s) =>
            {
                sectionHeaderModel.ParentHidden = !parentModel.Visible;
            });

            if (insertBefore != null)
            {
                AllControls.Insert(AllControls.IndexOf(insertBefore), sectionHeaderModel);
            }
            else
            {
                AllControls.Add(sectionHeaderModel);
            }

            return section;
        }

        /// <summary>
        /// Finds the saved answer for this question, parent and repeat index, or builds a new one
        /// with defaults and saves it when the survey is editable. In both cases the answer is
        /// numbered when editable, and it is returned with its question attached and with events
        /// and the script engine enabled.
        /// </summary>
        private ClientSurveyAnswer GetOrCreateAnswer(ClientSurveyQuestion question, decimal? repeatableItemIndex, ClientSurveyAnswer parentAnswer, IList<ClientSurveyAnswer> answers, HeaderConfig cfg)
        {
            ClientSurveyAnswer answer = null;

            foreach(ClientSurveyAnswer a in answers)
            {
                // An answer matches when its question id is this question's, its parent answer id
                // equals the parent's id (both null at the root), and its repeat index equals the
                // expected one. Directly under a Tabbed parent, non-Tabbed questions expect a null
                // index; for example, a Text question under a Tabbed parent in item 3 matches only
                // an answer with a null index, while a Tabbed question there needs index 3.
                if(a.SurveyQuestionId != null && a.SurveyQuestionId.Value == question.Id &&
                    a.RepeatableItemIndex == (parentAnswer != null && parentAnswer.QuestionTemplate == "Tabbed" && question.Template != "Tabbed" ? null : repeatableItemIndex) &&
                    ((parentAnswer == null && a.ParentSurveyAnswerId == null) || 
                        (parentAnswer != null && a.ParentSurveyAnswerId != null && a.ParentSurveyAnswerId.Value == parentAnswer.Id)))
                {
                    answer = a;
                    break;
                }
            }

            if(answer == null)
            {
                // Any read-only state (completed, archived, under review or configured) creates
                // the answer with an empty table name; only the configured ReadOnly flag also
                // marks it Transient below.
                answer = new ClientSurveyAnswer(IsReadOnly() ? string.Empty : "SurveyAnswer");
                // Events and the script engine stay off while defaults are filled in, so setting
                // properties does not trigger handlers or scripts; both are switched back on at
                // the end.
                answer.DisableEvents = true;
                answer.UseScriptEngine = false;
                answer.Id = Guid.NewGuid();
                answer.SurveyHeaderId = this.answerHeader.Id;
                answer.SurveyQuestionId = question.Id;
                answer.__User = this.answerHeader.__User;
                answer.__CustomerId = this.CustomerId ?? this._securityService.CurrentUser.CustomerId;
                // The creating user is recorded as both the inserting and the updating user.
                answer["__InsertId"] = this._userId ?? this._securityService.CurrentUser.UserId;
                answer["__UpdateId"] = this._userId ?? this._securityService.CurrentUser.UserId;
                if (this.SurveyConfig.ReadOnly)
                {
                    answer.Transient = true;
                }

                if (parentAnswer != null)
                {
                    answer.ParentSurveyAnswerId = parentAnswer.Id;
                }

                answer.RepeatableItemIndex = repeatableItemIndex;
                answer.BinaryValue = null;
                answer.Compulsory = question.Compulsory;
                answer.question = question;
                answer.Label = question.Label;
                answer.QuestionTemplate = question.Template;
                // A warning shows when the question has an importance label; a repeat that
                // requires at least one item also turns it on below.
                answer.ShowWarning = question.ImportanceLabel != null;
                // The header's processed marker is copied, so the new answer carries the same
                // state as its header.
                answer["__Processed"] = answerHeader["__Processed"];

                ClrObject clrQuestionConfiguration = null;
                // A new answer starts hidden only when the configuration sets HiddenByDefault to
                // true, in any case, and also names a non-empty DependencyOf; for example,
                // HiddenByDefault=true with no DependencyOf stays visible.
                if (question.Configuration != null && question.Configuration.Contains("HiddenByDefault="))
                {
                    clrQuestionConfiguration = ClrObject.FromSurveyQuestionConfig(question.Configuration);
                    answer.Visible = string.IsNullOrEmpty(clrQuestionConfiguration.GetValueOrDefault("DependencyOf", "")) ||
                                     !clrQuestionConfiguration.GetValueOrDefault("HiddenByDefault", "false").Equals("true", StringComparison.OrdinalIgnoreCase);
                }
                else
                {
                    answer.Visible = true;
                }

                // ItemsRequired of 1 or more turns the warning on; the parsed configuration is
                // reused when the visibility check has already built it.
                if (question.Template == "Repeat" && question.Configuration != null)
                {
                    if (clrQuestionConfiguration == null)
                        clrQuestionConfiguration = ClrObject.FromSurveyQuestionConfig(question.Configuration);
                    if (clrQuestionConfiguration.GetIntValueOrDefault("ItemsRequired", 0) > 0)
                    {
                        answer.ShowWarning = true;
                    }
                }

                // Answer events from the header config run after the default visibility is set, so
                // they can override it.
                ProcessAnswerEvents(cfg, answer);

                // For read-only, just leave the defaults to blank.
                if (!IsReadOnly())
                {
                    // The default comes from the first source that gives a value: a header-config
                    // external answer with the same question name, then NFC data when the NFC
                    // question matches, then the configured DefaultValue.
                    string defaultVal = null;
                    
                    // external answer overrides
                    if (cfg.externalAnswers != null)
                    {
                        // Names are compared exactly here, unlike the case-insensitive match in
                        // ProcessExternalAnswers, and the entry is not removed from the config.
                        var tmp = cfg.externalAnswers.FirstOrDefault(a => (string) ((IDictionary<string, object>)a)["Name"] == question.Name);
                        if (tmp != null)
                        {
                            defaultVal = (string) ((IDictionary<string, object>)tmp)["Value"];
                        }
                    }
                    
                    if (defaultVal == null)
                    {
                        // default value from nfc, otherwise the configured default value
                        if (!string.IsNullOrEmpty(_nfcQuestion) && !string.IsNullOrEmpty(_nfcData) && _nfcQuestion == question.Name)
                        {
                            defaultVal = _nfcData;
                        }
                        else
                        {
                            defaultVal = ClrObject.GetConfigurationValue(question.Configuration, "DefaultValue", "");
                        }
                        // For compatibility, we can store an empty string, so if that's configured, store NULL instead.
                        if (defaultVal == "")
                        {
                            defaultVal = null;
                        }
                        // "Now" becomes today's date at midnight in round-trip format for Date
                        // questions and the current local time for Time questions; any other
                        // template keeps the literal text "Now".
                        if (defaultVal == "Now")
                        {
                            if (question.Template == "Date")
                            {
                                defaultVal = DateTime.Today.ToString("o");
                            }

                            if (question.Template == "Time")
                            {
                                defaultVal = DateTime.Now.ToString("O");
                            }
                        }
                        else if (defaultVal != null)
                        {
                            // Other defaults pass through StringFormatEx.Format; if it throws, the
                            // raw text is kept.
                            try
                            {
                                defaultVal = StringFormatEx.Format(defaultVal);
                            }
                            catch { }
                        }
                    }
                    

                    // The default, which may be null, is saved only on an editable survey;
                    // read-only answers keep blank values.
                    answer.Value = defaultVal;
               
                    answer.Save();
                }

                // Tabbed questions also get a saved section answer with progress 0 when the survey
                // is editable, or when it is configured read-only but the header is processed.
                if (question.Template == "Tabbed" && CanCreateSectionAnswers())
                {
                    // Check for calculation-expressions in the section name...
                    if (answer.Label != null && answer.Label.Contains("{"))
                    {
                        var sb = new StringBuilder();
                        bool inBrace = false;

                        foreach (var c in answer.Label)
                        {
                            if (inBrace)
                            {
                                if (c == '}')
                                {
                                    inBrace = false;
                                }
                                // discard
                            }
                            else
                            {
                                if (c == '{')
                                {
                                    inBrace = true;
                                }
                                else
                                {
                                    sb.Append(c);
                                }
                            }
                        }

                        answer.Label = sb.ToString();
                    }
                    
                    answer.TableName = "SurveyAnswer";
                    answer.SectionProgress = 0;
                    answer.Save();
                }
            }
            else
            {
                // A found answer has events and the script engine turned off only for the
                // numbering below.
                answer.DisableEvents = true;
                answer.UseScriptEngine = false;
            }

            if (!IsReadOnly())
            {
                // Numbering uses the parent's question number and the parent question's manual
                // number, or its auto number when there is no manual one.
                SurveyHelper.SetSurveyAnswerNumber(answer, question, parentAnswer?.QuestionNumber, parentAnswer?.question?.ManualNumber ?? parentAnswer?.question?.AutoNumber);
            }

            // The question is attached to found answers too, because PopulateAnswers and the
            // models read answer.question.
            answer.question = question;
            answer.DisableEvents = false;
            answer.UseScriptEngine = true;

            return answer;
        }

        /// <summary>
        /// Read-only when the survey is completed, archived or configured read-only, or when it was
        /// sent for review and not rejected; for example, a survey sent for review and then
        /// rejected is editable again unless one of the other conditions holds.
        /// </summary>
        public bool IsReadOnly()
        {
            return answerHeader.Completed != null || answerHeader.Archived != null || this.SurveyConfig.ReadOnly || (answerHeader.SentForReview != null && answerHeader.Rejected == null);
        }

        /// <summary>
        /// Only a completed, not yet archived survey that is not configured read-only can be
        /// archived.
        /// </summary>
        public bool CanArchive()
        {
            return answerHeader.Completed != null && answerHeader.Archived == null && !this.SurveyConfig.ReadOnly;
        }

        /// <summary>
        /// With a read-only config, section answers are created only when the header is processed;
        /// otherwise they are always created.
        /// </summary>
        private bool CanCreateSectionAnswers()
        {
            // Create section answers if we are in normal mode, or if we are read-only but processed.
            // In other words, the read-only mode is disabled.
            if (SurveyConfig.ReadOnly)
                return answerHeader.__Processed != null;
            
            return true;
        }
        
        /// <summary>
        /// Allows the controls to be refreshed to keep them in accordance
        /// with their index position. At the moment, used mainly by the repeat
        /// sections to reset their indices when things get deleted or edited.
        /// </summary>
        internal void UpdateChildIndices(SurveyAnswerModel repeaterModel)
        {
            if(repeaterModel.answer.question.Template != "Repeat")
                return;

            // Headers are matched to sections by their position in AllControls, so they must
            // appear there in the same order as repeaterModel.sections.
            SurveyAnswerModel[] sectionHeaders = AllControls.Where(s => s.IsRepeatSectionHeader && s.answer.Id == repeaterModel.answer.Id).ToArray();

            // Update immediate child sections
            for (int childIndex = repeaterModel.sections.Count - 1 ; childIndex >= 0;  childIndex--)
            {
                SurveySectionModel childSection = repeaterModel.sections[childIndex];

                childSection.RepeatableItemIndex = childIndex + 1;
                // Even positions (the first, third, and so on) get 0.025 and odd positions get
                // 0.05.
                childSection.Opacity = childIndex % 2 == 0 ? 0.025 : 0.05;

                if (sectionHeaders.Length > childIndex)
                {
                    sectionHeaders[childIndex]["Number"] = string.Concat(repeaterModel.Number, childSection.RepeatableItemIndex, ".");
                }

                // Only the section's direct models are renumbered; the answers inside nested
                // sections keep their stored numbers.
                foreach (SurveyAnswerModel model in childSection.models)
                {
                    model.answer.RepeatableItemIndex = childIndex + 1;
                    SurveyHelper.SetSurveyAnswerNumber(model.answer, model.answer.question, repeaterModel.answer.QuestionNumber, repeaterModel.answer.question.ManualNumber ?? repeaterModel.answer.question.AutoNumber);
                    model.Number = model.answer.QuestionNumber;
                }
            }


            // With no items left, the top add button shows only on an editable survey and the
            // bottom one is hidden.
            if (repeaterModel.sections.Count == 0)
            {
                repeaterModel["ShowTopButton"] = !this.IsReadOnly();
                repeaterModel["ShowBottomButton"] = false;
            }
        }
        
        /// <summary>
        /// Determines whether or not the survey has been completed.
        /// </summary>
        public bool IsComplete()
        {
            return answerHeader.Completed != null;
        }
        
        /// <summary>
        /// Clears the visible list, then disposes every model in AllControls and the root section.
        /// Controls must already exist, as it does after any population. Initialize can rebuild the
        /// page afterwards, which EvaluateAutoFill does.
        /// </summary>
        public void Cleanup()
        {
            Controls.Clear();
            
            foreach (var control in AllControls)
            {
                control.Dispose();
            }

            AllControls.Clear();
            _rootSection.Dispose();
        }

        /// <summary>
        /// Compares by string form, so 5 and "5" are equal; two nulls are equal, and one null
        /// against a value is not.
        /// </summary>
        private static bool ValueEquals(object v1, object v2)
        {
            if (v1 == null && v2 == null)
                return true;
            if (v1 == null || v2 == null)
                return false;
            return v1.ToString() == v2.ToString();
        }

        /// <summary>
        /// Runs only when navigating back from another page: it reloads the header, re-reads values
        /// for externally updated and externally dependent models, forces a redraw where one is
        /// flagged, updates the parent section's progress and scoring label, and refreshes the
        /// section model named in the previous page's parameters.
        /// </summary>
        public void Refresh(string direction, string previousPage)
        {
            // The reason we check on the name here is so that it doesn't happen on an initial open, because we can't handle that
            // without the data context, which by then is pending on-load of the survey.
            if (direction == NavigationDirection.NavigatedBack.ToString() && previousPage != null)
            {
                // Reload header from database.
                this.answerHeader.Reload(this._surveyRepository.GetHeader(this.answerHeader.Id, this._isSupervisor, this.CustomerId));
                
                // Refresh any data-bound answers
                foreach (SurveyAnswerModel answerModel in this.AllControls)
                {
                    if (answerModel.ExternallyUpdated)
                    {
                        // Only the Value column is read back. A value that differs by string form
                        // is assigned; otherwise, including when no row comes back, the model only
                        // raises a value change.
                        var answer = this._surveyRepository.GetAnswerLight(answerModel.answer.Id, new[] {"Value"}, this.CustomerId);
                        if (answer != null && !ValueEquals(answerModel.Value, answer.Value))
                        {
                            answerModel.Value = answer.Value;
                        }
                        else
                        {
                            answerModel.RaiseValueChanged(false);
                        }
                    }
                    if (answerModel.ExternalDependency && !string.IsNullOrEmpty(answerModel.DependencyOf))
                    {
                        // For models that depend on another answer, visibility and value are both
                        // re-read; the value is compared by reference, not by ValueEquals.
                        var answer = this._surveyRepository.GetAnswerLight(answerModel.answer.Id, new[] { "Visible", "Value" }, this.CustomerId);
                        if (answer != null)
                        {
                            if (answer.Visible != answerModel.Visible)
                            {
                              answerModel.Visible = answer.Visible;
                            }
                            if (!ReferenceEquals(answer.Value, answerModel.Value))
                            {
                                answerModel.Value = answer.Value;
                            }
                        }
                    }

                    if (answerModel.RequiresRedraw)
                    {
                        // force visibility binding to update so that the control is redrawn
                        if (answerModel.Visible)
                        {
                            answerModel.Visible = false;
                            answerModel.Visible = true;
                        }
                        answerModel.RequiresRedraw = false;
                    }
                }
                
                if (_parentAnswer != null)
                {
                    // Updates the parent section's progress before re-reading its scoring label,
                    // so the label reflects the new progress.
                    this._surveyRepository.UpdateSectionProgress(this._parentAnswer, this.CustomerId);
                    this.PageScoringLabel = this._parentAnswer["SectionScoringLabel"] as string;
                }
                
                // The previous page's parameters name the section answer that page showed; that
                // answer is the only model refreshed here.
                var modelToRefresh = this.ExtractSectionModelFromParameters(previousPage);
                if (modelToRefresh != null)
                {
                    // get updated progress
                    var answer = this._surveyRepository.GetAnswerLight(modelToRefresh.answer.Id, new[] {"SectionProgress", "SectionScoringLabel", "Label", "ShowWarning", "Visible"}, this.CustomerId);
                    // Only a visible answer is updated: its progress is set (0 when null), its
                    // label is refreshed through SetLabel, and Redraw is set when the label text
                    // changed.
                    if (answer != null && answer.Visible)
                    {
                        var progress = answer.SectionProgress.GetValueOrDefault(0);

                        modelToRefresh["SectionProgress"] = progress;
                        var label = modelToRefresh.Label;
                        modelToRefresh["SetLabel"].Invoke(answer);
                        if (label != modelToRefresh.Label)
                        {
                            modelToRefresh.Redraw = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the text after the first "arg3=" up to the next '&amp;' as an answer id; for
        /// example, "a=1&amp;arg3=&lt;guid&gt;&amp;b=2" yields that GUID. Returns null when the key
        /// is missing, the value is not a GUID, or no model in AllControls has that answer id.
        /// </summary>
        private SurveyAnswerModel ExtractSectionModelFromParameters(string parameters)
        {
            int i = parameters.IndexOf("arg3=", StringComparison.Ordinal);
            if (i < 0)
                return null;

            if (!Guid.TryParse(parameters.Substring(i + 5).Split('&')[0], out Guid answerId))
                return null;

            return this.AllControls.FirstOrDefault(c => c.answer.Id == answerId);

        }
        
        /// <summary>
        /// Entry point from the view - Displays the confirmation dialog and calls CompleteAction if confirmed.
        /// </summary>
        public void Complete()
        {
            // An error from the confirmation check is shown on its own and ends the flow; only a
            // null error leads to the confirmation dialog.
            var message = GetConfirmCompleteMessage(out var errorMessage);
            if (errorMessage != null)
            {
                this._lifetimeScope.Resolve<IPageService>().ShowMessage(errorMessage);
            }
            else
            {
                this._lifetimeScope.Resolve<IPageService>().ShowMessage(message, TranslationModel["Survey_CompleteSurveyMessageTitle|Complete Audit"], MessageBoxButton.OkCancel, result =>
                {
                    if (result)
                    {
                        // Completion, going back and Cleanup run in that order, so nothing can use
                        // this model after the user confirms.
                        CompleteAction();

                        // Return to previous page.
                        var navigationService = this._lifetimeScope.Resolve<INavigationService>();
                        navigationService.GoBack();

                        // Cleanup the controls to free memory.
                        Cleanup();
                    }
                });
            }
        }

        /// <summary>
        /// Entry point from the view - Displays the confirmation dialog and calls ReviewAction if confirmed.
        /// </summary>
        public void Review()
        {
            // Same flow as Complete, but the confirmed action marks the header as sent for review
            // instead of completed.
            var message = GetConfirmReviewMessage(out var errorMessage);
            if (errorMessage != null)
            {
                this._lifetimeScope.Resolve<IPageService>().ShowMessage(errorMessage);
            }
            else
            {
                _lifetimeScope.Resolve<IPageService>().ShowMessage(message, TranslationModel["Survey_SendAuditForReviewTitle|Send For Review"], MessageBoxButton.OkCancel, result =>
                {
                    if (result)
                    {
                        ReviewAction();

                        // Return to previous page.
                        INavigationService navigationService = _lifetimeScope.Resolve<INavigationService>();
                        navigationService.GoBack();

                        // Cleanup the controls to free memory.
                        Cleanup();
                    }
                });
            }
        }
        
        /// <summary>
        /// Entry point from a custom action - Triggers a complete with actions
        /// </summary>
        public void CompleteWithAction(string action, SurveyAnswerModel model, ClrObject config)
        {
            // Clears no answers and asks for no confirmation.
            CompleteWithAction(action, model, config, false, null);
        }

        /// <summary>
        /// Completes the survey with the action as its export-log action, after the confirmation
        /// when one is given; clearAnswers first empties the other answers.
        /// </summary>
        public void CompleteWithAction(string action, SurveyAnswerModel model, ClrObject config, bool clearAnswers, string confirmationMessage)
        {
            // Unlike CompleteAction, this skips ArchiveOnCompletion and the unanswered-question
            // checks. It exports with the given action and a new id after setting Completed and
            // Updated to one shared timestamp.
            ConfirmIfRequired(confirmationMessage, () =>
            {
                if (clearAnswers)
                {
                    // Every other entry in AllControls has its value set to null, including
                    // section headers and repeat footers; only the given model keeps its value.
                    foreach (var answerModel in AllControls.Where(c => c != model))
                        answerModel.Value = null;
                }
                answerHeader.Completed = answerHeader.Updated = DateTimeOffset.Now;
                this._surveyRepository.ExportSurveyHeader(answerHeader, action, Guid.NewGuid());
                this._lifetimeScope.Resolve<INavigationService>().GoBack();
                Cleanup();
            });
        }
        
        /// <summary>
        /// A null message runs the callback at once; otherwise the callback runs only when the user
        /// presses OK. The page service is resolved from the bootstrapper container, not from this
        /// model's scope.
        /// </summary>
        private static void ConfirmIfRequired(string confirmationMessage, Action callback)
        {
            if (confirmationMessage != null)
            {
                Bootstrapper.Container.Resolve<IPageService>().ShowMessage(confirmationMessage, null, MessageBoxButton.OkCancel, result =>
                {
                    if (result)
                    {
                        callback();
                    }
                });
            }
            else
            {
                callback();
            }
        }

        public void CompleteAction()
        {
            // Completed and Updated share one timestamp.
            answerHeader.Completed = answerHeader.Updated = DateTimeOffset.Now;
            if (SurveyConfig.ArchiveOnCompletion)
            {
                // With ArchiveOnCompletion the header is archived, which hands it to
                // ProcessSurveyHeader, instead of being exported.
                ArchiveFunction();
            }
            else
            {
                this._surveyRepository.ExportSurveyHeader(answerHeader);
            }
        }

        public void ReviewAction()
        {
            // Rejected is cleared so that IsReadOnly treats the survey as locked again; for
            // example, a rejected survey that is sent again becomes read-only.
            answerHeader.SentForReview = answerHeader.Updated = DateTimeOffset.Now;
            answerHeader.Rejected = null;
            this._surveyRepository.ExportSurveyHeader(answerHeader, "Review", Guid.NewGuid());
        }

        /// <summary>
        /// Called by the view to determine the confirmation message
        /// </summary>
        public string GetConfirmReviewMessage(out string errorMessage)
        {
            return GetConfirmMessage(true, out errorMessage);
        }
        
        /// <summary>
        /// Called by the view to determine the confirmation message
        /// </summary>
        public string GetConfirmCompleteMessage(out string errorMessage)
        {
            return GetConfirmMessage(false, out errorMessage);
        }
        
        /// <summary>
        /// Returns either the confirmation text with errorMessage null, or null with errorMessage
        /// set. Errors are collected in this order: missing corrective actions, pictures and notes
        /// (only with answer details enabled), unanswered compulsory questions (unless allowed),
        /// and mandatory repeaters that are short of items. For example, 10 questions with 7
        /// answered and 2 compulsory with 2 answered give 3 unanswered and 0 compulsory, so the
        /// message gains the second warning and a summary that includes non-compulsory questions.
        /// </summary>
        private string GetConfirmMessage(bool review, out string errorMessage)
        {
            errorMessage = null;
            decimal compulsoryUnanswered = 0M;
            decimal totalUnanswered = 0M;
            if (answerHeader.CompulsoryQuestionCount.HasValue)
            {
                // A missing answered count counts as 0; a missing question count leaves the
                // unanswered figure at 0.
                compulsoryUnanswered = answerHeader.CompulsoryQuestionCount.Value - answerHeader.CompulsoryAnsweredCount.GetValueOrDefault(0);
            }
            if (answerHeader.SurveyQuestionCount.HasValue)
            {
                totalUnanswered = answerHeader.SurveyQuestionCount.Value - answerHeader.SurveyAnsweredCount.GetValueOrDefault(0);
            }

            var message = (review
                         ? TranslationModel["Survey_SendForReviewConfirmationMessage|This will lock the audit and send for review."]
                         : (SurveyConfig.ArchiveOnCompletion
                            ? TranslationModel["Survey_CompleteAndArchiveSurveyConfirmationMessage|This will complete the audit and hide it from the device."]
                            : TranslationModel["Survey_CompleteSurveyConfirmationMessage|This will complete the audit and make it read only."]));
            
            if (SurveyConfig.EnableAnswerDetails)
            {
                var cfg = answerHeader.GetConfig();
                // Corrective actions are checked only when that feature is enabled as well as
                // answer details.
                if (SurveyConfig.EnableCorrectiveActions && cfg.answersRequiringAction != null && cfg.answersRequiringAction.Count > 0)
                {
                    IList<EntityStub> res = _surveyRepository.GetMissingCorrectiveActions(answerHeader.Id, cfg.answersRequiringAction.ToArray());
                    if (res.Count > 0)
                    {
                        errorMessage = string.Format(
                                TranslationModel["Survey_CorrectiveActionsRequiredError|There are {0} answer(s) requiring corrective actions. Please create actions before proceeding."], res.Count) +
                            "\n" + string.Join("\n", res.Select(a => a["QuestionNumber"] + " " + a["Label"])) + "\n";
                    }
                }
                if (SurveyConfig.EnableAnswerPictures && cfg.answersRequiringPicture != null && cfg.answersRequiringPicture.Count > 0)
                {
                    IList<EntityStub> res = _surveyRepository.GetMissingPictures(answerHeader.Id, cfg.answersRequiringPicture.ToArray());
                    if (res.Count > 0)
                    {
                        // Appending to a null string starts from an empty string, so each block
                        // can add its text whether or not an earlier block set one.
                        errorMessage += string.Format(
                                TranslationModel["Survey_PictureRequiredError|There are {0} answer(s) requiring picture. Please add pictures before proceeding."], res.Count) +
                            "\n" + string.Join("\n", res.Select(a => a["QuestionNumber"] + " " + a["Label"])) + "\n";
                    }
                }
                if (cfg.answersRequiringNotes != null && cfg.answersRequiringNotes.Count > 0)
                {
                    IList<EntityStub> res = _surveyRepository.GetMissingNotes(answerHeader.Id, cfg.answersRequiringNotes.ToArray());
                    if (res.Count > 0)
                    {
                        errorMessage += string.Format(
                                TranslationModel["Survey_NotesRequiredError|There are {0} answer(s) requiring notes. Please add notes before proceeding."], res.Count) +
                            "\n" + string.Join("\n", res.Select(a => a["QuestionNumber"] + " " + a["Label"])) + "\n";
                    }
                }

                // This second sentence is added whenever answer details are enabled, for both
                // review and completion.
                message += " " + TranslationModel["Survey_CompleteSurveyConfirmationMessagePart2|You will still be able to amend any corrective actions created for the audit."];
            }

            if (compulsoryUnanswered > 0 && !this.SurveyConfig.AllowCompleteWithUnansweredCompulsoryQuestions)
            {
                errorMessage += string.Format(TranslationModel["Survey_CompleteSurveyUnansweredError|There are {0} unanswered compulsory question(s).\nPlease answer before proceeding."], compulsoryUnanswered);
                // The summary here lists compulsory questions only.
                errorMessage += "\n" + GetUnansweredQuestionSummary(false);
            }

            // This check runs for review as well as completion. Only the first short repeater is
            // described in full; for example, three short repeaters give its text followed by "2
            // more...".
            var mandatoryRepeaterProgress = _surveyRepository.GetUnansweredMandatoryRepeaters(answerHeader.Id, answerHeader.SurveyTemplateId.Value);
            if (mandatoryRepeaterProgress.Count > 0)
            {
                var n = mandatoryRepeaterProgress[0];
                // The name is the path, then the number followed by a space when there is one,
                // then the label.
                var repeaterPath = new StringBuilder(n.RepeaterPath);
                if (!string.IsNullOrEmpty(n.RepeaterNumber))
                    repeaterPath.Append(n.RepeaterNumber).Append(" ");
                repeaterPath.Append(n.RepeaterLabel);
                
                errorMessage += string.Format(TranslationModel["Survey_CompleteSurveyUnansweredRepeaterError|Repeater \"{0}\" requires {1} item(s) added but has {2}\nPlease add required number of answers before proceeding."], repeaterPath, n.RequiredNumberOfItems, n.ActualNumberOfItems);
                if (mandatoryRepeaterProgress.Count > 1)
                {
                    errorMessage += "\n" + $"{mandatoryRepeaterProgress.Count-1} more...";
                }
            }

            // Any error suppresses the confirmation text, so callers show the error instead.
            if (errorMessage != null)
                return null;

            if (totalUnanswered > 0 || compulsoryUnanswered > 0)
            {
                if (compulsoryUnanswered > 0)
                {
                    message += "\n" + string.Format(TranslationModel["Survey_CompleteSurveyUnansweredWarning1|There are {0} unanswered question(s) and {1} compulsory unanswered question(s).\nDo you wish to proceed anyway?"], totalUnanswered, compulsoryUnanswered);
                }
                else
                {
                    message += "\n" + string.Format(TranslationModel["Survey_CompleteSurveyUnansweredWarning2|There are {0} unanswered question(s).\nDo you wish to proceed anyway?"], totalUnanswered);
                }

                // The summary includes non-compulsory questions only when no compulsory question
                // is missing.
                message += "\n" + GetUnansweredQuestionSummary(compulsoryUnanswered == 0);
            }

            return message;

        }

        /// <summary>
        /// Shows at most five lines, then a count of the rest; for example, 8 lines show the first
        /// 5 and then "3 more". Returns null when there are no lines.
        /// </summary>
        private string GetUnansweredQuestionSummary(bool includeNonCompulsory)
        {
            var lines = this._surveyRepository.GetUnansweredQuestionSummary(answerHeader.Id, Template.Id, includeNonCompulsory);
            if (lines.Count == 0)
            {
                return null;
            }

            var more =  lines.Count - 5;
            var line5 = more> 0 ? "\n" + more + " more" : null;

            return "\n" + string.Join("\n", lines.Take(5)) + line5;
        }

        public void Archive(bool skipConfirmation)
        {
            // The confirmation text, including its corrective-action count query, is built even
            // when the confirmation is skipped.
            string confirmMessage = this.GetConfirmArchiveMessage();

            if (skipConfirmation)
            {
                ArchiveFunction();
                INavigationService navigationService = this._lifetimeScope.Resolve<INavigationService>();
                navigationService.GoBack();
                Cleanup();
            }
            else
            {
                var pageService = this._lifetimeScope.Resolve<IPageService>();
                pageService.ShowMessage(confirmMessage, TranslationModel["Survey_ArchiveSurveyMessageTitle|Archive Audit"], MessageBoxButton.OkCancel, result =>
                {
                    if (result)
                    {
                        ArchiveFunction();
                        var navigationService = this._lifetimeScope.Resolve<INavigationService>();
                        navigationService.GoBack();
                        Cleanup();
                    }
                });
            }
        }

        public string GetConfirmArchiveMessage()
        {
            // When the count is above zero, the warning goes in front of the plain text through
            // the {1} placeholder.
            var message = TranslationModel["Survey_ArchiveSurveyMessage|Please confirm you would like to archive the audit and hide it from the device."];
            int unarchivedCorrectiveActions = _surveyRepository.GetCorrectiveActoinsCount(this.answerHeader.Id, true, null);

            if (unarchivedCorrectiveActions > 0)
            {
                message = string.Format(TranslationModel["Survey_ArchiveSurveyMessageCorrectiveActionWarning|There are {0} incomplete corrective actions for this audit.\n{1}"], unarchivedCorrectiveActions, message);
            }
            return message;
        }

        public string GetConfirmDeleteMessage()
        {
            return TranslationModel["Survey_DeleteSurveyMessage|Delete the audit and all answers?"];
        }
        
        public void ArchiveFunction()
        {
            // Sets only Archived and passes the header to ProcessSurveyHeader rather than
            // ExportSurveyHeader.
            answerHeader.Archived = DateTimeOffset.Now;
            _surveyRepository.ProcessSurveyHeader(answerHeader);
        }

        /// <summary>
        /// Deletes without confirmation, navigation or Cleanup; Delete makes the same call after
        /// the user confirms.
        /// </summary>
        public void DeleteFunction()
        {
            this._surveyRepository.DeleteSurveyHeader(this.answerHeader.Id, this._userId ?? this._securityService.CurrentUser.UserId, this.answerHeader.SurveyNumber);
        }
        
        public void Delete()
        {
            var message = TranslationModel["Survey_DeleteSurveyMessage|Delete the audit and all answers?"];
            var title = TranslationModel["Survey_DeleteSurveyMessageTitle|Delete Audit"];
            var pageService = this._lifetimeScope.Resolve<IPageService>();
            pageService.ShowMessage(message, title, MessageBoxButton.OkCancel, result =>
            {
                if (result)
                {
                    // Deletes with the acting user and the survey number, then goes back and
                    // disposes the models.
                    this._surveyRepository.DeleteSurveyHeader(this.answerHeader.Id, this._userId ?? this._securityService.CurrentUser.UserId, this.answerHeader.SurveyNumber);
                    var navigationService = this._lifetimeScope.Resolve<INavigationService>();
                    navigationService.GoBack();
                    Cleanup();
                }
            });
        }

        public void NfcHandler(string data)
        {
            // The models are copied to a list before the actions run, so an action that changes
            // AllControls does not break the loop.
            var models = this.AllControls.Where(c => c.NfcAction != null).ToList();
            foreach (var c in models)
            {
                c.NfcAction(data);
            }
        }
        
        /// <summary>
        /// Removes a section's models from last to first, clearing each model's child sections
        /// first. Each model, its repeat footer and finally the given section header are taken out
        /// of AllControls and Controls and disposed. section.models is set to null, so a second
        /// call returns at once; models that are already disposed are skipped.
        /// </summary>
        public void ClearSubSection(SurveySectionModel section, SurveyAnswerModel sectionHeaderModel = null)
        {
            if (section.Disposed || section.models == null)
                return;

            for (int i = section.models.Count - 1; i >= 0; i--)
            {
                SurveyAnswerModel model = section.models[i];

                if (!model.Disposed)
                {
                    IList<SurveySectionModel> childSections = model.sections;

                    if (childSections != null && childSections.Count > 0)
                    {
                        for (int j = 0; j < childSections.Count; j++)
                        {
                            // Each child section is given the first repeat section header in
                            // AllControls whose parent is this model; because each recursive call
                            // removes the header it received, the next iteration finds the next
                            // remaining one.
                            var childSectionHeaderModel = AllControls.FirstOrDefault(c =>
                                ReferenceEquals(c.ParentModel, model) && c.IsRepeatSectionHeader);
                            ClearSubSection(childSections[j], childSectionHeaderModel);
                            childSections[j].Dispose();
                        }
                        childSections.Clear();
                    }

                    section.models.RemoveAt(i);
                    AllControls.Remove(model);
                    if (Controls.Contains(model))
                    {
                        Controls.Remove(model);
                    }
                    // The footer is looked up after the model is removed and is disposed together
                    // with it.
                    SurveyAnswerModel repeatFooter = AllControls.FirstOrDefault(c => c.IsRepeatFooter && ReferenceEquals(c.ParentModel, model));
                    if (repeatFooter != null)
                    {
                       AllControls.Remove(repeatFooter);
                        Controls.Remove(repeatFooter);
                        repeatFooter.Dispose();
                    }
                    model.Dispose();
                }
            }

            // Cleared and set to null, so later calls see the section as already emptied.
            section.models.Clear();
            section.models = null;

            if (sectionHeaderModel != null)
            {
                AllControls.Remove(sectionHeaderModel);

                if (Controls.Contains(sectionHeaderModel))
                {
                    Controls.Remove(sectionHeaderModel);
                }

                sectionHeaderModel.Dispose();
            }
        }

        /// <summary>
        /// Runs only when auto-fill is on and the expression refers to the question that just
        /// changed. A key that was not auto-filled before triggers a fill; a new key on an already
        /// filled survey first wipes the auto-filled answers once the user confirms. Each fill ends
        /// by rebuilding the root page.
        /// </summary>
        public void EvaluateAutoFill(ClientSurveyHeader surveyHeader, string name)
        {
            bool skipWipePrompt;


            // Requires a view model, auto-fill enabled on the template with a non-blank
            // expression, and the changed question's name in braces within that expression; for
            // example, name "Site" needs "{Site}".
            if (this.ViewModel == null)
                return;

            if (!this.Template.AutoFillEnabled.GetValueOrDefault(false) || string.IsNullOrWhiteSpace(this.Template.AutoFillExpression))
                return;

            if (!this.Template.AutoFillExpression.Contains("{" + name + "}"))
                return;

            var pageService = Bootstrapper.Container.Resolve<IPageService>();
            // Runs on a background task. On the root page it disposes and rebuilds this model;
            // otherwise it asks navigation to reset, and the callback rebuilds the first page
            // flagged SurveyRoot that holds a SurveyModel, returning true for that page and false
            // for the others.
            Action redirectToRoot = () =>
            {
                Task.Run(() =>
                {
                    var sRoot = (bool?)this.ViewModel["SurveyRoot"];
                    if (sRoot == true)
                    {
                        Cleanup();
                        Initialize(null);
                    }
                    else
                    {
                        Bootstrapper.Container.Resolve<INavigationService>().ResetWithCallback(m =>
                        {
                            var s = (bool?)m["SurveyRoot"];
                            if (s == true)
                            {
                                var surveyModel = m["Survey"] as SurveyModel;
                                if (surveyModel != null)
                                {
                                    surveyModel.Cleanup();
                                    surveyModel.Initialize(null);
                                }
                                return true;
                            }
                            return false;
                        });
                    }

                });
            };
            
            var cfg = surveyHeader.GetConfig();
            // Returns false when no definition exists for the key, so callers can decide what to
            // do next. With a definition, the header is marked auto-filled with this key even if
            // the user declines; answers are filled only on acceptance, and the page goes back to
            // the root either way.
            Func<string, bool> autoFillAnswers = (e) =>
            {
                var definition = this._surveyRepository.GetAutoFillLookup(this.Template.Id, e);
                if (definition != null)
                {
                    Action<bool> callbackAction = (result) =>
                    {
                        // Because the key is stored before the result is checked, a declined
                        // prompt is not asked again for the same key.
                        cfg.autoFilled = true;
                        cfg.autoFillKey = e;
                        surveyHeader.SetConfig(cfg);
                        surveyHeader.Save();
                        if (result)
                        {
                            try
                            {
                                if (this.ViewModel != null)
                                    this.ViewModel.IsWorking = true;
                                var json = definition.Json;
                                AutoFill(surveyHeader, cfg, json);
                            }
                            finally
                            {
                                if (this.ViewModel != null)
                                    this.ViewModel.IsWorking = false;
                            }
                        }
                        redirectToRoot();
                    };
                    // Bit value 2 of CustomFlag skips the prompt; for example, 3 fills at once and
                    // 1 asks first.
                    if ((Convert.ToInt32(definition.CustomFlag) & 2) == 2)
                    {
                        callbackAction(true);
                    }
                    else
                    {
                        pageService.ShowMessage(TranslationModel["Survey_AutoFillMessageCaption|Would you like to AutoFill this Audit?"], TranslationModel["Survey_AutoFillMessageTitle|AutoFill Audit"], MessageBoxButton.OkCancel, callbackAction);
                    }
                    return true;
                }
                return false;
            };

            // Evaluate expression
            var answers = this._surveyRepository.GetSurveyHeaderAnswerDictionary(this.Template.Id, surveyHeader.Id);
            // The expression is evaluated against the header's current answers; a failed
            // evaluation or a blank result does nothing.
            var expression = this._surveyRepository.ParseExpression(this.Template.AutoFillExpression, answers, out var success, out _);
            if (success)
            {
                if (!string.IsNullOrWhiteSpace(expression))
                {
                    // On an auto-filled header, only a key that differs from the stored one leads
                    // anywhere; the same key does nothing.
                    if (cfg.autoFilled)
                    {
                        if(cfg.autoFillKey != expression)
                        {
                            // Requesting autofill with different expression
                            var currentAutoFillLookup = this._surveyRepository.GetAutoFillLookup(this.Template.Id, cfg.autoFillKey);
                            // The stored key's definition decides, through bit value 2 of its
                            // CustomFlag, whether the wipe prompt is skipped.
                            skipWipePrompt = (Convert.ToInt32(currentAutoFillLookup.CustomFlag) & 2) == 2;
                            Action<bool> callbackAction = (result) =>
                            {
                                if (!result)
                                    return;
                                // On confirmation the auto-filled answers are deleted and the
                                // flags cleared before filling with the new key; when no
                                // definition exists for the new key, the page still goes back to
                                // the root.
                                this._surveyRepository.DeleteAutoFilledSurveyAnswers(surveyHeader.Id);
                                cfg.autoFilled = false;
                                cfg.autoFillKey = null;
                                surveyHeader.SetConfig(cfg);
                                surveyHeader.Save();
                                if (!autoFillAnswers(expression))
                                {
                                    redirectToRoot();
                                }
                            };
                            if (skipWipePrompt)
                            {
                                callbackAction(true);
                            }
                            else
                            {
                                pageService.ShowMessage(TranslationModel["Survey_AutoFillWipeMessageCaption|This Audit has already been auto filled, all existing answers will be removed."], TranslationModel["Survey_AutoFillMessageTitle|AutoFill Audit"], MessageBoxButton.YesNo, callbackAction);
                            }
                        }

                    }
                    else
                    {
                        autoFillAnswers(expression);
                    }
                }
            }
        }

        /// <summary>
        /// Two input formats: JSON that begins with an indented "root" object is read by
        /// ReadObject, and anything else goes to SurveyAutoFillSerializer, which creates answers
        /// through GetOrCreateAnswer with this config.
        /// </summary>
        public void AutoFill(ClientSurveyHeader surveyHeader, HeaderConfig config, string json)
        {
            if (json.StartsWith("{\r\n  \"root\""))
            {
                using (var sr = new StringReader(json))
                using (var reader = new JsonTextReader(sr))
                {
                    // Starts at the template's top level with no parent question or parent answer.
                    ReadObject(reader, config, null, null);
                }
            }
            else
            {
                var serializer = new SurveyAutoFillSerializer();
                serializer.Deserialize(json, _surveyRepository, surveyHeader.SurveyTemplateId.Value, surveyHeader.Id, (q, i, p, pa) => GetOrCreateAnswer(q, i, p, pa, config));
            }
        }
        
        /// <summary>
        /// Reads the tree format recursively. Each call loads the questions and saved answers under
        /// parentQuestionId, then for each object met at an "sa" string or at an array element it
        /// finds or creates the answer and marks it AutoFilled. Properties are read by position:
        /// QuestionName, QuestionTemplate, then Label (plus Value for Tabbed) and Answers for
        /// Repeat and Tabbed, or Value and then Label for other templates, so the JSON must keep
        /// that order. Returns at the first end of an object or array.
        /// </summary>
        private void ReadObject(JsonTextReader reader, HeaderConfig config, Guid? parentQuestionId, ClientSurveyAnswer parentAnswer)
        {
            var questions = this._surveyRepository.GetAllQuestionsForTemplateId(this.Template.Id, parentQuestionId);
            var answers = this._surveyRepository.GetAnswersForChildQuestions(this.answerHeader.Id, parentQuestionId, null);
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject || reader.TokenType == JsonToken.EndArray)
                {
                    return;
                }
                if ((reader.Path.EndsWith("sa") && reader.TokenType == JsonToken.String) || (reader.Path.EndsWith("]") && reader.TokenType == JsonToken.StartObject))
                {
                    decimal? repeatIndex = null;
                    // For a path such as "root[0].Answers[2]", the digits after the last '[' are
                    // "2", so repeatIndex is 3 and positions in the JSON count from one.
                    if (reader.Path.EndsWith("]"))
                    {
                        var path = reader.Path;
                        var start = path.Length;
                        for (var i = path.Length - 1; i >= 0; i--)
                        {
                            if (path[i] == '[')
                                break;
                            start--;
                        }

                        repeatIndex = decimal.Parse(path.Substring(start, path.Length - start - 1)) + 1;
                    }

                    // read everything in from root[parentQuestionIndex][0].sa
                    if (reader.TokenType != JsonToken.StartObject) reader.Read(); // we might already be standing on {
                    if (reader.TokenType == JsonToken.StartObject)
                    {
                        reader.Read(); // "QuestionName"
                        reader.Read(); // we should be standing on property name
                        string questionName = reader.Value.ToString();
                        var q = questions.FirstOrDefault(x => x.Name == questionName);
                        reader.Read(); // "QuestionTemplate"
                        reader.Read(); // we should be standing on template name
                        string questionTemplate = reader.Value.ToString();
                        // Only Tabbed questions use the array index; other answers get a null
                        // index, and non-Tabbed answers have it set to null again before saving.
                        var answer = this.GetOrCreateAnswer(q, questionTemplate == "Tabbed" ? repeatIndex : null,
                            parentAnswer, answers, config);
                        answer["AutoFilled"] = true;
                        if (questionTemplate == "Repeat" || questionTemplate == "Tabbed")
                        {
                            reader.Read(); // "Label"
                            reader.Read(); // Label
                            // The label may be null when the JSON holds null.
                            answer.Label = reader?.Value?.ToString();
                            if (questionTemplate == "Tabbed")
                            {
                                reader.Read(); //"Value"
                                reader.Read(); // tabbed value
                                answer.Value = reader.Value;
                            }


                            reader.Read(); // "Answers"
                            reader.Read(); // [ or null

                            // The section answer is saved before its children, so the children can
                            // refer to it as their parent.
                            answer.Save();

                            // if we're in a tab section, we exclude all inner queston answers so we must create them
                            if (questionTemplate == "Tabbed")
                            {
                                var tabQuestions = _surveyRepository.GetAllQuestionsForTemplateId(this.Template.Id, answer.SurveyQuestionId);
                                var existingTabAnswers = this._surveyRepository.GetAnswersForChildQuestions(this.answerHeader.Id, answer.SurveyQuestionId, answer?.RepeatableItemIndex);
                                for (var i = 0; i < tabQuestions.Count; i++)
                                {
                                    ClientSurveyQuestion tabQuestion = tabQuestions[i];
                                    GetOrCreateAnswer(tabQuestion, null, answer, existingTabAnswers, config);
                                }
                            }
                            // ReadObject is called repeatedly until the reader stands on the end
                            // of the Answers array.
                            while (reader.TokenType != JsonToken.EndArray) //end of repeat section
                            {
                                ReadObject(reader, config, q.Id, answer);
                            }
                        }
                        else
                        {
                            reader.Read(); // "Value"
                            reader.Read(); // value
                            // The raw token value is stored, so a JSON number stays numeric rather
                            // than becoming text.
                            answer.Value = reader.Value;
                            reader.Read(); // "Label"
                            reader.Read(); // Label value (could be null)
                            answer.Label = reader?.Value?.ToString();
                            answer.RepeatableItemIndex = null;
                            answer.Save();
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// ProcessAnswerCallback
        /// </summary>
        public async void EvaluateCallback(ClientSurveyHeader surveyHeader, SurveyAnswerModel answer, SurveyAnswerModel parent)
        {
            if (this.ViewModel == null)
                return;

            if (string.IsNullOrWhiteSpace(answer.Callback))
                return;

            Dictionary<string, object> parms = new Dictionary<string, object>();

            // Only the answer's own value is sent, under the key "Value".
            parms.Add("Value", answer.Value);

            if (this.ViewModel != null)
                this.ViewModel.IsWorking = true;
            try
            {
                var api = new ServerIntegrationApi();
                var result = await api.Callback(new CallbackRequest() {Command = answer.Callback, Request = parms});

                // An empty result changes nothing; rows after the first are ignored.
                if (result.Any())
                {
                    foreach (var kvp in result.First())
                    {
                        SurveyAnswerModel childAnswer = answer.GetAnswerByQuestionName(kvp.Key);

                        if (childAnswer == null && parent != null)
                        {
                            childAnswer = parent.GetAnswerByQuestionName(kvp.Key);
                        }

                        // Keys that match no question are skipped without error.
                        if (childAnswer != null)
                        {
                            childAnswer.Value = kvp.Value;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var message = TranslationModel["Survey_CallbackFailure_" + answer.Callback.Replace('|', '-') + "|A callback failed, please try again."];
                this._lifetimeScope.Resolve<IPageService>().ShowMessage(message);
                _loggingService.Warn(this.GetType().Name, ex, message);
            }

            // Runs after both success and a caught failure, because the catch does not rethrow.
            if (this.ViewModel != null)
                this.ViewModel.IsWorking = false;

            return;
        }
        
    }
}
