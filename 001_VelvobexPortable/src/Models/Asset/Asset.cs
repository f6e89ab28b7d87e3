/*
 * Holds one asset record as a flat set of auto-properties with no behaviour or validation, so each
 * value is whatever was last assigned. Many attributes appear twice, as a nullable Guid id and a
 * separate name string, and nothing in the class keeps the two consistent. Non-nullable value-type
 * properties (Id, ProjectId, BuildingId, Quantity, IsGroupAsset, Assumed, Deleted) read
 * Guid.Empty, 0 or false when unset, while the nullable ones read null.
 */
using System;
using System.Collections.Generic;
using Velvobex.Portable.Models.Asset;
namespace Velvobex.Portable.Models.Asset
{
    public class Asset
    {
        public Guid Id { get; set; }

        public string __Key { get; set; }

        public string Status { get; set; }

        /// <summary>
        /// Three-state flag, so code reading it has to treat null separately from false, for
        /// example with IsCritical == true or GetValueOrDefault().
        /// </summary>
        public bool? IsCritical { get; set; }

        public DateTimeOffset? DecommissionDate {get; set;}

        /// <summary>
        /// The initializer assigns Guid.Empty, which is the value a Guid property gets by default
        /// anyway. An unset ProjectId therefore cannot be told apart from one explicitly set to
        /// Guid.Empty.
        /// </summary>
        public Guid ProjectId { get; set; } = Guid.Empty;

        public bool IsGroupAsset { get; set; }

        public bool Assumed { get; set; }
        
        public string CompulsoryFlags { get; set; }

        public string DataSource { get; set; }

        public DateTimeOffset? AssetCreated { get; set; }

        /// <summary>
        /// Deleted and DeletedBy are set independently. Nothing here fills DeletedBy when Deleted
        /// becomes true, or clears it when Deleted goes back to false.
        /// </summary>
        public bool Deleted { get; set; }

        public string DeletedBy { get; set; }

        public Guid? __User { get; set; }

        public string EngineerName { get; set; }

        public Guid? __Processed { get; set; }

        public DateTimeOffset? __ProcessedDate { get; set; }

        /// <summary>
        /// The area, building and level names are not looked up from their ids here. After changing
        /// an id, the matching name must be set as well, or it keeps describing the old location.
        /// </summary>
        public Guid? AreaId {get; set;}
        
        public string AreaName { get; set; }
        
        /// <summary>
        /// Unlike AreaId and LevelId, this id is not nullable, so an asset always carries a
        /// building value, and that value is Guid.Empty when none was assigned.
        /// </summary>
        public Guid BuildingId { get; set; }

        public string BuildingName { get; set; }
        
        public Guid? LevelId { get; set; }

        public string LevelName { get; set; }
        
        public string BlockName { get; set; }

        public string LocationType { get; set; }

        public string LocationFreeText { get; set; }
        
        public string RoomNumber { get; set; }
        
        public string LocationName { get; set; }

        public string Description { get; set; }

        public string Barcode { get; set; }

        /// <summary>
        /// The parent is stored both as this barcode string and as ParentAssetId. The two are
        /// separate values and can disagree.
        /// </summary>
        public string ParentBarCode { get; set; }

        public Guid? ParentAssetId { get; set; }

        public string Code { get; set; }

        public Guid? SystemId { get; set; }

        public string SystemName { get; set; }

        public Guid? SubSystemId { get; set; }

        public string SubSystemName { get; set; }

        public Guid? SubSystemTypeId { get; set; }
        public string SubSystemTypeName { get; set; }

        public bool? Validated {get; set;}
        
        public string Manufacturer {get;set;}

        public string Model {get;set;}

        public string SerialNumber {get;set;}

        /// <summary>
        /// Plain int, so an unset quantity reads 0. AssetClassQuantity and the part quantities
        /// further down are int? and read null when unset.
        /// </summary>
        public int Quantity { get; set; }

        public bool? IsLandlord { get; set; }

        public DateTimeOffset? InstallationDate {get; set;}

        public DateTimeOffset? SurveyDate { get; set; }

        public Guid? ConditionId { get; set; }

        public Guid? CriticalityId { get; set; }

        public Guid? OperationStatusId { get; set; }

        public string ConditionName { get; set; }

        public string CriticalityName { get; set; }

        public string OperationStatusName { get; set; }

        public string PermitsRequired { get; set; }

        public string ConditionNotes { get; set; }

        public decimal? EnvironmentalRisk { get; set; }

        public decimal? HealthAndSafetyRisk { get; set; }

        public decimal? OperationalRisk { get; set; }

        public Guid? AccessEquipment { get; set; }

        public Guid? AccessibilityId { get; set; }

        public Guid? AccessMaintained { get; set; }

        public Guid? BatteryType { get; set; }

        public Guid? EnergyEfficiencyRating { get; set; }

        public Guid? FSA { get; set; }

        public Guid? FuelTypeId { get; set; }

        public string DutyRating { get; set; }

        public string Colour { get; set; }

        public string GasType { get; set; }

        public string GroupName { get; set; }

        public decimal? Height { get; set; }

        public decimal? Landings { get; set; }

        public decimal? LifeCycleYears { get; set; }

        public Guid? LiftType { get; set; }

        public decimal? NoSinglePoleWays { get; set; }
        public decimal? TotalNoSinglePoleWays { get; set; }

        public string PhaseNumber { get; set; }

        public Guid? PhaseTypeId { get; set; }
        public Guid? RefrigerantTypeId { get; set; }

        public decimal? ServiceCost { get; set; }

        public decimal? ReplacementCost { get; set; }

        public Guid? ReplacementUpliftId { get; set; }

        public Guid? UoMId { get; set; }
        
        public DateTimeOffset? WarrantyDate {get; set;}

        /// <summary>
        /// WarrantyStartDate is a DateTime but WarrantyDate is a DateTimeOffset. Comparing them
        /// converts the DateTime implicitly, which applies the local offset unless its Kind is Utc.
        /// </summary>
        public DateTime? WarrantyStartDate {get; set;}

        public string WarrantyContractReference {get; set;}

        public decimal? WeightVolume { get; set; }

        public decimal? Width { get; set; }

        public decimal? WorkLoad { get; set; }

        public decimal? WorkPressure { get; set; }

        public decimal? Zones { get; set; }

        public Guid? BusinessCriticalityId { get; set; }

        public Guid? OperatingHoursId { get; set; }

        public Guid? EnvironmentId { get; set; }

        public Guid? ReliabilityId { get; set; }
        public string Notes { get; set; }

        public string CautionaryNotes { get; set; }

        /// <summary>
        /// No initializer, so Pictures is null until assigned, and callers that iterate or add to
        /// it must create or check the list first.
        /// </summary>
        public IList<Guid> Pictures {get; set;}

        public bool? IsQaReady {get; set;}
        
        public bool? HealthandSafety {get; set;}
        
        public string UnitRatingCapacity {get; set;}
        
        public Guid? BulkFuelTankId {get; set;}
        
        public bool? HeatingOrCooling {get; set;}
        
        public bool? SystemResilient {get; set;}
        
        /// <summary>
        /// Latitude and Longitude are decimal? with no range check, so any value is accepted,
        /// including ones outside plus or minus 90 and 180.
        /// </summary>
        public decimal? Latitude {get; set;}
        
        public decimal? Longitude {get; set;}

        public DateTime? ActionDate { get; set; }

        public Guid? ActionTypeId { get; set; }

        public Guid? AssetClassId { get; set; }

        public bool? MaintenanceRecordsReviewed { get; set; }

        public Guid? LocationHoursAccessId { get; set; }        

        public int? AssetClassQuantity { get; set; }       

        public string BatteryDetails { get; set; }

        public DateTime? BatteryDate { get; set; }

        public int? BatteryQuantity { get; set; }

        public string FilterDetails { get; set; }

        public int? FilterQuantity { get; set; }

        public string CapacitorDetails { get; set; }

        public int? CapacitorQuantity { get; set; }

        public string BeltsDetails { get; set; }

        public int? BeltsQuantity { get; set; }

        public Guid? LifeCycleStartTypeId { get; set; }

        public Guid? InspectionTypeId { get; set; }

        public Guid? AssetSizeId { get; set; }

        public decimal? AirFlowRating { get; set; }
        public int? CompressorQuantity { get; set; }
        public int? FanQuantity { get; set; }
        public decimal? GasFlowRating { get; set; }
        public decimal? KVARating { get; set; }
        public decimal? KWRatingElectrical { get; set; }
        public decimal? KWRatingCooling { get; set; }
        public decimal? KWRatingHeating { get; set; }
        public decimal? PressureRating { get; set; }
        public decimal? PressureVolume { get; set; }
        public decimal? WaterFlowRating { get; set; }
        public decimal? IOQuantity { get; set; }

        public Guid? WarrantyTypeId { get; set; }
        public decimal? Length { get; set; }

        public Guid? InstallationSystemTypeId { get; set; }

        public string InstallationSystemLocalName { get; set; }

        public DateTime? LastServiceDate { get; set; }

        /// <summary>
        /// The CLookup, CNumber and CText groups are five numbered slots each, typed Guid?,
        /// decimal? and string. They are separate properties rather than a collection, so code that
        /// touches all of them has to name each one.
        /// </summary>
        public Guid? CLookup1Id { get; set; }

        public Guid? CLookup2Id { get; set; }

        public Guid? CLookup3Id { get; set; }

        public Guid? CLookup4Id { get; set; }

        public Guid? CLookup5Id { get; set; }        

        public decimal? CNumber1 { get; set; }

        public decimal? CNumber2 { get; set; }

        public decimal? CNumber3 { get; set; }

        public decimal? CNumber4 { get; set; }

        public decimal? CNumber5 { get; set; }

        public string CText1 { get; set; }

        public string CText2 { get; set; }

        public string CText3 { get; set; }

        public string CText4 { get; set; }

        public string CText5 { get; set; }

        public string AuthorisationComment { get; set; }
        public string OutstandingAuthorisationRoleName { get; set; }
    }
}
