/*
 * Holds the optional extras of a dashboard item's data configuration as one mutable record of
 * nullable settings. The settings cover filters, sorting, drill state, conditional formatting,
 * exploration, pivot, hint, geo-layer, reference-line and totals settings. System.Text.Json maps
 * most properties to fixed JSON keys and leaves out the ones that are null. A few properties are
 * marked JsonIgnore and exist only in memory. Every property reads and writes its own private
 * backing field. The private copy constructor copies those fields one by one, so `with`
 * expressions produce shallow copies that share every list and dictionary with the source.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ConditionalFormat;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ReferenceLine;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Database.Models.DashboardItem
{
    /// <summary>
    /// Being a record, equality compares each backing field with its default comparer. For the List
    /// and Dictionary fields that is reference equality, so two instances with the same contents
    /// but separate lists are not equal. A `with` copy stays equal to its source until one of its
    /// collections is replaced.
    /// </summary>
    public sealed record DataConfigAdditional
    {
        /// <summary>
        /// Every backing field defaults to null. A null collection means "not set" rather than an
        /// empty collection, and a null property is left out of the JSON output.
        /// </summary>
        private List<List<DataConfigItem>>? _dataFilters;

        /// <summary>
        /// This field and the three after it back JsonIgnore properties, so they never round-trip
        /// through JSON. They are filled and read in memory only, and a deserialized instance
        /// starts with all four null.
        /// </summary>
        private List<DataFilterGroup>? _dataFilterGroups;
        private List<DataFilterGroup>? _rlsFilters;
        private List<DataFilterGroup>? _originalDataFilterGroups;
        private List<DataFilterGroup>? _originalRlsFilters;
        private List<DataConfigItem>? _appliedDrill;
        private List<DataConfigItem>? _dataSort;
        private List<DataConfigItem>? _cardSort;
        private List<ConditionalFormat>? _conditionalFormat;
        private List<DataConfigItem>? _conditionalFormatSourceFields;

        private List<ConditionalFormatViewModel>? _conditionalFormatViewModels;
        private Dictionary<string, DataConfig>? _exploration;

        private ExplorationConfigs.Exploration? _explorationConfigs;
        private List<string>? _uploads;
        private DataConfigItem? _dataTop;

        private PivotTableConfigs? _pivotTable;

        private DataConfigItem? _isEnabledCondition;
        private ConditionalFormat? _isEnabledConditionNew;
        private DataConfigItem? _conditionalDataConfigItem;

        private ConditionalDisplayViewModel? _conditionalDisplayViewModel;

        private List<DataConfigItem>? _customHints;
        private ExtraHint? _extraHints;

        private List<VariableOverride>? _variableOverrides;

        private List<GeoMapVisualizationStructureItem>? _geoLayers;

        private Dictionary<string, DataConfigItem>? _flatDataSort;

        private Dictionary<string, CustomTypeProperties>? _customValuesConfig;

        private List<ReferenceLineViewModel>? _referenceLineViewModels;

        private Dictionary<string, TotalsMode>? _totalsMode;


        /// <summary>
        /// Each property pairs a JSON key with WhenWritingNull, so only non-null values are
        /// written. The keys mix snake_case and camelCase, and renaming any of them changes which
        /// stored JSON values bind to the property.
        /// </summary>
        [JsonPropertyName("data_filters")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<List<DataConfigItem>>? DataFilters
        {
            get => _dataFilters;
            set => _dataFilters = value;
        }

        /// <summary>
        /// Excluded from JSON in both directions; the same holds for RlsFilters,
        /// OriginalDataFilterGroups and OriginalRlsFilters below.
        /// </summary>
        [JsonIgnore]
        public List<DataFilterGroup>? DataFilterGroups
        {
            get => _dataFilterGroups;
            set => _dataFilterGroups = value;
        }

        [JsonIgnore]
        public List<DataFilterGroup>? RlsFilters
        {
            get => _rlsFilters;
            set => _rlsFilters = value;
        }

        [JsonIgnore]
        public List<DataFilterGroup>? OriginalDataFilterGroups
        {
            get => _originalDataFilterGroups;
            set => _originalDataFilterGroups = value;
        }

        [JsonIgnore]
        public List<DataFilterGroup>? OriginalRlsFilters
        {
            get => _originalRlsFilters;
            set => _originalRlsFilters = value;
        }

        [JsonPropertyName("applied_drill")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<DataConfigItem>? AppliedDrill
        {
            get => _appliedDrill;
            set => _appliedDrill = value;
        }

        [JsonPropertyName("data_sort")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<DataConfigItem>? DataSort
        {
            get => _dataSort;
            set => _dataSort = value;
        }

        [JsonPropertyName("card_sort")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<DataConfigItem>? CardSort
        {
            get => _cardSort;
            set => _cardSort = value;
        }

        /// <summary>
        /// The legacy list is stored under "conditionalFormatObsolete", which leaves the
        /// "conditionalFormat" key to ConditionalFormatViewModels. The Obsolete attribute makes any
        /// code touching this property produce a compiler warning that points to
        /// ConditionalFormatViewModels.
        /// </summary>
        [JsonPropertyName("conditionalFormatObsolete")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [Obsolete("ConditionalFormatViewModels.Старые конфиги. Удалить, как полностью перейдём на новые\"")]
        public List<ConditionalFormat>? ConditionalFormat
        {
            get => _conditionalFormat;
            set => _conditionalFormat = value;
        }

        /// <summary>
        /// Excluded from JSON, so it is populated only in memory.
        /// </summary>
        [JsonIgnore]
        public List<DataConfigItem>? ConditionalFormatSourceFields
        {
            get => _conditionalFormatSourceFields;
            set => _conditionalFormatSourceFields = value;
        }

        /// <summary>
        /// ConditionalFormatViewModelConverter reads and writes this list. Unlike its neighbors, it
        /// carries no WhenWritingNull condition, so whether a null value is written depends on the
        /// serializer options in use.
        /// </summary>
        [JsonPropertyName("conditionalFormat")]
        [JsonConverter(typeof(ConditionalFormatViewModelConverter))]
        public List<ConditionalFormatViewModel>? ConditionalFormatViewModels
        {
            get => _conditionalFormatViewModels;
            set => _conditionalFormatViewModels = value;
        }

        /// <summary>
        /// Marked obsolete in favor of ExplorationConfigs, but still bound to the "exploration"
        /// key. Stored JSON that has this key still deserializes into it.
        /// </summary>
        [JsonPropertyName("exploration")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [Obsolete("Использовать ExplorationConfigs")]
        public Dictionary<string, DataConfig>? Exploration
        {
            get => _exploration;
            set => _exploration = value;
        }

        [JsonPropertyName("exploration_configs")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExplorationConfigs.Exploration? ExplorationConfigs
        {
            get => _explorationConfigs;
            set => _explorationConfigs = value;
        }

        [JsonPropertyName("uploads")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? Uploads
        {
            get => _uploads;
            set => _uploads = value;
        }

        [JsonPropertyName("data_top")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DataConfigItem? DataTop
        {
            get => _dataTop;
            set => _dataTop = value;
        }

        [JsonPropertyName("pivot_table")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PivotTableConfigs? PivotTable
        {
            get => _pivotTable;
            set => _pivotTable = value;
        }

        /// <summary>
        /// Bound to "is_enabled_condition_old", while "is_enabled_condition" belongs to
        /// IsEnabledConditionNew below. The Obsolete attribute points callers to that property.
        /// </summary>
        [JsonPropertyName("is_enabled_condition_old")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [Obsolete("Использовать IsEnabledConditionNew")]
        public DataConfigItem? IsEnabledCondition
        {
            get => _isEnabledCondition;
            set => _isEnabledCondition = value;
        }

        /// <summary>
        /// IsEnabledConditionNew also carries an Obsolete attribute, so reading or writing it
        /// raises a compiler warning as well.
        /// </summary>
        [JsonPropertyName("is_enabled_condition")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [Obsolete("Старые конфиги. Удалить, как полностью перейдём на новые")]
        public ConditionalFormat? IsEnabledConditionNew
        {
            get => _isEnabledConditionNew;
            set => _isEnabledConditionNew = value;
        }

        /// <summary>
        /// Excluded from JSON, like the other in-memory-only members.
        /// </summary>
        [JsonIgnore]
        public DataConfigItem? ConditionalDataConfigItem
        {
            get => _conditionalDataConfigItem;
            set => _conditionalDataConfigItem = value;
        }

        [JsonPropertyName("conditionalDisplay")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ConditionalDisplayViewModel? ConditionalDisplayViewModel
        {
            get => _conditionalDisplayViewModel;
            set => _conditionalDisplayViewModel = value;
        }

        [JsonPropertyName("custom_hints")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [Obsolete("Использовать ExtraHints")]
        public List<DataConfigItem>? CustomHints
        {
            get => _customHints;
            set => _customHints = value;
        }

        [JsonPropertyName("extra_hints")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ExtraHint? ExtraHints
        {
            get => _extraHints;
            set => _extraHints = value;
        }

        [JsonPropertyName("variableOverrides")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<VariableOverride>? VariableOverrides
        {
            get => _variableOverrides;
            set => _variableOverrides = value;
        }

        [JsonPropertyName("geoLayers")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<GeoMapVisualizationStructureItem>? GeoLayers
        {
            get => _geoLayers;
            set => _geoLayers = value;
        }

        /// <summary>
        /// Sort items keyed by string, kept alongside the list form in DataSort. The two are
        /// independent fields, and nothing in this record keeps them in step.
        /// </summary>
        [JsonPropertyName("flatDataSort")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, DataConfigItem>? FlatDataSort
        {
            get => _flatDataSort;
            set => _flatDataSort = value;
        }

        [JsonPropertyName("custom_values_config")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, CustomTypeProperties>? CustomValuesConfig
        {
            get => _customValuesConfig;
            set => _customValuesConfig = value;
        }

        /// <summary>
        /// ReferenceLineViewModelConverter handles this list, and WhenWritingNull still drops it
        /// from the output when it is null.
        /// </summary>
        [JsonPropertyName("referenceLines")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonConverter(typeof(ReferenceLineViewModelConverter))]
        public List<ReferenceLineViewModel>? ReferenceLineViewModels
        {
            get => _referenceLineViewModels;
            set => _referenceLineViewModels = value;
        }

        [JsonPropertyName("totalsMode")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, TotalsMode>? TotalsMode
        {
            get => _totalsMode;
            set => _totalsMode = value;
        }


        /// <summary>
        /// Replaces the copy constructor the compiler would generate. The `with` expression goes
        /// through this constructor, so any new backing field must be assigned here too, or copies
        /// will silently start that field as null. It reads the fields rather than the properties,
        /// so the obsolete properties are never touched.
        /// </summary>
        private DataConfigAdditional(DataConfigAdditional original)
        {
            // Each assignment copies a reference, so a list or dictionary changed through a copy
            // also changes in the original.
            _dataFilters = original._dataFilters;
            _dataFilterGroups = original._dataFilterGroups;
            _rlsFilters = original._rlsFilters;
            _originalDataFilterGroups = original._originalDataFilterGroups;
            _originalRlsFilters = original._originalRlsFilters;
            _appliedDrill = original._appliedDrill;
            _dataSort = original._dataSort;
            _cardSort = original._cardSort;
            _conditionalFormat = original._conditionalFormat;
            _conditionalFormatSourceFields = original._conditionalFormatSourceFields;
            _conditionalFormatViewModels = original._conditionalFormatViewModels;
            _exploration = original._exploration;
            _explorationConfigs = original._explorationConfigs;
            _uploads = original._uploads;
            _dataTop = original._dataTop;
            _pivotTable = original._pivotTable;
            _isEnabledCondition = original._isEnabledCondition;
            _isEnabledConditionNew = original._isEnabledConditionNew;
            _conditionalDataConfigItem = original._conditionalDataConfigItem;
            _conditionalDisplayViewModel = original._conditionalDisplayViewModel;
            _customHints = original._customHints;
            _extraHints = original._extraHints;
            _variableOverrides = original._variableOverrides;
            _geoLayers = original._geoLayers;
            _flatDataSort = original._flatDataSort;
            _customValuesConfig = original._customValuesConfig;
            _referenceLineViewModels = original._referenceLineViewModels;
            _totalsMode = original._totalsMode;
        }

        /// <summary>
        /// Public parameterless constructor used when deserializing, since the copy constructor is
        /// private. Every field starts as null.
        /// </summary>
        public DataConfigAdditional()
        {
        }
    }
}
