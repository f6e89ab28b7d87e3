/*
 * Reads and writes survey headers, questions, answers, answer pictures and corrective actions, and
 * most methods open their own connection from the database factory. Most queries are narrowed by
 * the repository context's Apply or ApplyCustomerOnly filter before they run. Progress,
 * unanswered-question and repeater checks call a named stored procedure on SQL Server, or one of
 * the recursive SQLite queries below, whose positional parameters must follow the order of their
 * question marks. Section progress is stored on the section's answer row and then climbs to parent
 * sections while the warning flag keeps changing; header progress is the same computation with no
 * section. Deleting, duplicating and copying answers walk the ParentSurveyAnswerId tree
 * recursively. Processing or exporting a header ends by starting synchronization of the tables it
 * touched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Velvobex.Portable.Database;
using Velvobex.Portable.Model.Survey;
using Velvobex.Portable.Query;
using Velvobex.Portable.Repositories;
using Velvobex.Portable.Logging;
using Newtonsoft.Json;
using Velvobex.Portable.Models;
using Velvobex.Portable.Models.Survey;
using Autofac;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Synchronization;
using Velvobex.Portable.Exceptions;
using Velvobex.Portable.Services;

namespace Velvobex.Portable.Model.Repositories
{
    /// <summary>
    /// Implements IClientSurveyRepository on top of the injected factory, entity repository,
    /// context, logger and schema service. All fields are readonly and set once by the constructor,
    /// so no state is carried from one call to the next.
    /// </summary>
    public class ClientSurveyRepository : IClientSurveyRepository
    {
        /// <summary>
        /// Each method asks this factory for a connection and disposes it at the end of its using
        /// block. Private helpers either take a connection as a parameter (DeleteAnswerChildren,
        /// IsParentVisible, CopyAnswer) or open their own.
        /// </summary>
        private readonly IDatabaseFactory _databaseFactory;
        private readonly IEntityRepository _entityRepository;
        private readonly IRepositoryContext _context;
        private readonly ILoggingService _loggingService;
        /// <summary>
        /// Used only by GetSurveyConfig, which resolves the customer repository from this scope on
        /// every call.
        /// </summary>
        private readonly ILifetimeScope _lifetimeScope;
        /// <summary>
        /// Consulted before selecting the optional AutoFillEnabled column, so a schema that reports
        /// the column as absent never receives it in a query.
        /// </summary>
        private readonly ISchemaService _schemaService;

        /// <summary>
        /// Receives one row from either the stored procedure or SqliteProgressQuerySummary. The
        /// property names equal the query's column aliases, with compusolryQuestions spelled the
        /// same way in both places. Every property is decimal, so answered / questions keeps its
        /// fraction: 1 of 3 times 100 gives 33.33… rather than 0.
        /// </summary>
        private class SectionProgress
        {
            public decimal questions { get; set; }
            public decimal answered { get; set; }
            public decimal compusolryQuestions { get; set; }
            public decimal compulsoryAnswered { get; set; }
            public bool warning { get; set; }
            public decimal scoringValue { get; set; }
            public decimal scoringMaxValue { get; set; }
        }

        /// <summary>
        /// Table names used both in query building and in the table lists handed to the sync
        /// engine. ParentSurveyAnswerId links an answer to the section or repeat answer it sits
        /// under.
        /// </summary>
        private const string ExportLogTableName = "ExportLog";
        private const string SurveyQuestionTableName = "SurveyQuestion";
        private const string SurveyAnswerTableName = "SurveyAnswer";
        private const string SurveyTemplateTableName = "SurveyTemplate";
        private const string SurveyHeaderTableName = "SurveyHeader";
        private const string SurveyAnswerPictureTableName = "SurveyAnswerPicture";
        private const string SurveyCaTableName = "SurveyCorrectiveAction";
        private const string SurveyTemplateIdColumn = "Id";
        private const string SurveyAnswerIdColumn = "Id";
        private const string SurveyQuestionIdColumn = "Id";
        private const string SurveyHeaderIdColumn = "Id";
        private const string SurveyAnswerPictureIdColumn = "Id";
        private const string SurveyCaColumnId = "Id";
        private const string ParentSurveyAnswerIdFieldName = "ParentSurveyAnswerId";
        private const string VisibleFieldName = "Visible";

        /// <summary>
        /// Recursive CTE listing every visible question below a starting point, each with its
        /// answer. The six positional parameters are, in order: header id, parent answer id,
        /// template id and parent question id, then header id and template id again for the
        /// recursive step. Passing null for both parent ids starts at the top level. A question
        /// counts toward progress when ProgressCount plus Compulsory is above zero. Text answers
        /// map 'True' to 1, 'False' to 0 and numeric text such as '4' to 4; any other text becomes
        /// 0.
        /// </summary>
        private const string SqliteProgressQueryBase = @"
with recursive questions (Id, ParentSurveyQuestionId, ProgressCount, ScoringEnabled, ScoringIgnoreValue, ScoringWeight, ScoringMaxValue, Compulsory, Template, Label, Number, SortOrderGlobal, Answered, Value, ShowWarning, AnswerId, IsLeafSection) as (
    select
        q1.Id,
        SurveyAnswer.ParentSurveyAnswerId,
        ifnull(q1.ProgressCount, 0) + cast(q1.Compulsory as float) ProgressCount,
        q1.ScoringEnabled,
        q1.ScoringIgnoreValue,
        q1.ScoringWeight,
        q1.ScoringMaxValue,
        q1.Compulsory,
        q1.Template,
        q1.Label,
        ifnull(q1.ManualNumber, q1.AutoNumber) as Number,
        q1.SortOrderGlobal,
        case when length(ifnull(SurveyAnswer.[Value], SurveyAnswer.[BinaryValue])) > 0 then 1 else 0 end Answered,
        cast(case when SurveyAnswer.Value = 'True' then 1 when SurveyAnswer.Value = 'False' then 0 when printf('%g', SurveyAnswer.Value) <> SurveyAnswer.Value then 0 else ifnull(SurveyAnswer.Value, 0) end as float) Value,
        ifnull(SurveyAnswer.ShowWarning, 0),
        SurveyAnswer.Id,
        case when q1.Template != 'Tabbed' then 0
             when SurveyAnswer.Id is null then 0
             when (select count(1) from SurveyAnswer a3 where a3.ParentSurveyAnswerId = SurveyAnswer.Id) > 0 then 0
             else 1 end
    from
        SurveyQuestion q1
        left join SurveyAnswer on (SurveyQuestionId = q1.Id
            and SurveyHeaderId = ?
            and ifnull(ParentSurveyAnswerId, '00000000-0000-0000-0000-000000000000') = ifnull(?, '00000000-0000-0000-0000-000000000000'))
    where
        q1.SurveyTemplateId = ?
        and ifnull(SurveyAnswer.Visible, case when instr(q1.[Configuration], 'HiddenByDefault=') > 0 then 0 else 1 end) = 1
        and ifnull(q1.ParentSurveyQuestionId, '00000000-0000-0000-0000-000000000000') = ifnull(?, '00000000-0000-0000-0000-000000000000')
    union all
    select
        q.Id,
        q.ParentSurveyQuestionId,
        ifnull(q.ProgressCount, 0) + cast(q.Compulsory as float) ProgressCount,
        q.ScoringEnabled,
        q.ScoringIgnoreValue,
        q.ScoringWeight,
        q.ScoringMaxValue,
        q.Compulsory,
        q.Template,
        q.Label,
        ifnull(q.ManualNumber, q.AutoNumber) as Number,
        q.SortOrderGlobal,
        case when p.IsLeafSection > 0 then 0 when length(ifnull(qa.[Value], qa.[BinaryValue])) > 0 then 1 else 0 end Answered,
        case when p.IsLeafSection = 0 then cast(case when qa.Value = 'True' then 1 when qa.Value = 'False' then 0 when printf('%g', qa.Value) <> qa.Value then 0 else ifnull(qa.Value, 0) end as float) end Value,
        ifnull(qa.ShowWarning, 0) ShowWarning,
        case when p.IsLeafSection = 0 then qa.Id else p.AnswerId end,
        case when p.IsLeafSection != 0 then p.IsLeafSection + 1
             when qa.Id is null then 0
             when q.Template != 'Tabbed' then 0
             when (select count(1) from SurveyAnswer a3 where a3.ParentSurveyAnswerId = qa.Id) > 0 then 0
             else 1
        end
    from
        SurveyQuestion q
        left join SurveyAnswer qa on (qa.SurveyQuestionId = q.Id and qa.SurveyHeaderId = ?)
        join questions p on p.Id = q.ParentSurveyQuestionId
            and (qa.ParentSurveyAnswerId = p.AnswerId
                or qa.ParentSurveyAnswerId is null
                or (p.IsLeafSection > 0
                    and qa.Id = (select max(a4.Id) from SurveyAnswer a4 where a4.SurveyQuestionId = q.Id and a4.SurveyHeaderId = qa.SurveyHeaderId)
                    )
                )
    where
        q.SurveyTemplateId = ?
        and ifnull(qa.Visible, case when p.Template = 'Repeat' or instr(q.[Configuration], 'HiddenByDefault=') > 0 then 0 else 1 end) = 1)

";

        /// <summary>
        /// Aggregates the CTE rows; each sum falls back to 0 through ifnull when nothing matches.
        /// Only rows with a positive ProgressCount are counted as questions. A row scores when
        /// ScoringEnabled is 1 and its Value differs from ScoringIgnoreValue. Example: values 3 and
        /// 4 with weights 1 and 2 and ScoringMaxValue 5 give scoringValue 3·1 + 4·2 = 11 and
        /// scoringMaxValue 5·1 + 5·2 = 15. Because Answered is 0 or 1, the case expression always
        /// multiplies by 1. warning is the largest ShowWarning, so a single flagged answer raises
        /// it.
        /// </summary>
        private const string SqliteProgressQuerySummary = @"
select
    ifnull(sum(case when q.ProgressCount > 0 then q.Answered end), 0) as answered,
    ifnull(sum(case when q.ProgressCount > 0 and q.Compulsory = 1 then q.Answered end), 0) as compulsoryAnswered,
    ifnull(sum(case when q.ProgressCount > 0 then 1 end), 0) as questions,
    ifnull(sum(case when q.ProgressCount > 0 and q.Compulsory = 1 then 1 end), 0) as compusolryQuestions,
    ifnull(sum(case when q.ScoringEnabled = 1 and [Value] <> q.ScoringIgnoreValue then [Value] end * q.ScoringWeight), 0) as scoringValue,
    ifnull(sum(case when q.ScoringEnabled = 1 and [Value] <> q.ScoringIgnoreValue then q.ScoringMaxValue * q.ScoringWeight * (case Answered when 0 then 1 else Answered end) end), 0) as scoringMaxValue,
    ifnull(max(cast(q.ShowWarning as tinyint)), 0) warning
from
    questions q
";

        /// <summary>
        /// string.Format fills {0}. With 'and' the line reads 'and q.Compulsory = 1', which limits
        /// the list to compulsory questions. With '--' the line becomes an SQL comment, so optional
        /// questions are listed too. Only Label and Number are returned, in SortOrderGlobal order.
        /// </summary>
        private const string SqliteProgressQueryUnansweredQuestions = @"
select
    q.Label,
    q.Number
from
    questions q
where
    q.ProgressCount > 0
    and q.Answered = 0
    {0} q.Compulsory = 1
order by
    SortOrderGlobal
";

        /// <summary>
        /// Lists Repeat questions that appear in visibleAnswers, have 'ItemsRequired=' in their
        /// Configuration and hold fewer child answers than required. visibleAnswers repeats the
        /// progress CTE from the top level only. Its parameters and the outer query's come as
        /// header id / template id pairs, three pairs in all. RequiredNumberOfItems reads two
        /// characters at the instr position plus 14, which skips the 13-letter name and the '=',
        /// then trims a trailing '&amp;': 'ItemsRequired=3&amp;…' gives '3&amp;' and then 3, while
        /// 'ItemsRequired=12' gives 12. RepeaterPath puts the parent answer's number and label
        /// before ' &gt; ', or the parent question's when there is no parent answer.
        /// </summary>
        private const string RepeaterItemsQuery = @"
with recursive visibleAnswers (Id, ParentSurveyQuestionId, Template, AnswerId, IsLeafSection) as (
    select
        q1.Id,
        SurveyAnswer.ParentSurveyAnswerId,
        q1.Template,
        SurveyAnswer.Id,
        case when q1.Template != 'Tabbed' then 0
             when SurveyAnswer.Id is null then 0
             when (select count(1) from SurveyAnswer a3 where a3.ParentSurveyAnswerId = SurveyAnswer.Id) > 0 then 0
             else 1 end
    from
        SurveyQuestion q1
        left join SurveyAnswer on (SurveyQuestionId = q1.Id
            and SurveyHeaderId = ?
            and ParentSurveyAnswerId is null)
    where
        q1.SurveyTemplateId = ?
        and ifnull(SurveyAnswer.Visible, case when instr(q1.[Configuration], 'HiddenByDefault=') > 0 then 0 else 1 end) = 1
        and q1.ParentSurveyQuestionId is null
    union all
    select
        q.Id,
        q.ParentSurveyQuestionId,
        q.Template,
        case when p.IsLeafSection = 0 then qa.Id else p.AnswerId end,
        case when p.IsLeafSection != 0 then p.IsLeafSection + 1
             when qa.Id is null then 0
             when q.Template != 'Tabbed' then 0
             when (select count(1) from SurveyAnswer a3 where a3.ParentSurveyAnswerId = qa.Id) > 0 then 0
             else 1
        end
    from
        SurveyQuestion q
        left join SurveyAnswer qa on (qa.SurveyQuestionId = q.Id and qa.SurveyHeaderId = ?)
        join visibleAnswers p on p.Id = q.ParentSurveyQuestionId
            and (qa.ParentSurveyAnswerId = p.AnswerId
                or qa.ParentSurveyAnswerId is null
                or (p.IsLeafSection > 0
                    and qa.Id = (select max(a4.Id) from SurveyAnswer a4 where a4.SurveyQuestionId = q.Id and a4.SurveyHeaderId = qa.SurveyHeaderId)
                    )
                )
    where
        q.SurveyTemplateId = ?
        and ifnull(qa.Visible, case when p.Template = 'Repeat' or instr(q.[Configuration], 'HiddenByDefault=') > 0 then 0 else 1 end) = 1
)

select RepeaterId, RepeaterNumber, RepeaterLabel, RepeaterPath, RequiredNumberOfItems, ActualNumberOfItems from (
    select a.Id as RepeaterId,
           q.Configuration,
           ifnull(a.QuestionNumber, ifnull(q.ManualNumber, q.AutoNumber)) as RepeaterNumber,
           ifnull(a.Label, q.Label) as RepeaterLabel,
           ifnull((
               select pa.QuestionNumber || ' ' || pa.Label || ' > ' as Label
               from SurveyAnswer pa
               where pa.Id = a.ParentSurveyAnswerId
           ), (
               select ifnull(pq.ManualNumber, pq.AutoNumber) || ' ' || pq.Label || ' > ' as Label
               from SurveyQuestion pq
               where pq.Id = q.ParentSurveyQuestionId
           )) as RepeaterPath,
           cast(rtrim(substr([Configuration], instr([Configuration], 'ItemsRequired') + 14, 2), '&') as decimal) as RequiredNumberOfItems,
           (
               select cast(COUNT(1) as decimal)
               from SurveyAnswer aa
               where aa.ParentSurveyAnswerId = a.Id
           ) as ActualNumberOfItems
    from SurveyQuestion q
        left join SurveyAnswer a on q.Id = a.SurveyQuestionId and a.SurveyHeaderId = ?
        left join visibleAnswers va on va.AnswerId = a.Id or va.Id = q.Id
    where q.SurveyTemplateId = ?
      and q.Template = 'Repeat'
      and q.Configuration like '%ItemsRequired=%'
      and va.Id is not null
) repeaters
where ActualNumberOfItems < RequiredNumberOfItems
";

        public ClientSurveyRepository(ILifetimeScope lifetimeScope, IDatabaseFactory databaseFactory,
            IEntityRepository entityRepository, IRepositoryContext context, ILoggingService loggingService, ISchemaService schemaService)
        {
            _lifetimeScope = lifetimeScope;
            _databaseFactory = databaseFactory;
            _entityRepository = entityRepository;
            _context = context;
            _loggingService = loggingService;
            _schemaService = schemaService;
        }

        /// <summary>
        /// The overloads without a supervisor flag or customer id end in the Apply branch of the
        /// full overload.
        /// </summary>
        public ClientSurveyHeader GetHeader(Guid headerId)
        {
            return GetHeader(headerId, isSupervisor: false);
        }

        public ClientSurveyHeader GetHeader(Guid headerId, bool isSupervisor)
        {
            return GetHeader(headerId, isSupervisor, null);
        }

        /// <summary>
        /// Loads one header joined to its template. The template's ScoringEnabled and
        /// TemplateConfig are added to the header entity, plus AutoFillEnabled where the schema has
        /// that column. Returns null when no row passes the filters.
        /// </summary>
        public ClientSurveyHeader GetHeader(Guid headerId, bool isSupervisor, Guid? customerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = _entityRepository.GetQueryForTable(SurveyHeaderTableName)
                    .Select(DBField.Field(SurveyTemplateTableName, "ScoringEnabled"))
                    .Select(DBField.Field(SurveyTemplateTableName, "TemplateConfig"))
                    .InnerJoin(SurveyTemplateTableName).On(
                                  DBField.Field(SurveyTemplateTableName, "Id"),
                                  Compare.Equals,
                                  DBField.Field(SurveyHeaderTableName, "SurveyTemplateId")).Where(SurveyHeaderTableName, "Id", Compare.Equals,
                                  DBParam.ParamWithValue(headerId));

                if (_schemaService.SupportsColumn(SurveyTemplateTableName, "AutoFillEnabled"))
                {
                    query.Select(DBField.Field(SurveyTemplateTableName, "AutoFillEnabled"));
                }

                // A supervisor flag or an explicit customer id switches to ApplyCustomerOnly;
                // otherwise Apply is used. Both return the query, and the result is reassigned.
                if (isSupervisor || customerId != null)
                {
                    query = _context.ApplyCustomerOnly(query, SurveyHeaderTableName, customerId);
                }
                else
                {
                    query = _context.Apply(query, SurveyHeaderTableName);
                }

                var header = con.ExecuteEntity<ClientSurveyHeader>(query);

                if (header != null)
                {
                    // Sets TableName on the loaded entity so it names SurveyHeader, the same table
                    // name CreateSurveyHeader passes to the constructor of new headers.
                    header.TableName = SurveyHeaderTableName;
                }

                return header;
            }
        }

        /// <summary>
        /// Returns __User of the header, or null when the customer-only query finds no row.
        /// processed is true only when __Processed is non-null, so a missing header reports false.
        /// </summary>
        public Guid? GetHeaderOwner(Guid headerId, out bool processed)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectTableFields(SurveyHeaderTableName, "__User", "__Processed")
                    .From(SurveyHeaderTableName)
                    .Where(SurveyHeaderTableName, "Id", Compare.Equals, DBParam.ParamWithValue(headerId));

                query = _context.ApplyCustomerOnly(query, SurveyHeaderTableName, null);

                var result = con.ExecuteEntity<EntityStub>(query);
                processed = result?["__Processed"] != null;
                return (Guid?)result?["__User"];
            }
        }

        /// <summary>
        /// Returns the template's TemplateConfig text for a header. The result is null when no row
        /// matches or the column is null. The customer-only filter is applied to the template
        /// table, not to the header.
        /// </summary>
        public string TemplateConfigByHeaderId(Guid headerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.Select()
                    .Field(DBField.Field(SurveyTemplateTableName, "TemplateConfig"))
                    .From(SurveyHeaderTableName)
                    .InnerJoin(SurveyTemplateTableName).On(
                                  DBField.Field(SurveyTemplateTableName, "Id"),
                                  Compare.Equals,
                                  DBField.Field(SurveyHeaderTableName, "SurveyTemplateId")).Where(SurveyHeaderTableName, "Id", Compare.Equals,
                                  DBParam.ParamWithValue(headerId));
                query = _context.ApplyCustomerOnly(query, SurveyTemplateTableName);
                return (string)con.ExecuteEntity<EntityStub>(query)?["TemplateConfig"];
            }
        }

        public ClientSurveyTemplate GetTemplate(Guid templateId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = _entityRepository.GetQueryForTable(SurveyTemplateTableName)
                    .Where(SurveyTemplateTableName, "Id", Compare.Equals, DBParam.ParamWithValue(templateId));

                return con.ExecuteEntity<ClientSurveyTemplate>(query);
            }
        }

        public IList<ClientSurveyQuestion> GetAllQuestionsForTemplateId(Guid templateId, Guid? parentQuestionId)
        {
            return GetAllQuestionsForTemplateIdInternal(templateId, parentQuestionId);
        }

        /// <summary>
        /// Questions come back in SortOrder. A null parentQuestionId selects top-level questions
        /// through an IS NULL comparison, because an SQL equality test against null matches no
        /// rows.
        /// </summary>
        private IList<ClientSurveyQuestion> GetAllQuestionsForTemplateIdInternal(Guid templateId, Guid? parentQuestionId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = _entityRepository.GetQueryForTable(SurveyQuestionTableName).Where(DBField.Field(SurveyQuestionTableName, "SurveyTemplateId"), Compare.Equals, DBParam.ParamWithValue(templateId))
                                          .OrderBy(SurveyQuestionTableName, "SortOrder");

                if (parentQuestionId != null)
                {
                    query.AndWhere(DBField.Field(SurveyQuestionTableName, "ParentSurveyQuestionId"), Compare.Equals, DBParam.ParamWithValue(parentQuestionId.Value));
                }
                else
                {
                    query.AndWhere(DBField.Field(SurveyQuestionTableName, "ParentSurveyQuestionId"), Compare.Is, DBParam.ParamWithValue(null));
                }

                return con.ExecuteEntities<ClientSurveyQuestion>(query);
            }
        }

        /// <summary>
        /// Produces 'Number Label' strings for counted questions that have no answer, across the
        /// whole question tree. SQL Server delegates to a stored procedure that receives the
        /// context's customer id. Example: Number '2.1' and Label 'Exits' give '2.1 Exits'; a null
        /// Number gives ' Exits'.
        /// </summary>
        public IList<string> GetUnansweredQuestionSummary(Guid headerId, Guid templateId, bool includeNonCompulsory)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                EntityCollection<EntityStub> questions;

                if (_context.IsSqlServer())
                {
                    var parameters = new { CustomerId = _context.GetCustomerId(), TemplateId = templateId, HeaderId = headerId, IncludeNonCompulsory = includeNonCompulsory };

                    questions = con.ExecuteEntities<EntityStub>(new DBCommand("Survey_GetUnansweredQuestionNames", CommandType.StoredProcedure,
                                parameters));
                }
                else
                {
                    // Format runs over the joined text. The base query contains no braces, so only
                    // the {0} of the unanswered fragment is replaced.
                    var sql = string.Format(SqliteProgressQueryBase + SqliteProgressQueryUnansweredQuestions, includeNonCompulsory ? "--" : "and");
                    // Parameters follow the CTE's order. The two nulls start the walk at top-level
                    // questions that have no parent answer.
                    questions = con.ExecuteEntities<EntityStub>(sql, headerId, null, templateId, null, headerId, templateId);
                }

                // Number and Label are objects, so a null value joins as empty text instead of
                // throwing.
                return questions.Select(q => q["Number"] + " " + q["Label"]).ToList();
            }
        }

        /// <summary>
        /// Builds a new header from the template with zeroed counters and the user as owner,
        /// inserter and updater. The header is saved only when save is true. A generated reference
        /// has already advanced and saved the user's counter before that point, so the counter
        /// moves even for an unsaved header.
        /// </summary>
        public ClientSurveyHeader CreateSurveyHeader(ClientSurveyTemplate template, Guid userId, string userName, string surveyReference, string name, Guid? parentTableId, int surveyOrder, bool isInternal, bool save, bool process)
        {
            // A reference is generated only when none is given and a user name is available. With
            // both empty, SurveyNumber keeps whatever null or empty value was passed.
            if (string.IsNullOrEmpty(surveyReference) && !string.IsNullOrEmpty(userName))
            {
                surveyReference = GenerateSurveyReference(userId, userName);
            }

            // Name falls back to the template name. An empty parentTableId is stored as null.
            // __Processed is non-null only when process is true, which is the state GetHeaderOwner
            // reports as processed.
            var header = new ClientSurveyHeader(SurveyHeaderTableName)
            {
                Name = name ?? template.Name,
                TemplateName = template.Name,
                ParentTableId = parentTableId == Guid.Empty ? null : parentTableId,
                IsInternal = isInternal,
                SurveyTemplateId = template.Id,
                Created = DateTimeOffset.Now,
                SurveyOrder = surveyOrder,
                __User = userId,
                __InsertId = userId,
                __UpdateId = userId,
                __Processed = process ? Guid.Empty : (Guid?)null,
                SurveyQuestionCount = 0,
                SurveyAnsweredCount = 0,
                CompulsoryQuestionCount = 0,
                CompulsoryAnsweredCount = 0,
                SurveyNumber = surveyReference,
                ShowWarning = false,
            };

            // Context values are applied before the optional save, so even a header the caller
            // saves later already carries them.
            _context.Apply(header);

            if (save)
            {
                header.Save();
            }

            return header;
        }

        /// <summary>
        /// Increments and saves the user's AuditCounter in UserPreference, then formats the
        /// reference from AuditReferenceFormat, with UserCode as {0} and the counter as {1}.
        /// Example: a stored counter of 6, UserCode 'ABC' and the default format give counter 7 and
        /// 'ABC: 0007'. A user with no preference row gets a new row with counter 1 and 'ABC:
        /// 0001'.
        /// </summary>
        public string GenerateSurveyReference(Guid userId, string userName)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = _context.Apply(_entityRepository.GetQueryForTable("UserPreference")
                    .Where("UserId", Compare.Equals, DBParam.ParamWithValue(userId)), "UserPreference");

                var preferences = con.ExecuteEntity(query);
                decimal counter;

                if (preferences == null)
                {
                    _loggingService.Warn("ClientSurveyRepository", "UserPreference record for user {0} not found, creating default record", userId);

                    preferences = new Entity("UserPreference")
                    {
                        ["UserId"] = userId.ToString(),
                        ["__User"] = userId,
                        ["AuditCounter"] = (counter = 1),
                        ["UserCode"] = userName,
                        ["AuditReferenceFormat"] = "{0}: {1:0000}",
                    };
                }
                else
                {
                    // A null counter becomes empty text, which fails TryParse and resets the
                    // counter to 1. The increment below then makes it 2, so that user's reference
                    // ends in 0002.
                    var counterText = (preferences["AuditCounter"] ?? string.Empty).ToString();

                    if (!decimal.TryParse(counterText, out counter))
                    {
                        _loggingService.Warn("ClientSurveyRepository", "UserPreference.AuditCounter value of '{0}' is not a valid number, defaulting to 1.", counterText);
                        counter = 1;
                    }

                    preferences["AuditCounter"] = ++counter;

                    // A missing UserCode or format is filled in and saved together with the
                    // counter, so later calls find them already set.
                    if (preferences["UserCode"] == null)
                    {
                        preferences["UserCode"] = userName;
                    }

                    if (preferences["AuditReferenceFormat"] == null)
                    {
                        preferences["AuditReferenceFormat"] = "{0}: {1:0000}";
                    }
                }

                _context.Apply(preferences);

                // Saved before formatting, so the counter advance is kept even if the format below
                // throws.
                preferences.Save();

                string format = null;
                string reference;

                // The cast throws if the stored format is not text, and string.Format throws on a
                // malformed pattern such as an unclosed brace. Either case falls through to the
                // fallback.
                try
                {
                    format = (string)preferences["AuditReferenceFormat"];
                    reference = string.Format(format, preferences["UserCode"], counter);
                }
                catch (Exception ex)
                {
                    _loggingService.Error("ClientSurveyRepository", ex, "Error generating survey reference from AuditReferenceFormat value '{0}'. Defaulting to user name and date.", format ?? "null");

                    // Fallback reference: the user name, a hyphen and the local time to the
                    // minute, i.e. 'ABC-' followed by twelve digits. The incremented counter is
                    // not part of it.
                    reference = userName + "-" + DateTime.Now.ToString("yyyyMMddHHmm");
                }

                _loggingService.Info("ClientSurveyRepository", "New survey reference generated. {0}", reference);

                return reference;
            }
        }

        /// <summary>
        /// Maps each question Name to its answer value for the header, descending into Tabbed
        /// sections by recursion with the same dictionary. Repeat questions and unnamed questions
        /// are skipped. Keys are first-come: the first question met in SortOrder order, counting
        /// those met inside a section during its recursion, keeps the key.
        /// </summary>
        public Dictionary<string, ClientSurveyKeyValue> GetSurveyHeaderAnswerDictionary(Guid surveyTemplateId, Guid surveyHeaderId, Guid? parentQuestionId = null, Dictionary<string, ClientSurveyKeyValue> result = null)
        {
            var dictionary = result ?? new Dictionary<string, ClientSurveyKeyValue>();
            var questions = GetAllQuestionsForTemplateIdInternal(surveyTemplateId, parentQuestionId);
            // Answers are selected by the parent question of their question, not by parent answer.
            // Answers from every instance of a section therefore come back together, and
            // FirstOrDefault takes the first in RepeatableItemIndex order.
            var answers = GetAnswersForChildQuestionsInternal(surveyHeaderId, parentQuestionId, null);

            foreach (var question in questions)
            {
                if (string.IsNullOrWhiteSpace(question.Name))
                {
                    continue;
                }

                // The key check comes before the Tabbed test, so a section whose own Name is
                // already a key is not descended into.
                if (dictionary.ContainsKey(question.Name))
                {
                    continue;
                }

                if (question.Template == "Tabbed")
                {
                    GetSurveyHeaderAnswerDictionary(surveyTemplateId, surveyHeaderId, question.Id, dictionary);
                }
                else if (question.Template == "Repeat")
                {
                    // skip repeats
                    continue;
                }
                else
                {
                    var answer = answers.FirstOrDefault(a => a.SurveyQuestionId == question.Id);

                    if (answer != null)
                    {
                        dictionary.Add(question.Name, new ClientSurveyKeyValue
                        {
                            Key = question.Name,
                            Value = answer.Value,
                            Question = question,
                        });
                    }
                }
            }

            return dictionary;
        }

        public ClientSurveyAnswer GetAnswer(Guid id)
        {
            return GetAnswer(id, null);
        }

        /// <summary>
        /// Loads one answer through ApplyCustomerOnly; a null customerId is passed on unchanged.
        /// </summary>
        public ClientSurveyAnswer GetAnswer(Guid id, Guid? customerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = _entityRepository.GetQueryForTable(SurveyAnswerTableName)
                    .Where(SurveyAnswerTableName, "Id", Compare.Equals, DBParam.ParamWithValue(id));

                query = _context.ApplyCustomerOnly(query, SurveyAnswerTableName, customerId);

                return con.ExecuteEntity<ClientSurveyAnswer>(query);
            }
        }

        public ClientSurveyAnswer GetAnswerLight(Guid id, string[] fields)
        {
            return GetAnswerLight(id, fields, null);
        }

        public ClientSurveyQuestion GetQuestion(Guid id)
        {
            return GetQuestion(id, null);
        }

        public ClientSurveyQuestion GetQuestion(Guid id, Guid? customerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = _entityRepository.GetQueryForTable(SurveyQuestionTableName)
                    .Where(SurveyQuestionTableName, "Id", Compare.Equals, DBParam.ParamWithValue(id));

                query = _context.ApplyCustomerOnly(query, SurveyQuestionTableName, customerId);

                return con.ExecuteEntity<ClientSurveyQuestion>(query);
            }
        }

        public IList<ClientSurveyAnswer> GetAnswersForChildQuestions(Guid headerId, Guid? parentQuestionId, decimal? repeatableItemIndex)
        {
            return GetAnswersForChildQuestionsInternal(headerId, parentQuestionId, repeatableItemIndex);
        }

        /// <summary>
        /// Returns the header's answers directly under one parent answer, or the top-level ones
        /// when parentAnswerId is null. Each carries its question's ParentSurveyQuestionId, and the
        /// question's Name as QuestionName. Rows are sorted by item index, then by question order.
        /// </summary>
        public IList<ClientSurveyAnswer> GetAnswersForParentAnswer(Guid headerId, Guid? parentAnswerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectAll(SurveyAnswerTableName)
                                 .Field(DBField.Field(SurveyQuestionTableName, "ParentSurveyQuestionId"))
                                 .Field(DBField.Field(SurveyQuestionTableName, "Name").As("QuestionName"))
                                 .From(SurveyAnswerTableName)
                                 .InnerJoin(SurveyQuestionTableName).On(
                                              DBField.Field(SurveyAnswerTableName, "SurveyQuestionId"),
                                              Compare.Equals,
                                              DBField.Field(SurveyQuestionTableName, "Id"))
                                 .Where(DBField.Field(SurveyAnswerTableName, "SurveyHeaderId"), Compare.Equals, DBParam.ParamWithValue(headerId))
                                 .OrderBy(SurveyAnswerTableName, "RepeatableItemIndex")
                                 .OrderBy(SurveyQuestionTableName, "SortOrder");

                if (_schemaService.SupportsColumn(SurveyQuestionTableName, "AutoFillEnabled"))
                {
                    query.Select(DBField.Field(SurveyQuestionTableName, "AutoFillEnabled"));
                }

                if (parentAnswerId != null)
                {
                    query.AndWhere(DBField.Field(SurveyAnswerTableName, ParentSurveyAnswerIdFieldName), Compare.Equals, DBParam.ParamWithValue(parentAnswerId));
                }
                else
                {
                    query.AndWhere(DBField.Field(SurveyAnswerTableName, ParentSurveyAnswerIdFieldName), Compare.Is, DBParam.ParamWithValue(null));
                }

                return con.ExecuteEntities<ClientSurveyAnswer>(query);
            }
        }

        public IList<EntityStub> GetAnswersIndicesForRepeat(Guid headerId, Guid parentAnswerId, bool isSupervisor)
        {
            return GetAnswersIndicesForRepeat(headerId, parentAnswerId, isSupervisor, null);
        }

        /// <summary>
        /// Selects the header's answers whose question sits under parentQuestionId. Each row also
        /// carries the question's Configuration, a PictureCount of attached pictures and a CaCount
        /// of corrective actions. Only corrective actions with the answer's __User and the same
        /// processed state are counted. Both __Processed sides are coalesced with the same
        /// constant, so two nulls compare equal.
        /// </summary>
        private IList<ClientSurveyAnswer> GetAnswersForChildQuestionsInternal(Guid headerId, Guid? parentQuestionId, decimal? repeatableItemIndex)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectAll(SurveyAnswerTableName)
                                 .Field(DBField.Field(SurveyQuestionTableName, "ParentSurveyQuestionId"))
                                 .Field(DBField.Field(SurveyQuestionTableName, "Name").As("QuestionName"))
                                 .Field(DBField.Field(SurveyQuestionTableName, "Configuration"))
                                 .Select(
                                     DBQuery.SelectCount("Id")
                                        .From(SurveyAnswerPictureTableName)
                                        .Where("SurveyAnswerId", Compare.Equals, DBField.Field(SurveyAnswerTableName, "Id"))
                                        .As("PictureCount"))
                                 .Select(
                                    DBQuery.SelectCount("Id")
                                        .From(SurveyCaTableName)
                                        .Where(DBField.Field(SurveyCaTableName, "SurveyAnswerId"), Compare.Equals, DBField.Field(SurveyAnswerTableName, "Id"))
                                        .AndWhere(DBField.Field(SurveyCaTableName, "__User"), Compare.Equals, DBField.Field(SurveyAnswerTableName, "__User"))
                                        .AndWhere(DBFunction.IsNull(DBField.Field(SurveyCaTableName, "__Processed"), DBConst.Guid(Guid.Empty)), Compare.Equals, DBFunction.IsNull(DBField.Field(SurveyAnswerTableName, "__Processed"), DBConst.Guid(Guid.Empty)))
                                        .As("CaCount"))
                                 .From(SurveyAnswerTableName)
                                 .InnerJoin(SurveyQuestionTableName).On(
                                              DBField.Field(SurveyAnswerTableName, "SurveyQuestionId"),
                                              Compare.Equals,
                                              DBField.Field(SurveyQuestionTableName, "Id"))
                                 .Where(DBField.Field(SurveyAnswerTableName, "SurveyHeaderId"), Compare.Equals, DBParam.ParamWithValue(headerId))
                                 .OrderBy(SurveyAnswerTableName, "RepeatableItemIndex")
                                 .OrderBy(SurveyQuestionTableName, "SortOrder");

                if (parentQuestionId != null)
                {
                    query.AndWhere(DBField.Field(SurveyQuestionTableName, "ParentSurveyQuestionId"), Compare.Equals, DBParam.ParamWithValue(parentQuestionId));
                }
                else
                {
                    query.AndWhere(DBField.Field(SurveyQuestionTableName, "ParentSurveyQuestionId"), Compare.Is, DBParam.ParamWithValue(null));
                }

                // A given index narrows the result to one repeat item; null keeps answers from
                // every item.
                if (repeatableItemIndex != null)
                {
                    query.AndWhere(DBField.Field(SurveyAnswerTableName, "RepeatableItemIndex"), Compare.Equals, DBParam.ParamWithValue(repeatableItemIndex));
                }

                return con.ExecuteEntities<ClientSurveyAnswer>(query);
            }
        }

        /// <summary>
        /// Lists the distinct RepeatableItemIndex values among a repeat answer's children in
        /// ascending order; children at 3, 0, 0 and 1 give 0, 1, 3.
        /// </summary>
        public IList<EntityStub> GetAnswersIndicesForRepeat(Guid headerId, Guid parentAnswerId, bool isSupervisor, Guid? customerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectDistinct()
                                 .Field(DBField.Field(SurveyAnswerTableName, "RepeatableItemIndex"))
                                 .From(SurveyAnswerTableName)
                                 .Where(DBField.Field(SurveyAnswerTableName, "SurveyHeaderId"), Compare.Equals, DBParam.ParamWithValue(headerId))
                                 .AndWhere(DBField.Field(SurveyAnswerTableName, ParentSurveyAnswerIdFieldName), Compare.Equals, DBParam.ParamWithValue(parentAnswerId))
                                 .OrderBy(SurveyAnswerTableName, "RepeatableItemIndex");

                if (isSupervisor || customerId != null)
                {
                    _context.ApplyCustomerOnly(query, SurveyAnswerTableName, customerId);
                }
                else
                {
                    _context.Apply(query, SurveyAnswerTableName);
                }

                return con.ExecuteEntities<EntityStub>(query);
            }
        }

        public void UpdateEntityProgress(Entity surveyHeader)
        {
            UpdateEntityProgress(surveyHeader, null);
        }

        /// <summary>
        /// Recomputes survey-wide progress by passing no section, which starts at the top level,
        /// and copies the seven totals onto the header. Events are disabled around the writes and
        /// the save. Started is stamped only the first time answers exist. Updated is set and the
        /// header saved only when some value actually changed.
        /// </summary>
        public void UpdateEntityProgress(Entity header, Guid? customerId)
        {
            // The template id is required because both the stored procedure and the SQLite query
            // are keyed by it.
            if (header["SurveyTemplateId"] == null)
            {
                throw new Exception("Header.SurveyTemplateId cannot be null");
            }

            var sectionProgress = UpdateSectionProgressInternal(null, (Guid)header["Id"], (Guid)header["SurveyTemplateId"], customerId);

            header.DisableEvents = true;

            header["SurveyQuestionCount"] = sectionProgress.questions;
            header["SurveyAnsweredCount"] = sectionProgress.answered;
            header["CompulsoryQuestionCount"] = sectionProgress.compusolryQuestions;
            header["CompulsoryAnsweredCount"] = sectionProgress.compulsoryAnswered;
            header["ShowWarning"] = sectionProgress.warning;
            header["ScoringValue"] = sectionProgress.scoringValue;
            header["ScoringMaxValue"] = sectionProgress.scoringMaxValue;

            if (header["Started"] == null && sectionProgress.answered > 0)
            {
                header["Started"] = DateTimeOffset.Now;
            }

            if (header.HasChanges)
            {
                header["Updated"] = DateTimeOffset.Now;
                header.Save();
            }

            header.DisableEvents = false;
        }

        public void UpdateProgress(ClientSurveyHeader surveyHeader)
        {
            UpdateProgress(surveyHeader, null);
        }

        public void UpdateProgress(ClientSurveyHeader header, Guid? customerId)
        {
            UpdateEntityProgress(header, customerId);
        }

        public void UpdateSectionProgress(ClientSurveyAnswer answer)
        {
            UpdateSectionProgress(answer, null);
        }

        public void UpdateSectionProgress(ClientSurveyAnswer answer, Guid? customerId)
        {
            // The template id is read from the answer's loaded question, so answer.question must
            // be populated and SurveyHeaderId must have a value.
            UpdateSectionProgressInternal(answer, answer.SurveyHeaderId.Value, (Guid)answer.question["SurveyTemplateId"], customerId);
        }

        /// <summary>
        /// Runs the progress computation either for one section answer or, when section is null,
        /// for the whole survey. For a section, it writes the results onto that answer and may
        /// recurse to the parent. Ids read from the section that are not Guids become null through
        /// the as-cast.
        /// </summary>
        private SectionProgress UpdateSectionProgressInternal(EntityStub section, Guid surveyHeaderId, Guid surveyTemplateId, Guid? customerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                SectionProgress result;
                var dateTime = DateTime.Now;

                var surveyQuestionId = section?["SurveyQuestionId"] as Guid? ?? null;
                var answerId = section?["Id"] as Guid? ?? null;

                // SQL Server uses a stored procedure and falls back to the context's customer id
                // when none is passed. SQLite runs the base CTE followed by the summary.
                if (_context.IsSqlServer())
                {
                    result = con.ExecuteEntity<SectionProgress>(
                        new DBCommand("Survey_GetSectionProgress", CommandType.StoredProcedure,
                                    new
                                    {
                                        CustomerId = customerId == null ? _context.GetCustomerId() : (Guid)customerId,
                                        TemplateId = surveyTemplateId,
                                        HeaderId = surveyHeaderId,
                                        SectionId = answerId,
                                        ParentSurveyAnswerId = surveyQuestionId,
                                    }));
                }
                else
                {
                    // In the CTE, a Tabbed question whose answer has no child answers gets
                    // IsLeafSection 1. Its descendants inherit that answer id and count depth as
                    // 2, 3 and so on. They are never Answered and carry no Value. They are joined
                    // to the answer with the highest Id for their question.
                    result = con.ExecuteEntity<SectionProgress>(SqliteProgressQueryBase + SqliteProgressQuerySummary, surveyHeaderId, answerId, surveyTemplateId, surveyQuestionId, surveyHeaderId, surveyTemplateId);
                }

                _loggingService.Debug("ClientSurveyRepository", $"Survey update query took {DateTime.Now.Subtract(dateTime).TotalMilliseconds}ms");

                if (section != null)
                {
                    // The scoring percentage is 0 when the maximum is zero, which avoids a
                    // division by zero. Example: 11 of 15 gives 73.33…, and the label formatted in
                    // the current culture reads '11/15 - 73.33%'.
                    var scoringPercentage = result.scoringMaxValue == 0 ? 0 : (result.scoringValue / result.scoringMaxValue) * 100;

                    var scoringTotal = string.Format("{0:#,0.##}/{1:#,0.##} - {2:#,0.##}%", result.scoringValue, result.scoringMaxValue, scoringPercentage);

                    // Captures the old warning before it is overwritten, to decide below whether
                    // the parent needs recalculating. A null warning counts as false.
                    var warningState = (bool?)section["ShowWarning"] ?? false;

                    section["ShowWarning"] = result.warning;
                    // Progress is the percentage of answered to counted questions: 3 of 4 gives
                    // 75, and no counted questions gives 0. Value is overwritten with the
                    // section's scoring total.
                    section["SectionProgress"] = result.questions > 0 ? (result.answered / result.questions) * 100 : 0;
                    section["Value"] = result.scoringValue;
                    section["SectionScoringLabel"] = scoringTotal;

                    // The section must be an Entity at runtime for these casts to succeed. It is
                    // saved only when one of the assignments changed a value.
                    if (((Entity)section).HasChanges)
                    {
                        ((Entity)section).Save();
                    }

                    // Recursion climbs one parent per level. It stops at the first section whose
                    // warning did not change or which has no parent, so higher sections'
                    // percentages are not refreshed on this path. If the parent cannot be loaded,
                    // GetAnswer returns null and the call computes survey-wide totals without
                    // storing them.
                    if (warningState != result.warning && section[ParentSurveyAnswerIdFieldName] != null)
                    {
                        var parentSection = GetAnswer((Guid)section[ParentSurveyAnswerIdFieldName], customerId);
                        UpdateSectionProgressInternal(parentSection, surveyHeaderId, surveyTemplateId, customerId);
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Deletes an answer together with its whole subtree, corrective actions and pictures, all
        /// on one connection.
        /// </summary>
        public void DeleteAnswer(ClientSurveyAnswer answer)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                DeleteAnswerInternal(answer, con);
            }
        }

        /// <summary>
        /// Corrective-action status look-ups from the user query, ordered by SortOrder with __Key
        /// as the tie-breaker.
        /// </summary>
        public EntityCollection GetCAStates()
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = _entityRepository.GetQueryForUser("LookUp")
                    .AndWhere("LookUp", "PrimaryFilter", Compare.Equals, DBParam.ParamWithValue("CorrectiveAction"))
                    .AndWhere("LookUp", "SecondaryFilter", Compare.Equals, DBParam.ParamWithValue("Status"))
                    .OrderBy(DBField.Field("LookUp", "SortOrder"), Order.Asc)
                    .OrderBy(DBField.Field("LookUp", "__Key"), Order.Asc);

                return con.ExecuteEntities(query);
            }
        }

        public void DeleteAnswerChildren(ClientSurveyAnswer answer)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                DeleteAnswerChildren(answer, con);
            }
        }

        /// <summary>
        /// Children go first. The answer itself is then marked deleted and saved on the shared
        /// connection.
        /// </summary>
        private void DeleteAnswerInternal(ClientSurveyAnswer answer, IEntityConnection c)
        {
            DeleteAnswerChildren(answer, c);

            answer.Delete();

            answer.Save(c);
        }

        /// <summary>
        /// Removes everything below an answer but keeps the answer itself. Child answers found
        /// under the Apply filter are each deleted through DeleteAnswerInternal, which recurses.
        /// The answer's own corrective actions and pictures are then removed by SurveyAnswerId.
        /// </summary>
        private void DeleteAnswerChildren(ClientSurveyAnswer answer, IEntityConnection c)
        {
            var subAnswers = c.ExecuteEntities<ClientSurveyAnswer>(_context.Apply(_entityRepository.GetQueryForTable(SurveyAnswerTableName)
                    .Where(SurveyAnswerTableName, ParentSurveyAnswerIdFieldName, Compare.Equals, DBParam.ParamWithValue(answer.Id)), SurveyAnswerTableName));

            foreach (var subAnswer in subAnswers)
            {
                DeleteAnswerInternal(subAnswer, c);
            }

            var deleteCaQuery = DBQuery.DeleteFrom(SurveyCaTableName)
                .WhereField(SurveyCaTableName, "SurveyAnswerId", Compare.Equals, DBParam.ParamWithValue(answer.Id));

            // The delete statements get a __CustomerId condition only when the context requires a
            // customer id.
            if (_context.CustomerIdRequired())
            {
                deleteCaQuery.AndWhere(DBField.Field(SurveyCaTableName, "__CustomerId"), Compare.Equals, DBParam.ParamWithValue(_context.GetCustomerId()));
            }

            c.Execute(deleteCaQuery);

            var deletePicturesQuery = DBQuery.DeleteFrom(SurveyAnswerPictureTableName)
                    .WhereField(SurveyAnswerPictureTableName, "SurveyAnswerId", Compare.Equals, DBParam.ParamWithValue(answer.Id));

            if (_context.CustomerIdRequired())
            {
                deletePicturesQuery.AndWhere(DBField.Field(SurveyAnswerPictureTableName, "__CustomerId"), Compare.Equals, DBParam.ParamWithValue(_context.GetCustomerId()));
            }

            c.Execute(deletePicturesQuery);
        }

        /// <summary>
        /// Returns Published or Draft templates not marked Deleted whose Product starts with
        /// product, ordered by name. A null product makes the pattern '%', which matches every
        /// non-null Product.
        /// </summary>
        public IList<ClientSurveyTemplate> GetTemplates(string product)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectAll(SurveyTemplateTableName)
                                 .From(SurveyTemplateTableName)
                                 .WhereAny(
                                     DBComparison.Compare(DBField.Field(SurveyTemplateTableName, "Status"), Compare.Equals, DBConst.Int32((int)SurveyTemplateStatus.Published)),
                                     DBComparison.Compare(DBField.Field(SurveyTemplateTableName, "Status"), Compare.Equals, DBConst.Int32((int)SurveyTemplateStatus.Draft)))
                                 .AndWhere(DBField.Field(SurveyTemplateTableName, "Deleted"), Compare.Is, DBConst.Null())
                                 .AndWhere(DBField.Field(SurveyTemplateTableName, "Product"), Compare.Like, DBParam.ParamWithValue(product + "%"))
                                 .OrderBy(DBField.Field(SurveyTemplateTableName, "Name"), Order.Asc);

                _context.Apply(query, SurveyTemplateTableName);
                return con.ExecuteEntities<ClientSurveyTemplate>(query);
            }
        }

        /// <summary>
        /// Reads the Thumbnail column of one answer by id, after adding the customer-only filter.
        /// </summary>
        public byte[] GetThumbnail(Guid? answerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectFields("Thumbnail")
                    .From(SurveyAnswerTableName)
                    .Where("Id", Compare.Equals, DBParam.ParamWithValue(answerId));

                _context.ApplyCustomerOnly(query, SurveyAnswerTableName);

                return con.ExecuteScalar<byte[]>(query);
            }
        }

        public byte[] GetAnswerPictureThumbnail(Guid answerPictureId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectFields("Thumbnail")
                    .From(SurveyAnswerPictureTableName)
                    .Where("Id", Compare.Equals, DBParam.ParamWithValue(answerPictureId));

                _context.ApplyCustomerOnly(query, SurveyAnswerPictureTableName);

                return con.ExecuteScalar<byte[]>(query);
            }
        }

        /// <summary>
        /// Reads from ImagesStore by that store row's own Id, whatever the parameter name suggests.
        /// </summary>
        public byte[] GetPictureThumbnail(Guid correctiveActionId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectFields("Thumbnail")
                    .From("ImagesStore")
                    .Where("Id", Compare.Equals, DBParam.ParamWithValue(correctiveActionId));

                _context.ApplyCustomerOnly(query, "ImagesStore");

                return con.ExecuteScalar<byte[]>(query);
            }
        }

        public byte[] GetPicture(Guid? answerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectFields("BinaryValue")
                    .From(SurveyAnswerTableName)
                    .Where("Id", Compare.Equals, DBParam.ParamWithValue(answerId));

                _context.ApplyCustomerOnly(query, SurveyAnswerTableName);

                return con.ExecuteScalar<byte[]>(query);
            }
        }

        public IList<EntityStub> GetListPickerOptions(string tableName, Func<string> nameField, string filterFields, string orderFields, Action<DBSelectQuery> applyFilter, string searchText)
        {
            return GetListPickerOptions(tableName, nameField, filterFields, orderFields, applyFilter, searchText, null);
        }

        public byte[] GetAnswerPicture(Guid answerPictureId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectFields("Picture")
                    .From(SurveyAnswerPictureTableName)
                    .Where("Id", Compare.Equals, DBParam.ParamWithValue(answerPictureId));

                _context.ApplyCustomerOnly(query, SurveyAnswerPictureTableName);

                return con.ExecuteScalar<byte[]>(query);
            }
        }

        public byte[] GetCorrectiveActionPicture(Guid pictureId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectFields("Picture")
                    .From("ImagesStore")
                    .Where("Id", Compare.Equals, DBParam.ParamWithValue(pictureId));

                _context.ApplyCustomerOnly(query, "ImagesStore");

                return con.ExecuteScalar<byte[]>(query);
            }
        }

        /// <summary>
        /// Builds up to 100 Id/Name options from any table. Name is a raw SQL expression supplied
        /// by the nameField delegate, which is called once. Optional search, ordering, a caller
        /// filter and the customer-only filter are then layered on.
        /// </summary>
        public IList<EntityStub> GetListPickerOptions(string tableName, Func<string> nameField, string filterFields, string orderFields, Action<DBSelectQuery> applyFilter, string searchText, Guid? customerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var nameFieldValue = nameField();

                // Rewrites SQLite syntax for SQL Server: "ifnull(Code,'') || ' ' || Name" becomes
                // "isnull(Code,'') + ' ' + Name".
                if (_context.IsSqlServer())
                {
                    nameFieldValue = nameFieldValue.Replace(" || ", " + ").Replace("ifnull(", "isnull(");
                }

                var query = DBQuery.SelectTopN(100)
                    .Field(DBField.Field(tableName, "Id"))
                    .SelectRaw(nameFieldValue).As("Name")
                    .From(tableName);

                // filterFields is a comma list of fields, each optionally written as
                // 'Table.Field'. Search applies only when the list is non-empty and searchText is
                // not blank.
                if (!string.IsNullOrEmpty(filterFields))
                {
                    var filters = filterFields.Split(',');

                    if (!string.IsNullOrWhiteSpace(searchText))
                    {
                        var comparisons = new List<DBComparison>();

                        for (var i = 0; i < filters.Length; i++)
                        {
                            var filter = filters[i];
                            // A dotted entry switches table and field, e.g. 'Site.Name' compares
                            // Site.Name. An entry without a dot uses tableName.
                            var parts = filter.Split('.');
                            var partTable = tableName;

                            if (parts.Length > 1)
                            {
                                partTable = parts[0];
                                filter = parts[1];
                            }

                            if (!string.IsNullOrWhiteSpace(filter))
                            {
                                comparisons.Add(DBComparison.Compare(DBField.Field(partTable, filter), Compare.Like, DBParam.ParamWithValue("%" + searchText + "%")));
                            }
                        }

                        // The LIKE comparisons are combined with WhereAny, so a match in any one
                        // field is enough; 'ab' is searched as '%ab%'.
                        query.WhereAny(comparisons.ToArray());
                    }
                }

                // orderFields must not be null. Entries are separated by commas without
                // surrounding spaces, because a space splits an entry into field and direction:
                // 'Name DESC' sorts descending, while 'Name' or any other second word sorts
                // ascending. Ordering always uses tableName.
                foreach (var field in orderFields.Split(','))
                {
                    var fieldParts = field.Split(' ');

                    if (fieldParts.Length == 1)
                    {
                        query.OrderBy(tableName, fieldParts[0], Order.Asc);
                    }
                    else
                    {
                        query.OrderBy(tableName, fieldParts[0], fieldParts[1].ToUpperInvariant() == "DESC" ? Order.Desc : Order.Asc);
                    }
                }

                // Script handling is switched off before the caller's filter runs. The
                // customer-only filter is added last, after that filter.
                query.IgnoreScript = true;
                applyFilter?.Invoke(query);
                _context.ApplyCustomerOnly(query, tableName, customerId);

                return con.ExecuteEntities<EntityStub>(query).ToList();
            }
        }

        public EntityStub GetOptionEntity(string tableName, Guid id)
        {
            return GetOptionEntity(tableName, id, null);
        }

        public EntityStub GetOptionEntity(string tableName, Guid id, Guid? customerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectAll(tableName)
                    .From(tableName)
                    .Where(DBField.Field(tableName, "Id"), Compare.Equals, DBParam.ParamWithValue(id));

                return con.ExecuteEntity<EntityStub>(_context.ApplyCustomerOnly(query, tableName, customerId));
            }
        }

        /// <summary>
        /// Counts corrective actions from the user query, optionally limited to one header and to
        /// templates whose Product starts with product. The filtered query becomes a subquery named
        /// subq, and its Id rows are counted.
        /// </summary>
        public int GetCorrectiveActoinsCount(Guid? onlyForSurveyHeaderId, bool onlyIncomplete, string product)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = _entityRepository.GetQueryForUser(SurveyCaTableName);

                if (onlyForSurveyHeaderId.HasValue)
                {
                    query.Where(DBField.Field(SurveyCaTableName, "SurveyHeaderId"), Compare.Equals, DBParam.ParamWithValue(onlyForSurveyHeaderId));

                    // onlyIncomplete takes effect only together with a header id, and keeps rows
                    // whose Status is not 'Complete'.
                    if (onlyIncomplete)
                    {
                        query.AndWhere(DBField.Field(SurveyCaTableName, "Status"), Compare.NotEquals, DBParam.ParamWithValue("Complete"));
                    }
                }

                if (!string.IsNullOrEmpty(product))
                {
                    query.InnerJoin(SurveyHeaderTableName).On(DBField.Field(SurveyHeaderTableName, "Id"), Compare.Equals, DBField.Field(SurveyCaTableName, "SurveyHeaderId"));
                    query.InnerJoin(SurveyTemplateTableName).On(DBField.Field(SurveyTemplateTableName, "Id"), Compare.Equals, DBField.Field(SurveyHeaderTableName, "SurveyTemplateId"));
                    query.Where(DBField.Field(SurveyTemplateTableName, "Product"), Compare.Like, DBParam.ParamWithValue(product + "%"));
                    _context.ApplyCustomerOnly(query, SurveyHeaderTableName);
                    _context.ApplyCustomerOnly(query, SurveyTemplateTableName);
                }

                _context.ApplyCustomerOnly(query, SurveyCaTableName);

                query = DBQuery.SelectCount("Id")
                    .From(query.As("subq"));

                return con.ExecuteScalarInt(query);
            }
        }

        /// <summary>
        /// Deletes one answer picture and returns how many pictures its answer still has: 3
        /// pictures with one removed gives 2. It returns 0 both when the picture is not found and
        /// when the last picture was removed.
        /// </summary>
        public int DeleteAnswerPicture(Guid answerPictureId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectFields("Id", "SurveyAnswerId")
                    .From(SurveyAnswerPictureTableName)
                    .Where(DBField.Field(SurveyAnswerPictureTableName, "Id"), Compare.Equals, DBParam.ParamWithValue(answerPictureId));

                // SurveyAnswerId is read with the picture, so the remaining count can still be
                // queried after that row is deleted.
                var picture = con.ExecuteEntity<Entity>(_context.Apply(query, SurveyAnswerPictureTableName));

                if (picture == null)
                {
                    return 0;
                }

                picture.Delete();
                picture.Save(con);

                query = DBQuery.SelectCount("Id").From(SurveyAnswerPictureTableName)
                    .Where(DBField.Field(SurveyAnswerPictureTableName, "SurveyAnswerId"), Compare.Equals,
                        DBParam.ParamWithValue(picture["SurveyAnswerId"]));

                return con.ExecuteScalarInt(_context.ApplyCustomerOnly(query, SurveyAnswerPictureTableName));
            }
        }

        public void DeleteCorrectiveActionPicture(Guid pictureId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectFields("Id")
                    .From("ImagesStore")
                    .Where(DBField.Field("ImagesStore", "Id"), Compare.Equals, DBParam.ParamWithValue(pictureId));

                var picture = con.ExecuteEntity<Entity>(_context.ApplyCustomerOnly(query, "ImagesStore"));

                if (picture == null)
                {
                    return;
                }

                picture.Delete();
                picture.Save(con);
            }
        }

        /// <summary>
        /// Deletes one corrective action, then the ImagesStore rows whose PictureId equals its id.
        /// Nothing happens when the action is not found under the filter.
        /// </summary>
        public void DeleteCorrectiveAction(Guid correctiveActionId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectFields("Id")
                    .From(SurveyCaTableName)
                    .Where(DBField.Field(SurveyCaTableName, "Id"), Compare.Equals, DBParam.ParamWithValue(correctiveActionId));

                var ca = con.ExecuteEntity<Entity>(_context.ApplyCustomerOnly(query, SurveyCaTableName));

                if (ca == null)
                {
                    return;
                }

                ca.Delete();
                ca.Save(con);

                query = DBQuery.SelectFields("Id")
                    .From("ImagesStore")
                    .Where(DBField.Field("ImagesStore", "PictureId"), Compare.Equals, DBParam.ParamWithValue(correctiveActionId));

                var images = con.ExecuteEntities<Entity>(_context.ApplyCustomerOnly(query, "ImagesStore"));

                foreach (var image in images)
                {
                    image.Delete();
                    image.Save(con);
                }
            }
        }

        /// <summary>
        /// Lists an answer's picture rows with metadata only, without the image column. Supervisors
        /// get the customer-only filter; others get Apply.
        /// </summary>
        public IList<ClientSurveyAnswerPicture> GetAnswerPictures(Guid answerId, bool isSupervisor)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query =
                    DBQuery.SelectFields("Id", "SurveyAnswerId", "__UpdateTimestamp", "__InsertTimestamp", "PictureDetails", "ImageTypeId")
                        .From(SurveyAnswerPictureTableName)
                        .Where(DBField.Field(SurveyAnswerPictureTableName, "SurveyAnswerId"), Compare.Equals, DBParam.ParamWithValue(answerId));

                if (isSupervisor)
                {
                    query = _context.ApplyCustomerOnly(query, SurveyAnswerPictureTableName);
                }
                else
                {
                    query = _context.Apply(query, SurveyAnswerPictureTableName);
                }

                return con.ExecuteEntities<ClientSurveyAnswerPicture>(query);
            }
        }

        /// <summary>
        /// Loads a full picture row by id, filtered as in GetAnswerPictures.
        /// </summary>
        public Entity GetAnswerPictureEntity(Guid answerPictureId, bool isSupervisor)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.SelectAll(SurveyAnswerPictureTableName)
                    .From(SurveyAnswerPictureTableName)
                    .Where(DBField.Field(SurveyAnswerPictureTableName, "Id"), Compare.Equals, DBParam.ParamWithValue(answerPictureId));

                if (isSupervisor)
                {
                    _context.ApplyCustomerOnly(query, SurveyAnswerPictureTableName);
                }
                else
                {
                    _context.Apply(query, SurveyAnswerPictureTableName);
                }

                return con.ExecuteEntity<Entity>(query);
            }
        }

        /// <summary>
        /// Returns the number after the last '-' of the header's highest Number, compared as text
        /// in descending order: 'CA-12' gives 12. Without a hyphen, or with a non-numeric tail such
        /// as 'CA-x', the total row count is returned instead.
        /// </summary>
        public int GetCorrectiveActionsCountForHeader(Guid headerId)
        {
            using (var c = _databaseFactory.GetConnection())
            {
                var totalCountQuery = DBQuery.Select(DBAggregate.Count(DBField.Field(SurveyCaTableName, "Id"))).From(SurveyCaTableName);
                totalCountQuery.Where(SurveyCaTableName, "SurveyHeaderId", Compare.Equals, DBParam.ParamWithValue(headerId));
                var totalCount = c.ExecuteScalarInt(totalCountQuery);

                var highestNumberQuery = DBQuery.SelectTopN(1).Select(DBField.Field(SurveyCaTableName, "Number")).From(SurveyCaTableName);
                highestNumberQuery.Where(SurveyCaTableName, "SurveyHeaderId", Compare.Equals, DBParam.ParamWithValue(headerId));
                highestNumberQuery.OrderBy(DBField.Field(SurveyCaTableName, "Number"), Order.Desc);
                var result = c.ExecuteScalar<string>(highestNumberQuery);

                if (!string.IsNullOrWhiteSpace(result) && result.Contains("-"))
                {
                    var index = result.LastIndexOf("-", StringComparison.InvariantCulture);

                    if (index > -1)
                    {
                        var number = -1;
                        if (int.TryParse(result.Substring(index + 1), out number))
                        {
                            return number;
                        }
                    }
                }

                return totalCount;
            }
        }

        /// <summary>
        /// Lists corrective actions with a computed RiskScore, either for one answer or for every
        /// header whose template matches the product.
        /// </summary>
        public IList<ClientSurveyCorrectiveAction> GetCorrectiveActions(Guid? answerId, string product, bool isSupervisor)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = _entityRepository.GetQueryForTable(SurveyCaTableName);

                // RiskScore multiplies the CustomFlag of the Impact look-up by that of the
                // Probability look-up, both matched on Code: 3 × 4 gives 12, and either one
                // missing gives null. When a customer id is required, the form uses top 1 and
                // matches the customer id; the other form uses limit 1.
                if (_context.CustomerIdRequired())
                {
                    query.SelectRaw($"((select top 1 i.CustomFlag from LookUp i where i.PrimaryFilter = 'CorrectiveAction' and i.SecondaryFilter = 'Impact' and i.Code = {SurveyCaTableName}.Impact and i.__CustomerId = '{_context.GetCustomerId()}') * (select top 1 p.CustomFlag from LookUp p where p.PrimaryFilter = 'CorrectiveAction' and p.SecondaryFilter = 'Probability' and p.Code = {SurveyCaTableName}.Probability and p.__CustomerId = '{_context.GetCustomerId()}'))").As("RiskScore");
                }
                else
                {
                    query.SelectRaw($"((select i.CustomFlag from LookUp i where i.PrimaryFilter = 'CorrectiveAction' and i.SecondaryFilter = 'Impact' and i.Code = {SurveyCaTableName}.Impact limit 1) * (select p.CustomFlag from LookUp p where p.PrimaryFilter = 'CorrectiveAction' and p.SecondaryFilter = 'Probability' and p.Code = {SurveyCaTableName}.Probability limit 1))").As("RiskScore");
                }

                // With an answer id, only that answer's non-archived actions are listed. Without
                // one, actions are joined through their header to templates whose Product starts
                // with product.
                if (answerId != null)
                {
                    query.Where(SurveyCaTableName, "SurveyAnswerId", Compare.Equals, DBParam.ParamWithValue(answerId.Value));
                    query.AndWhere(DBField.Field(SurveyCaTableName, "Archived"), Compare.Is, DBConst.Null());
                }
                else
                {
                    query.InnerJoin(SurveyHeaderTableName).On(DBField.Field(SurveyHeaderTableName, "Id"), Compare.Equals, DBField.Field(SurveyCaTableName, "SurveyHeaderId"));
                    query.InnerJoin(SurveyTemplateTableName).On(DBField.Field(SurveyTemplateTableName, "Id"), Compare.Equals, DBField.Field(SurveyHeaderTableName, "SurveyTemplateId"));
                    query.Where(DBField.Field(SurveyTemplateTableName, "Product"), Compare.Like, DBParam.ParamWithValue(product + "%"));

                    if (isSupervisor)
                    {
                        _context.ApplyCustomerOnly(query, SurveyHeaderTableName);
                    }
                    else
                    {
                        _context.Apply(query, SurveyHeaderTableName);
                    }
                }

                if (isSupervisor)
                {
                    _context.ApplyCustomerOnly(query, SurveyCaTableName);
                }
                else
                {
                    _context.Apply(query, SurveyCaTableName);
                }

                return con.ExecuteEntities<ClientSurveyCorrectiveAction>(query);
            }
        }

        /// <summary>
        /// PictureId is matched against the lower-case hyphenated text of the id. The look-up Code
        /// chooses 'Signature' or 'Picture' rows, and the oldest update comes first.
        /// </summary>
        public IList<ClientCorrectiveActionPicture> GetCorrectiveActionPictures(Guid correctiveActionId, bool signature = false)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.Select(DBField.Field("ImagesStore", "Id"), DBField.Field("ImagesStore", "__UpdateTimestamp"))
                    .From("ImagesStore")
                    .InnerJoin("LookUp").On(DBField.Field("ImagesStore", "ImageTypeId"), Compare.Equals, DBField.Field("LookUp", "Id"))
                    .Where("ImagesStore", "PictureId", Compare.Equals, DBParam.ParamWithValue(correctiveActionId.ToString().ToLowerInvariant()))
                    .AndWhere("LookUp", "Code", Compare.Equals, DBParam.ParamWithValue(signature ? "Signature" : "Picture"))
                    .OrderBy(DBField.Field("ImagesStore", "__UpdateTimestamp"), Order.Asc);

                _context.ApplyCustomerOnly(query, "ImagesStore");
                return con.ExecuteEntities<ClientCorrectiveActionPicture>(query);
            }
        }

        public ClientSurveyCorrectiveAction GetCorrectiveAction(Guid id)
        {
            using (var c = _databaseFactory.GetConnection())
            {
                var query = _entityRepository.GetQueryForTable(SurveyCaTableName)
                    .Where(DBField.Field(SurveyCaTableName, "Id"), Compare.Equals, DBParam.ParamWithValue(id));

                return c.ExecuteEntity<ClientSurveyCorrectiveAction>(_context.ApplyCustomerOnly(query, SurveyCaTableName));
            }
        }

        public Models.Survey.SurveyConfig GetSurveyConfig(ClientSurveyTemplate template)
        {
            return GetSurveyConfig(template.Product, template.TemplateConfig, null);
        }

        /// <summary>
        /// Deserializes the template's TemplateConfig JSON, returning null when the column is null.
        /// The template must exist, since it is dereferenced without a check.
        /// </summary>
        public SurveyTemplateConfig GetTemplateConfig(Guid templateId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = _entityRepository.GetQueryForTable(SurveyTemplateTableName)
                    .Where(DBField.Field(SurveyTemplateTableName, "Id"), Compare.Equals, DBParam.ParamWithValue(templateId));

                var template = con.ExecuteEntity<ClientSurveyTemplate>(_context.ApplyCustomerOnly(query, SurveyTemplateTableName));

                return template.TemplateConfig == null ? null : JsonConvert.DeserializeObject<SurveyTemplateConfig>(template.TemplateConfig);
            }
        }

        /// <summary>
        /// From the given answer ids of a header, returns label, number and parent of the answers
        /// that have no corrective action. A null Visible counts as visible. Answers whose ancestor
        /// chain is hidden are then dropped.
        /// </summary>
        public IList<EntityStub> GetMissingCorrectiveActions(Guid headerId, Guid[] answerIds)
        {
            using (var c = _databaseFactory.GetConnection())
            {
                // The left join combined with an IS NULL test on the joined SurveyAnswerId keeps
                // only answers with no matching corrective action. Ids are passed as hyphenated
                // text.
                var query = DBQuery.Select()
                    .Field(DBField.Field(SurveyAnswerTableName, "Label"))
                    .Field(DBField.Field(SurveyAnswerTableName, "QuestionNumber"))
                    .Field(DBField.Field(SurveyAnswerTableName, ParentSurveyAnswerIdFieldName))
                    .From(SurveyAnswerTableName)
                    .LeftJoin(SurveyCaTableName).On(DBField.Field(SurveyAnswerTableName, "Id"), Compare.Equals,
                        DBField.Field(SurveyCaTableName, "SurveyAnswerId"))
                    .Where(DBField.Field(SurveyAnswerTableName, "SurveyHeaderId"), Compare.Equals, DBParam.ParamWithValue(headerId))
                    .AndWhereIn(SurveyAnswerTableName + "." + "Id", answerIds.Select(id => (object)id.ToString("D")).ToArray())
                    .AndWhere(DBField.Field(SurveyCaTableName, "SurveyAnswerId"), Compare.Is, DBConst.Null())
                    .AndWhere(DBFunction.IsNull(DBField.Field(SurveyAnswerTableName, VisibleFieldName), DBConst.Int32(1)), Compare.Equals, DBConst.Int32(1));

                // IsParentVisible runs for each result on the same connection, issuing one query
                // per ancestor level.
                return c.ExecuteEntities<EntityStub>(_context.ApplyCustomerOnly(query, SurveyAnswerTableName)).Where(a => IsParentVisible(c, a)).ToList();
            }
        }

        /// <summary>
        /// Same shape as GetMissingCorrectiveActions, but checks for attached answer pictures.
        /// </summary>
        public IList<EntityStub> GetMissingPictures(Guid headerId, Guid[] answerIds)
        {
            using (var c = _databaseFactory.GetConnection())
            {
                var query = DBQuery.Select()
                    .Field(DBField.Field(SurveyAnswerTableName, "Label"))
                    .Field(DBField.Field(SurveyAnswerTableName, "QuestionNumber"))
                    .Field(DBField.Field(SurveyAnswerTableName, ParentSurveyAnswerIdFieldName))
                    .From(SurveyAnswerTableName)
                    .LeftJoin(SurveyAnswerPictureTableName).On(DBField.Field(SurveyAnswerTableName, "Id"), Compare.Equals,
                        DBField.Field(SurveyAnswerPictureTableName, "SurveyAnswerId"))
                    .Where(DBField.Field(SurveyAnswerTableName, "SurveyHeaderId"), Compare.Equals, DBParam.ParamWithValue(headerId))
                    .AndWhereIn(SurveyAnswerTableName + "." + "Id", answerIds.Select(id => (object)id.ToString("D")).ToArray())
                    .AndWhere(DBField.Field(SurveyAnswerPictureTableName, "SurveyAnswerId"), Compare.Is, DBConst.Null())
                    .AndWhere(DBFunction.IsNull(DBField.Field(SurveyAnswerTableName, VisibleFieldName), DBConst.Int32(1)), Compare.Equals, DBConst.Int32(1));

                return c.ExecuteEntities<EntityStub>(_context.ApplyCustomerOnly(query, SurveyAnswerTableName)).Where(a => IsParentVisible(c, a)).ToList();
            }
        }

        /// <summary>
        /// Walks up the ParentSurveyAnswerId links and returns false at the first ancestor whose
        /// Visible is a boolean false. A parent id that is not a Guid, or a parent row that cannot
        /// be found, ends the walk as visible. A null Visible lets the walk continue upward.
        /// Example: answer → section (Visible true) → repeat (Visible false) returns false after
        /// two lookups.
        /// </summary>
        private static bool IsParentVisible(IEntityConnection c, EntityStub answer)
        {
            Guid parentAnswerId;

            if (answer[ParentSurveyAnswerIdFieldName] is Guid id)
            {
                parentAnswerId = id;
            }
            else
            {
                return true;
            }

            var parentAnswer = c.ExecuteEntity<EntityStub>(
                DBQuery.Select()
                .Field(DBField.Field(SurveyAnswerTableName, VisibleFieldName))
                .Field(DBField.Field(SurveyAnswerTableName, ParentSurveyAnswerIdFieldName))
                .From(SurveyAnswerTableName)
                .Where(DBField.Field(SurveyAnswerTableName, "Id"), Compare.Equals, DBParam.ParamWithValue(parentAnswerId)));

            if (parentAnswer == null)
            {
                return true;
            }

            if (parentAnswer[VisibleFieldName] is bool visible && !visible)
            {
                return false;
            }

            return IsParentVisible(c, parentAnswer);
        }

        /// <summary>
        /// Same id and visibility rules, but returns answers whose Notes is null or empty text.
        /// </summary>
        public IList<EntityStub> GetMissingNotes(Guid headerId, Guid[] answerIds)
        {
            using (var c = _databaseFactory.GetConnection())
            {
                var query = DBQuery.Select()
                    .Field(DBField.Field(SurveyAnswerTableName, "Label"))
                    .Field(DBField.Field(SurveyAnswerTableName, "QuestionNumber"))
                    .Field(DBField.Field(SurveyAnswerTableName, ParentSurveyAnswerIdFieldName))
                    .From(SurveyAnswerTableName)
                    .Where(DBField.Field(SurveyAnswerTableName, "SurveyHeaderId"), Compare.Equals, DBParam.ParamWithValue(headerId))
                    .AndWhereIn(SurveyAnswerTableName + "." + "Id", answerIds.Select(id => (object)id.ToString("D")).ToArray())
                    .AndWhere(DBFunction.IsNull(DBField.Field(SurveyAnswerTableName, VisibleFieldName), DBConst.Int32(1)), Compare.Equals, DBConst.Int32(1))
                    .AndWhereAny(
                        DBComparison.Compare(DBField.Field(SurveyAnswerTableName, "Notes"), Compare.Is, DBConst.Null()),
                        DBComparison.Compare(DBField.Field(SurveyAnswerTableName, "Notes"), Compare.Equals, DBConst.String(string.Empty))
                    );

                return c.ExecuteEntities<EntityStub>(_context.ApplyCustomerOnly(query, SurveyAnswerTableName)).Where(a => IsParentVisible(c, a)).ToList();
            }
        }

        /// <summary>
        /// Here the SQL Server decision comes from the connection's IsSqlServer, not from the
        /// context.
        /// </summary>
        public IList<RepeaterCompletionProgress> GetUnansweredMandatoryRepeaters(Guid headerId, Guid templateId)
        {
            using (var c = _databaseFactory.GetConnection())
            {
                if (c.IsSqlServer)
                {
                    var parameters = new { CustomerId = _context.GetCustomerId(), HeaderId = headerId, TemplateId = templateId };

                    return c.ExecuteEntities<RepeaterCompletionProgress>(new DBCommand("Survey_GetUnansweredMandatoryRepeaters", CommandType.StoredProcedure,
                                parameters));
                }
                else
                {
                    // Header and template ids alternate in three pairs, matching
                    // RepeaterItemsQuery's parameter order.
                    return c.ExecuteEntities<RepeaterCompletionProgress>(RepeaterItemsQuery, headerId, templateId, headerId, templateId, headerId, templateId);
                }
            }
        }

        /// <summary>
        /// Merges the customer's survey settings for a product with the override in the template's
        /// JSON into one SurveyConfig.
        /// </summary>
        public Models.Survey.SurveyConfig GetSurveyConfig(string product, string templateConfigJson, Guid? customerId = null)
        {
            var clientCustomerRepository = _lifetimeScope.Resolve<IClientCustomerRepository>();
            var customer = clientCustomerRepository.GetCustomerConfig(customerId);
            if (!string.IsNullOrEmpty(product))
            {
                product = product.Substring(0, 1);
            }

            Models.SurveyConfig surveyCustomerConfig;

            switch (product)
            {
                case "S":
                    surveyCustomerConfig = customer.Survey.S;
                    break;
                case "I":
                    surveyCustomerConfig = customer.Survey.I;
                    break;
                case "A":
                    surveyCustomerConfig = customer.Survey.A;
                    break;
                default:
                    surveyCustomerConfig = customer.Survey.I;
                    break;
            }

            SurveyTemplateConfig templateConfig = null;
            TemplateSurveyConfigOverride templateOverride = null;

            // Missing JSON, or JSON without a SurveyConfig section, leaves an empty override. Its
            // null members fall through to the customer values or to fixed defaults.
            if (!string.IsNullOrEmpty(templateConfigJson))
            {
                templateConfig = JsonConvert.DeserializeObject<SurveyTemplateConfig>(templateConfigJson);

                if (templateConfig.SurveyConfig != null)
                {
                    templateOverride = templateConfig.SurveyConfig;
                }
            }

            templateOverride = templateOverride ?? new TemplateSurveyConfigOverride();

            // Template values win wherever they are set. EnableAnswerPictures, EnableDelete and
            // EnableSendToServer default to true, and UseBigButtons to false, without consulting
            // the customer. ArchiveOnCompletion and ExportToExcel come only from the customer.
            // AllowCompleteWithUnansweredCompulsoryQuestions is always false. EnableApprovals
            // needs an ApprovalConfig with Enabled set.
            return new Models.Survey.SurveyConfig
            {
                EnableAnswerDetails = templateOverride.EnableAnswerDetails ?? surveyCustomerConfig.EnableAnswerDetails,
                EnableCorrectiveActions = templateOverride.EnableCorrectiveActions ?? surveyCustomerConfig.EnableCorrectiveActions,
                EnableAnswerPictures = templateOverride.EnableAnswerPictures ?? true,
                ArchiveOnCompletion = surveyCustomerConfig.ArchiveOnCompletion,
                ShowSurveyDetails = templateOverride.ShowSurveyDetails ?? surveyCustomerConfig.ShowSurveyDetails,
                AllowCompleteWithUnansweredCompulsoryQuestions = false,
                EnableDelete = templateOverride.EnableDelete ?? true,
                EnableSendToServer = templateOverride.EnableSendToServer ?? true,
                EnableSurveyPictures = templateOverride.EnableSurveyPictures,
                DisableCloning = templateOverride.DisableCloning,
                ExportToExcel = surveyCustomerConfig.ExportToExcel,
                EnableApprovals = templateConfig?.ApprovalConfig != null && templateConfig.ApprovalConfig.Enabled,
                UseBigButtons = templateOverride.UseBigButtons ?? false,
            };
        }

        /// <summary>
        /// Marks the header processed, stores its answer-row count and saves it. It then processes
        /// the answer, picture and corrective-action rows linked by SurveyHeaderId, and starts
        /// synchronizing those four tables. The sync engine comes from the static Bootstrapper
        /// container, not from the injected scope.
        /// </summary>
        public void ProcessSurveyHeader(ClientSurveyHeader header)
        {
            header.Processed(Guid.Empty);

            header["AnswerRecords"] = GetAnsweredRecords(header.Id);

            header.Save();

            _entityRepository.ProcessCollection(header, SurveyAnswerTableName, "SurveyHeaderId");
            _entityRepository.ProcessCollection(header, SurveyAnswerPictureTableName, "SurveyHeaderId");
            _entityRepository.ProcessCollection(header, SurveyCaTableName, "SurveyHeaderId");

            Bootstrapper.Container.Resolve<ISyncEngine>()
                .BeginSynchronize(new[] { SurveyAnswerTableName, SurveyAnswerPictureTableName, SurveyCaTableName, SurveyHeaderTableName, });
        }

        /// <summary>
        /// Counts every SurveyAnswer row of the header, answered or not, with no context filter.
        /// </summary>
        private int GetAnsweredRecords(Guid headerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                return con.ExecuteScalarInt(DBQuery.SelectCount(SurveyAnswerIdColumn).From(SurveyAnswerTableName).Where("SurveyHeaderId", Compare.Equals, DBParam.ParamWithValue(headerId)));
            }
        }

        public void ExportSurveyHeader(ClientSurveyHeader header)
        {
            ExportSurveyHeader(header, null, Guid.Empty);
        }

        /// <summary>
        /// Follows the same sequence as processing but uses Export(exportId) and ExportCollection.
        /// An ExportLog entry is added only when exportLogAction is given, and ExportLog is added
        /// to the synchronized tables. The short overload passes no action and Guid.Empty.
        /// </summary>
        public void ExportSurveyHeader(ClientSurveyHeader header, string exportLogAction, Guid exportId)
        {
            header.Export(exportId);

            header["AnswerRecords"] = GetAnsweredRecords(header.Id);

            header.Save();

            _entityRepository.ExportCollection(header, SurveyAnswerTableName, "SurveyHeaderId", true, false, exportId);
            _entityRepository.ExportCollection(header, SurveyAnswerPictureTableName, "SurveyHeaderId", true, false, exportId);
            _entityRepository.ExportCollection(header, SurveyCaTableName, "SurveyHeaderId", true, false, exportId);

            if (exportLogAction != null)
            {
                _entityRepository.AddExportLogEntry(SurveyHeaderTableName, header.Id, exportLogAction, header.SurveyNumber, exportId);
            }

            Bootstrapper.Container.Resolve<ISyncEngine>()
                            .BeginSynchronize(new[] { SurveyAnswerTableName, SurveyAnswerPictureTableName, SurveyCaTableName, SurveyHeaderTableName, ExportLogTableName, });
        }

        /// <summary>
        /// Deletes dependent rows before the header: corrective actions, pictures and answers, then
        /// the header itself. It then records an ExportLog row with Data 'Deleted' for the header
        /// id.
        /// </summary>
        public void DeleteSurveyHeader(Guid headerId, Guid? userId, string surveyNumber)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                con.Execute(DBQuery.DeleteFrom(SurveyCaTableName).WhereField(SurveyCaTableName, "SurveyHeaderId", Compare.Equals, DBParam.ParamWithValue(headerId)));
                con.Execute(DBQuery.DeleteFrom(SurveyAnswerPictureTableName).WhereField(SurveyAnswerPictureTableName, "SurveyHeaderId", Compare.Equals, DBParam.ParamWithValue(headerId)));
                con.Execute(DBQuery.DeleteFrom(SurveyAnswerTableName).WhereField(SurveyAnswerTableName, "SurveyHeaderId", Compare.Equals, DBParam.ParamWithValue(headerId)));
                con.Execute(DBQuery.DeleteFrom(SurveyHeaderTableName).WhereField(SurveyHeaderTableName, "Id", Compare.Equals, DBParam.ParamWithValue(headerId)));

                // The survey number is cut to its first 128 characters before it is used as __Key.
                if (surveyNumber != null && surveyNumber.Length > 128)
                {
                    surveyNumber = surveyNumber.Substring(0, 128);
                }

                var export = new Entity(ExportLogTableName)
                {
                    UseScriptEngine = false,
                    DisableEvents = true,
                    ["Created"] = DateTimeOffset.Now,
                    ["Data"] = "Deleted",
                    ["TableName"] = SurveyHeaderTableName,
                    ["ObjectId"] = headerId,
                    ["__User"] = userId,
                    ["__Key"] = surveyNumber,
                };

                // The log row is marked processed and given the context values before it is saved.
                // Events and the script engine stay off for it.
                export.Processed(Guid.Empty);

                _context.Apply(export);

                export.Save(con);
            }
        }

        public IList<ClientSurveyAnswer> GetExternalDependants(Guid surveyTemplateId, ClientSurveyAnswer answer)
        {
            return GetExternalDependants(surveyTemplateId, answer, null);
        }

        /// <summary>
        /// Finds the questions whose Configuration refers to this answer's question through
        /// 'DependencyOf=&lt;name&gt;', together with their answers in the same header but in a
        /// different parent scope.
        /// </summary>
        public IList<ClientSurveyAnswer> GetExternalDependants(Guid surveyTemplateId, ClientSurveyAnswer answer, Guid? customerId)
        {
            var joinComparisons = new List<DBComparison>();

            joinComparisons.Add(DBComparison.Compare(DBField.Field(SurveyAnswerTableName, "SurveyQuestionId"), Compare.Equals, DBField.Field(SurveyQuestionTableName, "Id")));
            joinComparisons.Add(DBComparison.Compare(DBField.Field(SurveyAnswerTableName, "SurveyHeaderId"), Compare.Equals, DBParam.ParamWithValue(answer.SurveyHeaderId.Value)));

            // A top-level answer looks for dependants in any nested scope. A nested answer looks
            // for those whose parent differs from its own; top-level ones are included, because a
            // null parent is coalesced before the comparison.
            if (answer.ParentSurveyAnswerId == null)
            {
                joinComparisons.Add(DBComparison.Compare(DBField.Field(SurveyAnswerTableName, ParentSurveyAnswerIdFieldName), Compare.IsNot, DBParam.ParamWithValue(null)));
            }
            else
            {
                joinComparisons.Add(DBComparison.Compare(DBFunction.IsNull(DBField.Field(SurveyAnswerTableName, ParentSurveyAnswerIdFieldName), DBParam.ParamWithValue(Guid.Empty)), Compare.NotEquals, DBParam.ParamWithValue(answer.ParentSurveyAnswerId.Value)));
            }

            // The left join keeps each dependent question even without a matching answer, so rows
            // may have a null answer Id. The name is matched anywhere inside Configuration.
            var query = DBQuery.Select()
                .Field(DBField.Field(SurveyAnswerTableName, "Id"))
                .Field(DBField.Field(SurveyQuestionTableName, "Configuration"))
                .Field(DBField.Field(SurveyQuestionTableName, "Id")).As("SurveyQuestionId")
                .Field(DBField.Field(SurveyAnswerTableName, VisibleFieldName))
                .Field(DBField.Field(SurveyAnswerTableName, ParentSurveyAnswerIdFieldName))
                .Field(DBField.Field(SurveyAnswerTableName, "Value"))
                .Field(DBField.Field(SurveyAnswerTableName, "BinaryValue"))
                .Field(DBField.Field(SurveyAnswerTableName, "Thumbnail"))
                .From(SurveyQuestionTableName)
                .LeftJoin(SurveyAnswerTableName).On(DBComparison.All(joinComparisons.ToArray()))
                .Where(DBField.Field(SurveyQuestionTableName, "SurveyTemplateId"), Compare.Equals, DBParam.ParamWithValue(surveyTemplateId))
                .AndWhere(DBField.Field(SurveyQuestionTableName, "Configuration"), Compare.Like, DBParam.ParamWithValue("%DependencyOf=" + answer.question.Name + "%"));

            query.IgnoreScript = true;

            query = _context.ApplyCustomerOnly(query, SurveyQuestionTableName, customerId);

            query = _context.ApplyCustomerOnly(query, SurveyAnswerTableName, customerId);

            using (var c = _databaseFactory.GetConnection())
            {
                var dependantAnswers = c.ExecuteEntities<ClientSurveyAnswer>(query);
                // Each result has events and the script engine switched off.
                foreach (var dep in dependantAnswers)
                {
                    dep.DisableEvents = true;
                    dep.UseScriptEngine = false;

                    var qid = dep["SurveyQuestionId"];

                    // SurveyQuestionId can come back as text. It is parsed, the property is
                    // cleared, and then it is set to the Guid, so the typed value replaces the
                    // string.
                    if (qid is string && Guid.TryParse(qid.ToString(), out var id))
                    {
                        dep.SurveyQuestionId = null;
                        dep.SurveyQuestionId = id;
                    }
                }

                return dependantAnswers;
            }
        }

        /// <summary>
        /// Loads only the named columns, plus Id when it is not listed, through the customer-only
        /// filter. A found result has events and the script engine switched off.
        /// </summary>
        public ClientSurveyAnswer GetAnswerLight(Guid id, string[] fields, Guid? customerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = DBQuery.Select();
                query.IgnoreScript = true;

                foreach (var field in fields)
                {
                    query.Field(DBField.Field(SurveyAnswerTableName, field));
                }

                if (!fields.Contains("Id"))
                {
                    query.Field(DBField.Field(SurveyAnswerTableName, "Id"));
                }

                query.From(SurveyAnswerTableName).Where(SurveyAnswerTableName, "Id", Compare.Equals, DBParam.ParamWithValue(id));

                var result = con.ExecuteEntity<ClientSurveyAnswer>(_context.ApplyCustomerOnly(query, SurveyAnswerTableName, customerId));

                if (result != null)
                {
                    result.DisableEvents = true;
                    result.UseScriptEngine = false;
                }

                return result;
            }
        }

        /// <summary>
        /// Replaces each {key} placeholder with the matching value's text and reports whether every
        /// placeholder was known. It also returns a __Group taken from a look-up option referenced
        /// by one of the values.
        /// </summary>
        public string ParseExpression(string expression, IDictionary<string, ClientSurveyKeyValue> values, out bool allMatched, out Guid? group)
        {
            Guid? groupFound = null;

            allMatched = false;

            // Keys may contain word characters, digits, commas, dots and hyphens, e.g.
            // {Site.Area-1}.
            var exp = new Regex(@"\{[\w,\d,.,-]+\}");

            // The counter starts at the number of placeholders and drops once for each known key.
            // allMatched is true when it reaches 0. Example: '{Site}-{Area}' with only Site =
            // 'North' gives 'North-' and allMatched false.
            var matches = exp.Matches(expression).Count;

            var result = exp.Replace(expression, m =>
            {
                var key = m.Value.Substring(1, m.Value.Length - 2);

                if (values.ContainsKey(key))
                {
                    matches--;

                    var value = values[key];

                    // group comes from the first known value whose question has a TableName and a
                    // non-null value, whose configuration names a look-up table, and whose value
                    // parses as a Guid; that option row's __Group is used. While this lookup finds
                    // nothing, later placeholders can still supply the group.
                    if (groupFound == null && value.Question.TableName != null && value.Value != null)
                    {
                        var config = ClrObject.FromSurveyQuestionConfig(value.Question.Configuration);
                        var lookUpTable = (string)config["TableName"];

                        if (!string.IsNullOrWhiteSpace(lookUpTable) && Guid.TryParse((string)value.Value, out var optionId))
                        {
                            using (var c = _databaseFactory.GetConnection())
                            {
                                groupFound = c.ExecuteScalar<Guid?>(DBQuery.Select(DBField.Field(lookUpTable, "__Group")).From(lookUpTable).WhereField(lookUpTable, "Id", Compare.Equals, DBParam.ParamWithValue(optionId)));
                            }
                        }
                    }

                    return value.Value?.ToString();
                }
                else
                {
                    // An unknown key evaluates to null, which Regex.Replace inserts as nothing.
                    return null;
                }
            });

            allMatched = matches == 0;
            group = groupFound;
            return result;
        }

        public LookUp GetAutoFillLookup(Guid surveyTemplateId, string autoFillKey)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var p1 = "AutoFillTemplate";
                var p2 = surveyTemplateId.ToString();
                var p3 = autoFillKey;
                return con.ExecuteEntity<LookUp>(new DBCommand("SELECT * FROM LookUp WHERE PrimaryFilter = @p1 and Code = @p2 and Name = @p3", p1, p2, p3));
            }
        }

        /// <summary>
        /// Creates the look-up when it is missing, and leaves everything untouched when an existing
        /// one has CustomFlag 1. Otherwise it writes the JSON and deletes other rows with the same
        /// filter, code and name, so one row per template and key remains.
        /// </summary>
        public void SetAutoFillLookupJson(Guid customerId, Guid surveyTemplateId, string autoFillKey, string json, Guid? group)
        {
            var lookup = GetAutoFillLookup(surveyTemplateId, autoFillKey);
            // A new id is drawn up front. It is used only when a row is created; otherwise the
            // existing row's id replaces it.
            var lookupId = Guid.NewGuid();

            if (lookup == null)
            { 
                var p1 = "AutoFillTemplate";
                var p2 = surveyTemplateId.ToString();
                var p3 = autoFillKey;

                var entity = new Entity("LookUp")
                {
                    ["Id"] = lookupId,
                    ["PrimaryFilter"] = p1,
                    ["Code"] = p2,
                    ["Name"] = p3,
                    ["__CustomerId"] = customerId,
                    ["__Group"] = group,
                    ["CustomFlag"] = 0,
                };

                entity.Save();
            }
            else
            {
                lookupId = lookup.Id;

                if (lookup.CustomFlag == 1)
                {
                    return;
                }
            }

            using (var con = _databaseFactory.GetConnection())
            {
                con.Execute("UPDATE [LookUp] SET [Json] = @p1 WHERE [Id] = @p2", json, lookupId);
                // Duplicates are removed after the update, keeping the row that was just written.
                con.Execute("DELETE FROM [LookUp] WHERE PrimaryFilter = @p1 and Code = @p2 and Name = @p3 AND [Id] <> @p4", "AutoFillTemplate", surveyTemplateId.ToString(), autoFillKey, lookupId);
            }
        }

        /// <summary>
        /// Deletes the header's auto-filled answers, then repeatedly removes answers whose parent
        /// no longer exists in the header. Each pass clears one level. Example: an auto-filled
        /// section with a child and a grandchild takes two deleting passes, and the third pass
        /// counts 0 and stops. At most ten passes run.
        /// </summary>
        public void DeleteAutoFilledSurveyAnswers(Guid surveyHeaderId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                con.Execute("DELETE FROM [SurveyAnswer] WHERE [SurveyHeaderId] = @p1 AND [AutoFilled] = 1", surveyHeaderId);
                for (var i = 0; i < 10; i++)
                {
                    var count = con.ExecuteScalarInt("select count(1) from [SurveyAnswer] where [SurveyHeaderId] = @p1 and [ParentSurveyAnswerId] is not null and [ParentSurveyAnswerId] not in (select [Id] from [SurveyAnswer] where [SurveyHeaderId] = @p1)", surveyHeaderId);
                    if (count == 0)
                    {
                        break;
                    }

                    con.Execute("DELETE FROM [SurveyAnswer] WHERE [SurveyHeaderId] = @p1 and [ParentSurveyAnswerId] is not null and [ParentSurveyAnswerId] not in (select [Id] from [SurveyAnswer] where [SurveyHeaderId] = @p1)", surveyHeaderId);
                }
            }
        }

        /// <summary>
        /// Corrective-action picture types: LookUp rows from the user query with PrimaryFilter
        /// 'PictureType' and SecondaryFilter 'Corrective Action'.
        /// </summary>
        public IList<LookUp> GetCorrectiveActionPictureTypes(Guid customerId)
        {
            using (var con = _databaseFactory.GetConnection())
            {
                var query = _entityRepository.GetQueryForUser("LookUp")
                    .AndWhere("LookUp", "PrimaryFilter", Compare.Equals, DBParam.ParamWithValue("PictureType"))
                    .AndWhere("LookUp", "SecondaryFilter", Compare.Equals, DBParam.ParamWithValue("Corrective Action"));


                return con.ExecuteEntities<LookUp>(query);
            }
        }

        /// <summary>
        /// These columns are stripped from each cloned answer before it is saved, so the copy does
        /// not carry the source's values for them.
        /// </summary>
        private static readonly string[] _surveyAnswerReadOnlyFields = new[]
        {
            "__UpdateTimestamp",
            "__InsertTimestamp",
            "Value_Guid",
            "Value_Decimal",
            "Value_Date",
            "Value_DateTime",
            "Value_DateTimeOffset",
            "Value_Int",
            "Value_Long",
            "Value_Boolean",
        };

        /// <summary>
        /// Copies one repeat item to a new index. Every child of the repeat answer at sourceIndex
        /// goes through CopyAnswer under the same repeat answer, inside ExecuteInTransaction on one
        /// connection. Example: item 0 holds a flagged field, an unflagged field and a Tabbed
        /// section. Copying to index 1 creates the flagged field and the section at index 1, then
        /// the section's flagged children and nested sections under the new section.
        /// </summary>
        public void DuplicateRepeaterItem(Guid userId, Guid repeaterAnswerId, decimal sourceIndex, decimal newIndex)
        {
            using (var c = _databaseFactory.GetConnection())
            {
                c.ExecuteInTransaction(con =>
                {
                    var query = DBQuery.SelectAll(SurveyAnswerTableName)
                        .Field(DBField.Field(SurveyQuestionTableName, "Configuration"))
                        .From(SurveyAnswerTableName)
                        .InnerJoin(SurveyQuestionTableName).On(DBField.Field(SurveyAnswerTableName, "SurveyQuestionId"), Compare.Equals, DBField.Field(SurveyQuestionTableName, "Id"))
                        .Where(DBField.Field(SurveyAnswerTableName, ParentSurveyAnswerIdFieldName), Compare.Equals, DBParam.ParamWithValue(repeaterAnswerId))
                        .AndWhere(DBField.Field(SurveyAnswerTableName, "RepeatableItemIndex"), Compare.Equals, DBParam.ParamWithValue(sourceIndex));

                    var repeaterChildren = con.ExecuteEntities<ClientSurveyAnswer>(query);

                    foreach (var child in repeaterChildren)
                    {
                        CopyAnswer(con, userId, child, repeaterAnswerId, newIndex);
                    }
                });
            }
        }

        /// <summary>
        /// Copies an answer under a new parent and item index, but only for sections, repeats or
        /// answers configured with IncludeInCopy. Sections and repeats then recurse into their
        /// children, and each child keeps its own RepeatableItemIndex.
        /// </summary>
        private void CopyAnswer(IEntityConnection c, Guid userId, ClientSurveyAnswer oldAnswer, Guid parentAnswerId, decimal? targetRepeaterItemIndexId)
        {
            var isSectionOrRepeat = oldAnswer.QuestionTemplate == "Tabbed" || oldAnswer.QuestionTemplate == "Repeat";

            var containsOnCopyConfig = false;

            // IncludeInCopy is compared with 'true' ignoring case. An absent key yields empty
            // text, so that answer is not copied.
            if (!isSectionOrRepeat && ClrObject.FromSurveyQuestionConfig((string)oldAnswer["Configuration"]).GetValueOrDefault("IncludeInCopy", string.Empty).ToLowerInvariant() == "true")
            {
                containsOnCopyConfig = true;
            }

            if (!containsOnCopyConfig && !isSectionOrRepeat)
            {
                return;
            }

            var entity = oldAnswer.Clone(true);

            foreach (var field in _surveyAnswerReadOnlyFields)
            {
                entity.RemoveValue(field);
            }

            // The copy gets the acting user as inserter and updater, a fresh Id, the new parent
            // and index, and current Created and Modified times.
            entity["__UpdateId"] = entity["__InsertId"] = userId;
            entity["Id"] = Guid.NewGuid();
            entity[ParentSurveyAnswerIdFieldName] = parentAnswerId;
            entity["RepeatableItemIndex"] = targetRepeaterItemIndexId;
            entity["Created"] = DateTimeOffset.Now;
            entity["Modified"] = DateTimeOffset.Now;

            entity.Save(c);

            if (!isSectionOrRepeat)
            {
                return;
            }

            // The children of the source answer are read by its old Id and placed under the new
            // copy's Id.
            var query = DBQuery.SelectAll(SurveyAnswerTableName)
                .Field(DBField.Field(SurveyQuestionTableName, "Configuration"))
                .From(SurveyAnswerTableName)
                .InnerJoin(SurveyQuestionTableName).On(DBField.Field(SurveyAnswerTableName, "SurveyQuestionId"), Compare.Equals, DBField.Field(SurveyQuestionTableName, "Id"))
                .Where(DBField.Field(SurveyAnswerTableName, ParentSurveyAnswerIdFieldName), Compare.Equals, DBParam.ParamWithValue(oldAnswer.Id));

            var children = c.ExecuteEntities<ClientSurveyAnswer>(query);

            foreach (var child in children)
            {
                CopyAnswer(c, userId, child, (Guid)entity["Id"], child.RepeatableItemIndex);
            }
        }
    }
}
