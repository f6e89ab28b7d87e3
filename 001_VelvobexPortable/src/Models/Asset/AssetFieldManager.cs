/*
 * Works out which asset fields show, and in what order, in two sections (attributes and
 * engineering), and holds a fixed table of per-field metadata. A static constructor fills the
 * metadata table and the three name arrays once, and every instance reads them. A grouped asset
 * takes the grouped list as it is. Any other asset reads an optional AssetFieldDisplayOrder object
 * from the project's JSON config and merges each section's project list with that section's
 * default list through SetOrder. Attributes is merged before Engineering because the engineering
 * merge checks against the finished attribute list. The static helpers look up a field's index or
 * view data by property name and report which names count as hideable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Velvobex.Portable.Models.Asset
{
    /// <summary>
    /// Each instance holds only the two ordered field lists for one project and asset kind. The
    /// metadata table, the name arrays and every lookup are static and shared by all instances.
    /// </summary>
    public class AssetFieldManager
    {
        /// <summary>
        /// Keyed by property name with the default string comparer, so lookups are case-sensitive.
        /// Each entry carries a position index, and some entries also carry a ViewData dictionary.
        /// FieldIndex, AllFieldNames and DefaultViewData read this table.
        /// </summary>
        private static readonly Dictionary<string, AssetFieldMetaData> MetaData;
        /// <summary>
        /// The fixed attribute list for grouped assets. The constructor copies it into a new list
        /// for each instance, and no project order is ever merged into it.
        /// </summary>
        public static readonly string[] GroupedAssetAttributes;
        /// <summary>
        /// Serves two roles. It is the default order of the attribute section, and it is one of the
        /// two lists that decide which project-supplied names SetOrder keeps and which names
        /// CanBeHidden and HideableFields accept.
        /// </summary>
        private static readonly string[] DefaultAttributeOrder;
        /// <summary>
        /// The default order of the engineering section. It is also the second membership list used
        /// by SetOrder, CanBeHidden and HideableFields.
        /// </summary>
        private static readonly string[] DefaultEngineeringOrder;

        //Takes hideableFields attribute of the AssetFieldDisplayOrder object from 'projectConfig' parameters passed in and the defaultOrder arrays. 
        public AssetFieldManager(string projectConfig, bool isGroupAsset)
        {                      
            // Grouped assets never touch projectConfig, so on this path the config is not parsed
            // and its content has no effect.
            if(isGroupAsset)
            {
                //Manages key/value pair grouped asset attribute fields dynamically.
                //Eg <key: Fuel Type, value: 800>
                Attributes = GroupedAssetAttributes.ToList();
                // Engineering gets an empty array rather than null, so callers can enumerate it
                // without a null check. Being an array, it cannot grow.
                Engineering = Array.Empty<string>();
                return;
            }

            // A null order leads both SetOrder calls below to return the static default arrays
            // unchanged. This happens with a null config, with a config lacking an
            // AssetFieldDisplayOrder token, or with a token whose value is JSON null.
            AssetFieldDisplayOrder order = null;
            if(projectConfig != null)
            {
                // JObject.Parse throws on malformed JSON or when the top level is not an object,
                // so a bad config makes construction fail. SelectToken returns null when the key
                // is absent, and the null-conditional chain then leaves order null. Either array
                // inside the object is also null when the JSON leaves that key out.
                order = JObject.Parse(projectConfig)?.
                        SelectToken("AssetFieldDisplayOrder")?.
                        ToObject<AssetFieldDisplayOrder>();
            }

            // Here alsoCheck is the project's raw Engineering list. A default attribute that the
            // project lists under Engineering, such as Colour, is therefore not appended to
            // Attributes and appears only where the project placed it. When the project gives no
            // Engineering list, alsoCheck is null and SetOrder treats it as empty.
            Attributes = SetOrder(DefaultAttributeOrder, order?.Attributes, order?.Engineering);
            // This call must run after Attributes is set, because the finished Attributes list is
            // the alsoCheck here. Example: project Attributes
            // ["AccessibilityId","Bogus","WorkLoad"] and Engineering ["HeatingOrCooling"].
            // Attributes becomes AccessibilityId, WorkLoad, then DecommissionDate,
            // InspectionTypeId, HealthandSafety and the other defaults. Engineering becomes
            // HeatingOrCooling, MaintenanceRecordsReviewed, SystemResilient, DutyRating and so on,
            // with WorkLoad skipped because Attributes already holds it.
            Engineering = SetOrder(DefaultEngineeringOrder, order?.Engineering, Attributes);
        }
        
        /// <summary>
        /// Merges one section. Project names that appear in either default list come first, in the
        /// project's own order. After them comes every default name of this section that is in
        /// neither the project list nor alsoCheck, appended at the end in default order. A missing
        /// default is appended at the end, not inserted at its default position. For example, a
        /// project list [AccessibilityId] yields AccessibilityId, then DecommissionDate,
        /// InspectionTypeId, HealthandSafety, UoMId and onward.
        /// </summary>
        private IList<string> SetOrder(string[] defaultOrder, string[] projectOrder, IList<string> alsoCheck)
        {
            // With no project list the method returns the static default array itself, not a copy.
            // Seen as IList<string> it is fixed size, so calling Add on it throws
            // NotSupportedException.
            if (projectOrder == null) return defaultOrder;

            // A null alsoCheck is replaced with an empty array so the Contains call in the loop
            // always has a collection to search.
            if (alsoCheck == null) alsoCheck = new string[] { };

            //Get filtered project order list.
            //As the hideable fields only contain names of certain fields - not all - on the asset, we want to make sure that any supported fields in the project order list are present in the correct (default) order as there is the
            //risk that a client's project order will be accidentally edited in the back office/not contain all the correct fields.
            //EG/; If the user has a project order setting of name1, name2, name3 but wants to add in name4 (in the correct order) from the default set, we still need to append the rest of the default order list to
            //whatever exists in their current project order setting. They may not have name5, name6 etc. therein.
            var projOrder = projectOrder.Where(name => DefaultAttributeOrder.Contains(name) || DefaultEngineeringOrder.Contains(name)).ToList();
            
            //Always add the default order to the end of, or replace, the fields that are not contained in the project order.
            foreach (var name in defaultOrder) {
                // The filter above drops unknown names but keeps names from either default list,
                // which is how a project moves a field from one section to the other. The filter
                // neither removes duplicates nor consults alsoCheck. A name the project lists in
                // both sections therefore appears in both, because alsoCheck only suppresses
                // appended defaults. Both Contains calls are linear scans, so cost grows with the
                // default count times the list length.
                if (!projOrder.Contains(name) && !alsoCheck.Contains(name)) projOrder.Add(name);
            }

            // Returns a new List<string>, so unlike the null-order path the result belongs to this
            // instance alone.
            return projOrder;
        }
        /// <summary>
        /// Set once in the constructor and never reassigned. Depending on the path taken, it holds
        /// the shared DefaultAttributeOrder array, a new merged list, or a copy of
        /// GroupedAssetAttributes.
        /// </summary>
        public IList<string> Attributes { get; }
        /// <summary>
        /// Holds the shared DefaultEngineeringOrder array, a new merged list, or an empty array for
        /// grouped assets. For non-grouped assets it never repeats a default it added to
        /// Attributes.
        /// </summary>
        public IList<string> Engineering { get; }

        /// <summary>
        /// Returns the field's fixed position from the metadata table; for example,
        /// FieldIndex("Barcode") gives 6. An unknown name gives -1, so callers must check the
        /// result before using it as an index. A null name makes TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public static int FieldIndex(string propertyName)
        {
            return MetaData.TryGetValue(propertyName, out var metaData)
                ? metaData.Index
                : -1;
        }

        /// <summary>
        /// Builds a fresh array from the table's keys on every call, so changing the result leaves
        /// the table untouched. The table holds 126 names, indexed 0 to 125.
        /// </summary>
        public static string[] AllFieldNames => MetaData.Keys.ToArray();

        /// <summary>
        /// Returns true for any name in either default order list, plus CautionaryNotes, which sits
        /// in neither list. Matching is case-sensitive. Grouped-asset fields that are in neither
        /// list, such as OperationalRisk, EnvironmentalRisk and HealthAndSafetyRisk, return false.
        /// </summary>
        public static bool CanBeHidden(string propertyName) =>
            DefaultAttributeOrder.Contains(propertyName) ||
            DefaultEngineeringOrder.Contains(propertyName) ||
            propertyName == "CautionaryNotes";


        /// <summary>
        /// Lists engineering names first, then attribute names: 46 plus 34, with no name shared
        /// between the two arrays. A new list is built on every call. Unlike CanBeHidden, it leaves
        /// out CautionaryNotes.
        /// </summary>
        public static IList<string> HideableFields => DefaultEngineeringOrder.Concat(DefaultAttributeOrder).ToList();


        /// <summary>
        /// Returns the table's own ViewData dictionary, not a copy, so a change made by one caller
        /// is seen by every later caller. Names not in the table give null. The keys used in this
        /// table are IsAttribute, ListPicker, TranslationKey, YesDisplay and NoDisplay. For
        /// example, HeatingOrCooling maps its yes and no values to Heating and Cooling.
        /// </summary>
        public static Dictionary<string, object> DefaultViewData(string propertyName) =>
            MetaData.TryGetValue(propertyName, out var metaData)
                ? metaData.ViewData
                : null;


        /// <summary>
        /// Shape of the AssetFieldDisplayOrder object in the project config. Newtonsoft fills it
        /// through the public setters and leaves an array null when its key is absent from the
        /// JSON.
        /// </summary>
        internal class AssetFieldDisplayOrder 
        {
            /// <summary>
            /// Names in project order for the attribute section. In the constructor this list is
            /// also the alsoCheck for the engineering merge, through the finished Attributes list.
            /// </summary>
            public string[] Attributes { get; set; }
            /// <summary>
            /// Names in project order for the engineering section. In the constructor this list is
            /// the alsoCheck for the attribute merge, so names listed here are not appended to
            /// Attributes.
            /// </summary>
            public string[] Engineering { get; set; }
        }

        /// <summary>
        /// Runs once, before the first instance is created or any static member is used, so the
        /// table and all three arrays are ready for every member above. If it throws, every later
        /// use of the type fails with TypeInitializationException.
        /// </summary>
        static AssetFieldManager()
        {
            // Index values follow entry order from 0 to 125 with no gaps. Keys must stay unique,
            // since the collection initializer calls Add and a repeated key throws inside this
            // static constructor. Only some entries set ViewData, and each ViewData given here
            // sets IsAttribute to true.
            MetaData = new Dictionary<string, AssetFieldMetaData>
            {
                { "BuildingId", new AssetFieldMetaData { Index = 0 } },
                { "LevelId", new AssetFieldMetaData { Index = 1 } },
                { "LocationType", new AssetFieldMetaData { Index = 2 } },
                { "LocationFreeText", new AssetFieldMetaData { Index = 3 } },
                { "RoomNumber", new AssetFieldMetaData { Index = 4 } },
                { "Description", new AssetFieldMetaData { Index = 5 } },
                { "Barcode", new AssetFieldMetaData { Index = 6 } },
                { "Code", new AssetFieldMetaData { Index = 7 } },
                { "SystemId", new AssetFieldMetaData { Index = 8 } },
                { "SubSystemId", new AssetFieldMetaData { Index = 9 } },
                { "SubSystemTypeId", new AssetFieldMetaData { Index = 10 } },
                { "Manufacturer", new AssetFieldMetaData { Index = 11 } },
                { "ModelName", new AssetFieldMetaData { Index = 12 } },
                { "SerialNumber", new AssetFieldMetaData { Index = 13 } },
                { "Quantity", new AssetFieldMetaData { Index = 14 } },
                { "IsLandlord", new AssetFieldMetaData { Index = 15 } },
                { "InstallationDate", new AssetFieldMetaData { Index = 16 } },
                { "AccessibilityId", new AssetFieldMetaData { Index = 17, ViewData = new Dictionary<string, object>{ { "IsAttribute", true}, {"ListPicker", "Accessibility"} }} },
                { "DutyRating", new AssetFieldMetaData { Index = 18, ViewData = new Dictionary<string, object>{ { "IsAttribute", true},{"TranslationKey", "DutyRatingsLabel" } }} },
                { "ConditionId", new AssetFieldMetaData { Index = 19 } },
                { "CriticalityId", new AssetFieldMetaData { Index = 20 } },
                { "OperationStatusId", new AssetFieldMetaData { Index = 21 } },
                { "PermitsRequiredList", new AssetFieldMetaData { Index = 22 } },
                { "ConditionNotes", new AssetFieldMetaData { Index = 23 } },
                { "FuelTypeId", new AssetFieldMetaData { Index = 24, ViewData = new Dictionary<string, object>{ { "IsAttribute", true}, {"ListPicker", "Fuel Type"} }} },
                { "WorkPressure", new AssetFieldMetaData { Index = 25, ViewData = new Dictionary<string, object>{ { "IsAttribute", true} }} },
                { "WorkLoad", new AssetFieldMetaData { Index = 26, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} } }, 
                { "TotalNoSinglePoleWays", new AssetFieldMetaData { Index = 27, ViewData = new Dictionary<string, object>{{ "IsAttribute", true } }} },
                { "NoSinglePoleWays", new AssetFieldMetaData { Index = 28, ViewData = new Dictionary<string, object>{{ "IsAttribute", true } }} },
                { "PhaseNumber", new AssetFieldMetaData { Index = 29, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "FSA", new AssetFieldMetaData { Index = 30, ViewData = new Dictionary<string, object>{ { "IsAttribute", true },{ "ListPicker", "FSA" } }} },
                { "LiftType", new AssetFieldMetaData { Index = 31,ViewData = new Dictionary<string, object>{ { "IsAttribute", true }, { "ListPicker", "Lift Type"} }} },
                { "UoMId", new AssetFieldMetaData { Index = 32, ViewData = new Dictionary<string, object>{{ "IsAttribute", true },{"ListPicker", "UOM" } }} },
                { "RefrigerantTypeId", new AssetFieldMetaData { Index = 33, ViewData = new Dictionary<string, object>{{ "IsAttribute", true },{ "ListPicker", "Refrigerant"}, { "TranslationKey", "RefrigerantGasLabel" } } } },
                { "WeightVolume", new AssetFieldMetaData { Index = 34, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }, { "TranslationKey", "RefrigerantWeightLabel" }} } },
                { "BatteryType", new AssetFieldMetaData { Index = 35, ViewData = new Dictionary<string, object>{{ "IsAttribute", true },{ "ListPicker", "Battery Type" }} } },
                { "Zones", new AssetFieldMetaData { Index = 36, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} } },
                { "Landings", new AssetFieldMetaData { Index =37, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} } },
                { "Notes", new AssetFieldMetaData { Index = 38 } },
                { "ParentBarCode", new AssetFieldMetaData { Index = 39 } },
                { "MaintenanceRecordsReviewed", new AssetFieldMetaData { Index = 40, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "Validated", new AssetFieldMetaData { Index = 41 } },
                { "HealthandSafety", new AssetFieldMetaData { Index = 42, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} } },
                { "OperationalRisk", new AssetFieldMetaData { Index = 43 } },
                { "HealthAndSafetyRisk", new AssetFieldMetaData { Index = 44 } },
                { "EnvironmentalRisk", new AssetFieldMetaData { Index = 45 } },
                { "ReplacementCost", new AssetFieldMetaData { Index = 46 }} ,
                { "ServiceCost", new AssetFieldMetaData { Index = 47 }} ,
                { "LifeCycleYears", new AssetFieldMetaData { Index = 48 }} ,
                { "WarrantyDate", new AssetFieldMetaData { Index = 49, ViewData = new Dictionary<string, object>{{ "IsAttribute", true }} } },
                { "UnitRatingCapacity", new AssetFieldMetaData { Index = 50, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} } },
                { "BulkFuelTankId", new AssetFieldMetaData { Index = 51, ViewData = new Dictionary<string, object>{{ "IsAttribute", true },{"ListPicker", "FuelTank" }} } }, //NO AssetField_
                { "HeatingOrCooling", new AssetFieldMetaData { Index = 52, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }, { "YesDisplay", "Heating" }, { "NoDisplay", "Cooling" }}} },
                { "SystemResilient", new AssetFieldMetaData { Index = 53, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }}}} , //IncomingAsset/PropertyGrid
                { "Assumed", new AssetFieldMetaData { Index = 54 }} , //IncomingAsset
                { "Latitude", new AssetFieldMetaData { Index = 55, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }}}}, //IncomingAsset
                { "Colour", new AssetFieldMetaData { Index = 56, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} } }, //IncomingAsset added to service
                { "Width", new AssetFieldMetaData { Index = 57, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }}}}, ////IncomingAsset added to service
                { "Height", new AssetFieldMetaData { Index = 58, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }}}},//IncomingAsset added to service
                { "BusinessCriticalityId", new AssetFieldMetaData { Index = 59 }}, //Incoming Asset
                { "OperatingHoursId", new AssetFieldMetaData { Index = 60 }}, //Incoming Asset
                { "EnvironmentId", new AssetFieldMetaData { Index = 61 }}, //Incoming Asset
                { "ReliabilityId", new AssetFieldMetaData { Index = 62 }}, //Incoming Asset
                { "ActionDate", new AssetFieldMetaData { Index = 63, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }}}},
                { "ActionTypeId", new AssetFieldMetaData { Index = 64, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }, { "ListPicker", "Action Type"}}}},
                { "AssetClassId", new AssetFieldMetaData { Index = 65}}, //IncomingAsset
                { "LocationHoursAccessId", new AssetFieldMetaData { Index = 66, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },                
                { "AssetClassQuantity", new AssetFieldMetaData { Index = 67, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "BatteryDetails", new AssetFieldMetaData { Index = 68, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "BatteryDate", new AssetFieldMetaData { Index = 69, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "BatteryQuantity", new AssetFieldMetaData { Index = 70, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "FilterDetails", new AssetFieldMetaData { Index = 71, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "FilterQuantity", new AssetFieldMetaData { Index = 72, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "CapacitorDetails", new AssetFieldMetaData { Index = 73, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "CapacitorQuantity", new AssetFieldMetaData { Index = 74, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "BeltsDetails", new AssetFieldMetaData { Index = 75, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "BeltsQuantity", new AssetFieldMetaData { Index = 76, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "LifeCycleStartTypeId", new AssetFieldMetaData { Index = 77, ViewData = new Dictionary<string, object>{{ "IsAttribute", true }, { "ListPicker", "AssetLifeCycleStart" }, { "TranslationKey", "LifecycleStartTypeLabel" }}}},
                { "InspectionTypeId", new AssetFieldMetaData { Index = 78, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }, { "ListPicker", "AssetInspectionType" }} }},
                { "AssetSizeId", new AssetFieldMetaData { Index = 79, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }, { "ListPicker", "AssetSizing" }} }},
                { "AirFlowRating", new AssetFieldMetaData { Index = 80, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "CompressorQuantity", new AssetFieldMetaData { Index = 81, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "FanQuantity", new AssetFieldMetaData { Index = 82, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "GasFlowRating", new AssetFieldMetaData { Index = 83, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "KVARating", new AssetFieldMetaData { Index = 84, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "KWRatingElectrical", new AssetFieldMetaData { Index = 85, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "KWRatingCooling", new AssetFieldMetaData { Index = 86, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "KWRatingHeating", new AssetFieldMetaData { Index = 87, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "PressureRating", new AssetFieldMetaData { Index = 88, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "PressureVolume", new AssetFieldMetaData { Index = 89, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "WaterFlowRating", new AssetFieldMetaData { Index = 90, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "IOQuantity", new AssetFieldMetaData { Index = 91, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "Length", new AssetFieldMetaData { Index = 92, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "InstallationSystemTypeId", new AssetFieldMetaData { Index = 93, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }, { "ListPicker", "InstallationSystemType" } }} },
                { "InstallationSystemLocalName", new AssetFieldMetaData { Index = 94, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "LastServiceDate", new AssetFieldMetaData { Index = 95, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "AccessEquipment", new AssetFieldMetaData { Index = 96, ViewData = new Dictionary<string, object>{ { "IsAttribute", true },{"ListPicker", "Access Equipment"} }} },
                { "AccessMaintained", new AssetFieldMetaData { Index = 97, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }, { "ListPicker", "Access Maintained"}}} },
                { "GasType", new AssetFieldMetaData { Index = 98, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "GroupName", new AssetFieldMetaData { Index = 99, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "EnergyEfficiencyRating", new AssetFieldMetaData { Index = 100, ViewData = new Dictionary<string, object>{ { "IsAttribute", true },{ "ListPicker", "Energy Efficiency Rating"}}} },
                { "AssetPhoto", new AssetFieldMetaData { Index = 101, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }}}},
                { "ReplacementUpliftId", new AssetFieldMetaData { Index = 102, ViewData = new Dictionary<string, object>{ { "IsAttribute", true },{ "ListPicker", "ReplacementCostUplift"}}}},
                { "WarrantyTypeId", new AssetFieldMetaData { Index = 103, ViewData = new Dictionary<string, object>{ { "IsAttribute", true },{ "ListPicker", "WarrantyType"}}}},
                { "PhaseTypeId", new AssetFieldMetaData { Index = 104, ViewData = new Dictionary<string, object>{ { "IsAttribute", true },{ "ListPicker", "PhaseType"}}}},
                { "CLookup1Id", new AssetFieldMetaData { Index = 105, ViewData = new Dictionary<string, object>{ { "IsAttribute", true },{ "ListPicker", "Lookup 1"}}}},
                { "CNumber1", new AssetFieldMetaData { Index = 106, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "CText1", new AssetFieldMetaData { Index = 107, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "CLookup2Id", new AssetFieldMetaData { Index = 108, ViewData = new Dictionary<string, object>{ { "IsAttribute", true },{ "ListPicker", "Lookup 2"}}} },
                { "CNumber2", new AssetFieldMetaData { Index = 109, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "CText2", new AssetFieldMetaData { Index = 110, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "CLookup3Id", new AssetFieldMetaData { Index = 111, ViewData = new Dictionary<string, object>{ { "IsAttribute", true },{ "ListPicker", "Lookup 3"}}} },
                { "CNumber3", new AssetFieldMetaData { Index = 112, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "CText3", new AssetFieldMetaData { Index = 113, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "CLookup4Id", new AssetFieldMetaData { Index = 114, ViewData = new Dictionary<string, object>{ { "IsAttribute", true },{ "ListPicker", "Lookup 4"}}} },
                { "CNumber4", new AssetFieldMetaData { Index = 115, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "CText4", new AssetFieldMetaData { Index = 116, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} }},
                { "CLookup5Id", new AssetFieldMetaData { Index = 117, ViewData = new Dictionary<string, object>{ { "IsAttribute", true },{ "ListPicker", "Lookup 5"}}} },
                { "CNumber5", new AssetFieldMetaData { Index = 118, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} } },
                { "CText5", new AssetFieldMetaData { Index = 119, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "LocationName", new AssetFieldMetaData { Index = 120, ViewData = new Dictionary<string, object>{ { "IsAttribute", true }} } },
                { "BlockName", new AssetFieldMetaData { Index = 121, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "WarrantyStartDate", new AssetFieldMetaData { Index = 122, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "WarrantyContractReference", new AssetFieldMetaData { Index = 123, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } }} },
                { "CautionaryNotes", new AssetFieldMetaData { Index = 124 } },
                { "DecommissionDate", new AssetFieldMetaData { Index = 125, ViewData = new Dictionary<string, object>{ { "IsAttribute", true } } }},
            };

            //Array order keys. Used to generate asset fields (editable attributes on an asset) where value are added as attributes and where is in engineering part of the asset.

            //Here, for each array, the names should be kept in the order that they appear on a default ASSET. The order of these arrays will influence the 
            //order that fields appear on the asset. For example, the first string in GroupedAssetAttributes will be the first property that shows on a grouped asset.
            GroupedAssetAttributes = new string[] { 
                "WarrantyTypeId",
                "AccessibilityId",
                "HealthandSafety",
                "HealthAndSafetyRisk",
                "OperationalRisk",
                "EnvironmentalRisk",
                "CText1",
                "CText2",
                "CText3",
                "CText4",
                "CText5",
                "CNumber1",
                "CNumber2",
                "CNumber3",
                "CNumber4",
                "CNumber5",
                "CLookup1Id",
                "CLookup2Id",
                "CLookup3Id",
                "CLookup4Id",
                "CLookup5Id"
            };

            // Lists attribute names in display order when a project gives no list, and also the
            // order in which SetOrder appends missing defaults. Each name here has a metadata
            // entry. Here the lookup fields come before the number and text fields, while the
            // grouped list puts the text fields first.
            DefaultAttributeOrder = new string[]
            {
                "DecommissionDate",
                "InspectionTypeId",
                "AccessibilityId",
                "HealthandSafety",
                "UoMId",
                "LifeCycleStartTypeId",
                "AssetSizeId",
                "WarrantyTypeId",
                "WarrantyStartDate",
                "WarrantyDate",
                "WarrantyContractReference", 
                "ActionTypeId",
                "ActionDate",
                "Zones",
                "Landings",
                "Colour",
                "Width", 
                "Height",
                "Length",
                "CLookup1Id",
                "CLookup2Id",
                "CLookup3Id",
                "CLookup4Id",
                "CLookup5Id",
                "CNumber1",
                "CNumber2",
                "CNumber3",
                "CNumber4",
                "CNumber5",
                "CText1",
                "CText2",
                "CText3",
                "CText4",
                "CText5"
            };
            
            // Lists engineering names in default display order and in SetOrder's append order. No
            // name here also appears in DefaultAttributeOrder. With project lists present, a name
            // added to both arrays would be appended to Attributes and then skipped in Engineering
            // through alsoCheck. Without project lists, it would show in both sections.
            DefaultEngineeringOrder = new string[] {
                "MaintenanceRecordsReviewed",
                "HeatingOrCooling",
                "SystemResilient",
                "WorkLoad",
                "DutyRating",
                "UnitRatingCapacity",
                "TotalNoSinglePoleWays",
                "NoSinglePoleWays",
                "PhaseNumber",
                "PhaseTypeId",
                "WorkPressure",
                "RefrigerantTypeId",
                "WeightVolume",
                "FuelTypeId",
                "FSA",
                "LiftType",
                "BulkFuelTankId",
                "BatteryType",
                "BatteryDetails",
                "BatteryDate",
                "BatteryQuantity",
                "FilterDetails",
                "FilterQuantity",
                "CapacitorDetails",
                "CapacitorQuantity",
                "BeltsDetails",
                "BeltsQuantity",
                "AirFlowRating",
                "CompressorQuantity",
                "FanQuantity",
                "GasFlowRating",
                "KVARating",
                "KWRatingElectrical",
                "KWRatingCooling",
                "KWRatingHeating",
                "PressureRating",
                "PressureVolume",
                "WaterFlowRating",
                "IOQuantity",
                "InstallationSystemTypeId",
                "InstallationSystemLocalName",
                "AccessEquipment",
                "AccessMaintained",
                "GasType",
                "GroupName",
                "EnergyEfficiencyRating"
            };
        }
    }
}
