/*
 * Holds optional extra settings for a typed dashboard item, such as filters, sorting, formatting,
 * reference lines, drill state and geo layers, as JSON-mapped properties. Every property is
 * nullable and is dropped from serialized output when null, so a client sends only the settings it
 * uses. Two lists go through their own converters instead of default serialization. A
 * FluentValidation validator checks each geo layer entry and adds no rules for the other settings.
 */
using System.Text.Json.Serialization;
using FluentValidation;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ConditionalFormat;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor.ReferenceLine;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.ViewModels.Dashboard.Item
{
    public record TypedDataConfigAdditional
    {
        /// <summary>
        /// A list of lists: each inner list groups filter entries, and a null outer value means no
        /// filter setting was sent.
        /// </summary>
        [JsonPropertyName("data_filters")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<List<DataFilterProperties>>? DataFilters{ get; set; }

        [JsonPropertyName("data_sort")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<SortProperties>? DataSortList{ get; set; }

        [JsonPropertyName("conditionalDisplay")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ConditionalDisplayViewModel? ConditionalDisplayViewModel{ get; set; }

        [JsonPropertyName("variableOverrides")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<VariableOverride>? VariableOverrides{ get; set; }

        [JsonPropertyName("pivot_table")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public PivotTableConfigs? PivotTable{ get; set; }

        [JsonPropertyName("geoLayers")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<GeoMapVisualizationStructureItem>? GeoLayers{ get; set; }

        [JsonPropertyName("extra_hints")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public TypedExtraHints? TypedExtraHints{ get; set; }

        [JsonPropertyName("exploration_configs")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public TypedExploration? TypedExplorationConfigs{ get; set; }

        [JsonPropertyName("data_top")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public DataTopProperties? DataTop{ get; set; }

        /// <summary>
        /// The named converter, not the default serializer, reads and writes this list, so changes
        /// to its JSON shape go through that converter; the same holds for referenceLines below.
        /// </summary>
        [JsonPropertyName("conditionalFormat")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonConverter(typeof(ConditionalFormatViewModelConverter))]
        public List<ConditionalFormatViewModel>? ConditionalFormatViewModels{ get; set; }

        [JsonPropertyName("referenceLines")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        [JsonConverter(typeof(ReferenceLineViewModelConverter))]
        public List<ReferenceLineViewModel>? ReferenceLineViewModels{ get; set; }

        /// <summary>
        /// Kept apart from data_sort: both use the same sort entry type but are stored under
        /// different JSON keys.
        /// </summary>
        [JsonPropertyName("card_sort")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<SortProperties>? CardSort{ get; set; }

        [JsonPropertyName("applied_drill")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<DrillStateProperties>? AppliedDrill{ get; set; }

        /// <summary>
        /// Maps string keys to a totals mode; a null dictionary is left out on write, while an
        /// empty one is still written as {}.
        /// </summary>
        [JsonPropertyName("totalsMode")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Dictionary<string, TotalsMode>? TotalsMode{ get; set; }
    }

    public sealed class TypedDataConfigAdditionalValidator : AbstractValidator<TypedDataConfigAdditional>
    {
        public TypedDataConfigAdditionalValidator()
        {
            // Runs a new geo layer validator on each element of GeoLayers, so the rule applies per
            // item rather than to the list as a whole.
            RuleForEach(r => r.GeoLayers).SetValidator(new GeoMapVisualizationStructureItemValidator());
        }
    }
}
