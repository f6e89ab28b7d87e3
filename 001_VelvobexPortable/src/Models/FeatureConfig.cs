/*
 * Holds feature switches as one object tree that Customer stores as JSON through Json.NET.
 * FeatureConfig owns nested ServiceMasterConfig, TimexConfig, SyncIntervalConfig and
 * ProductSurveyConfig settings, and each of these is created by a property initialiser, so a
 * freshly constructed config never has them null. ToJson and FromJson are the conversion points,
 * and FromJson turns null or empty input into a default config.
 */
using Newtonsoft.Json;

namespace Velvobex.Portable.Models
{
    public class FeatureConfig
    {
        public string PictureSize { get; set; }
        public bool InsightEnabled { get; set; }
        public bool WorkorderEnabled { get; set; }
        public bool AssetEnabled { get; set; }
        public bool AssetMaintenanceEnabled { get; set; }
        public bool AssetAuthorisation { get; set; }
        /// <summary>
        /// This is an array with no initialiser, so it stays null unless the JSON supplies it.
        /// </summary>
        public string[] AssetGroupedAssetOptionalFields { get; set; }
        public string AssetDefaultGroupedAssetValidationFlags { get; set; }
        /// <summary>
        /// Initialised here so that reads such as SyncInterval.I need no null check on a new
        /// config. When Json.NET deserialises, keys missing from the JSON leave these defaults in
        /// place, but an explicit null replaces them.
        /// </summary>
        public SyncIntervalConfig SyncInterval { get; set; } = new SyncIntervalConfig();
        public ProductSurveyConfig Survey { get; set; } = new ProductSurveyConfig();
        public ServiceMasterConfig ServiceMaster { get; set; } = new ServiceMasterConfig();
        public bool IvrEnabled { get; set; }
        public bool TimexEnabled { get; set; }
        public bool BookingsEnabled { get; set; }
        public bool AssetFabricSurveyEnabled { get; set; }
        public bool AssetLocationEditEnabled { get; set; }
        public bool AssetBuildingSurveyEnabled { get; set; }
        public bool AssetQaEnabled { get; set; }
        public string HiddenFields { get; set; }
        public string DisplayedFields { get; set; }
        public bool DataImportEnabled { get; set; }
        /// <summary>
        /// Nullable, so JSON that lacks this key or holds null leaves it null rather than false.
        /// </summary>
        public bool? EnableKeepLoggedIn { get; set; }
        public bool Enable2FA { get; set; }

        /// <summary>
        /// After how many days since the last sync time should a warning message be displayed.
        /// </summary>
        public int? WarnIfNotSyncedAfterDays { get; set; }

        public TimexConfig Timex { get; set; } = new TimexConfig();

        public string ToJson()
        {
            // Serialises every public property, including the nested configs, with indentation, so
            // the stored text spans several lines.
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        public static FeatureConfig FromJson(string json)
        {
            // A null string, which JsonConvert would reject, and an empty string both give a new
            // config with default values.
            return string.IsNullOrEmpty(json) ? new FeatureConfig() : JsonConvert.DeserializeObject<FeatureConfig>(json);
        }
    }

    /// <summary>
    /// Switches for service work options. Every bool defaults to false, and SelfDeliver is nullable
    /// so that an unset value can be told apart from false.
    /// </summary>
    public class ServiceMasterConfig
    {
        public bool EnableStartingMultipleWorkOrders { get; set; }
        public bool EnableSimpleTimeRecordEntry { get; set; }
        public bool PrefixAssetWithBuildingCode { get; set; }
        public string CustomNewWorkOrderView { get; set; }
        public bool Expenses { get; set; }
        public bool ExpensesPictureMandatory { get; set; }
        public bool StockIssue { get; set; }
        public bool StockAudit { get; set; }
        public bool Surveys { get; set; }
        public bool AssignTasks { get; set; }
        public bool UnassignTasks { get; set; }
        public bool RequestTasks { get; set; }
        public bool AbortTasks { get; set; }
        public bool? SelfDeliver { get; set; }

        /// <summary>
        /// Restrict job abort to authorised roles.
        /// </summary>
        public bool AbortTasksRoleBased { get; set; }
        public bool TimeRecordEdit { get; set; }
        public bool TimeRecordMandatory { get; set; }
        public bool TimeRecordAssignment { get; set; }
        public bool TimeRecordTravelTo { get; set; }
        public bool TimeRecordArrived { get; set; }
        public bool TimeRecordContained { get; set; }
        public bool PowrAndSswMandatory { get; set; }
        public bool RemedialTasks { get; set; }
        public bool RemedialsCheck { get; set; }

        /// <summary>
        /// Whether users can create additional work requests
        /// </summary>
        public bool AdhocTasks { get; set; }
        public bool PictureWithNotes { get; set; }
        public bool PictureAnnotation { get; set; }
        public bool SignoffQ1Mandatory { get; set; }
        public bool SignoffQ2Mandatory { get; set; }
        public bool SignoffQ3Mandatory { get; set; }
        public bool EngineerSignatureMandatory { get; set; }
        public bool CustomerSignatureMandatory { get; set; }
        public bool CustomerSignatureNameMandatory { get; set; }
        public bool NotesMandatory { get; set; }
        public bool EnableSurveyCompletion { get; set; }
        public bool DiaryPlanner { get; set; }
        public bool DeviceTracker { get; set; }
    }

    /// <summary>
    /// Options for timesheets and expenses, all false unless set.
    /// </summary>
    public class TimexConfig
    {
        public bool ProjectMandatory { get; set; }
        public bool PictureMandatory { get; set; }
        public bool ExpenseMileage { get; set; }
        public bool LockedStartStopTime { get; set; }
        public bool WebTimeSheets { get; set; }
        public bool WebExpenses { get; set; }
    }

    /// <summary>
    /// Four nullable ints with no defaults, so each is null until set.
    /// </summary>
    public class SyncIntervalConfig
    {
        public int? I { get; set; }
        public int? A { get; set; }
        public int? S { get; set; }
        public int? X { get; set; }
    }

    /// <summary>
    /// Each of the three SurveyConfig values is created up front, so a new instance has all three
    /// non-null.
    /// </summary>
    public class ProductSurveyConfig
    {
        public SurveyConfig I { get; set; } = new SurveyConfig();
        public SurveyConfig S { get; set; } = new SurveyConfig();
        public SurveyConfig A { get; set; } = new SurveyConfig();
    }

    /// <summary>
    /// Survey options, all false unless set.
    /// </summary>
    public class SurveyConfig
    {
        public bool EnableAnswerDetails { get; set; }
        public bool ArchiveOnCompletion { get; set; }
        public bool ShowSurveyDetails { get; set; }
        public bool EnableCorrectiveActions { get; set; }
        public bool DesignerEnabled { get; set; }
        public bool WebSurveyEnabled { get; set; }
        public bool RestrictSurveyCreation { get; set; }
        public bool BuildingReferenceRequired { get; set; }
        public bool ExportToExcel { get; set; }
    }
}
