/*
 * Validates and normalizes dashboard item data configurations. It reports formula items left
 * without formula text and rebuilds conditional format source fields from flattened configs. It
 * also drops filters whose fields do not reach a connected data set, merges plain filter lists
 * into filter groups, strips prefixes from flat config keys and checks that referenced dataset
 * fields exist. Most methods change the passed DataConfigAdditional in place instead of returning
 * a new one. The application data container supplies the known dataset fields, the connectivity
 * service decides reachability, and the localizer formats every validation message.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Dashboard.Item;
using FieldNotFoundException = ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions.FieldNotFoundException;

namespace ZaldeTec.Services
{
	public sealed class DataConfigService : IDataConfigService
	{
		/// <summary>
		/// Supplies the dataset field list used both for existence checks and for mapping field ids
		/// to their data set ids.
		/// </summary>
		private readonly IApplicationDataContainer _applicationDataContainer;
		private readonly IStringLocalizer<DataConfigService> _localizer;
		private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
		private readonly IModelRelationshipsConnectivityService _modelRelationshipsConnectivityService;

		public DataConfigService(
			IApplicationDataContainer applicationDataContainer,
			IStringLocalizer<DataConfigService> localizer,
			ITraceEventsLogger<TraceEventsLog> traceEventsLogger,
			IModelRelationshipsConnectivityService modelRelationshipsConnectivityService)
		{
			_applicationDataContainer = applicationDataContainer;
			_localizer = localizer;
			_traceEventsLogger = traceEventsLogger;
			_modelRelationshipsConnectivityService = modelRelationshipsConnectivityService;
		}

		/// <summary>
		/// Collects one localized message per formula item that has Id 0 and no formula text,
		/// across several config areas, plus one when the conditional display source is absent from
		/// the flat configs. The status is Success only when no message was collected and Exception
		/// otherwise; the messages are returned in both cases.
		/// </summary>
		public IOperationResult<IEnumerable<string>> ValidateFormulas(DashboardItemBaseViewModelOld dashboardItem)
		{
			using (_traceEventsLogger.DeriveTraceEventsLogScope("Formulas validation"))
			{
				List<string> errors = [];

				if (dashboardItem.DataConfigs != null)
				{
					// A formula item with Id 0 must carry a formula; each one lacking it is
					// reported under its data config key.
					var emptyFormulas = dashboardItem.DataConfigs
						.SelectMany(kvp => kvp.Value.Data.Select(value => new KeyValuePair<string, DataConfigItem>(kvp.Key, value)))
						.Where(x =>
							x.Value.Type == ConfigValueType.formula &&
							x.Value.Properties.Id == 0 &&
							string.IsNullOrEmpty(x.Value.Properties.Formula));

					// The message is formatted with the dashboard item title, the item's own title
					// and the data config key the item came from.
					errors.AddRange(emptyFormulas.Select(item => _localizer["DataConfigItemContainsEmptyFormula", dashboardItem.Title, item.Value.Properties.Title, item.Key].ToString()));
				}

				var additional = dashboardItem.DataConfigAdditional;
				// With no additional config, only the errors from the main data configs are
				// reported.
				if (additional == null)
				{
					return new OperationResult<IEnumerable<string>>((errors.Count == 0) ? StatusOperation.Success : StatusOperation.Exception, errors);
				}

				if (additional.ConditionalFormatSourceFields != null)
				{
					// When any conditional format targets this property key (compared ordinally),
					// titles from GetHistogramFormatKeys are exempt from the empty-formula check.
					// Otherwise the exempt set is empty and every source field is checked.
					var histogramFormatKeys = additional.ConditionalFormatViewModels?.Any(cf =>
                        cf.GraphConfigPropertyKey.Equals("ef19685933165fc3de2b5141", StringComparison.Ordinal)) == true
						? ConditionalService.GetHistogramFormatKeys(additional)
						: new HashSet<string>(StringComparer.Ordinal);

                    // Source fields are matched against the exemptions by Properties.Title, which
                    // PrepareConditionalFormat sets to each field's original prefixed flat key.
                    var emptyFormulas = additional.ConditionalFormatSourceFields
						.Where(x =>
							x.Type == ConfigValueType.formula &&
							x.Properties.Id == 0 &&
							string.IsNullOrEmpty(x.Properties.Formula) &&
                            !histogramFormatKeys.Contains(x.Properties.Title));
					errors.AddRange(emptyFormulas.Select(item => _localizer["DataConfigItemContainsEmptyFormula", dashboardItem.Title, item.Properties.Title, _localizer["ConditionalFormatData"]].ToString()));
				}

				if (additional.ExtraHints?.FlatDataConfigs?.Values != null)
				{
					var emptyFormulas = additional.ExtraHints.FlatDataConfigs.Values
						.Where(x =>
							x.Type == ConfigValueType.formula &&
							x.Properties.Id == 0 &&
							string.IsNullOrEmpty(x.Properties.Formula));
					errors.AddRange(emptyFormulas.Select(item => _localizer["DataConfigItemContainsEmptyFormula", dashboardItem.Title, item.Properties.Title, _localizer["ExtraHints"]].ToString()));
				}

				// If DataTop or its Properties is null, the null-conditional comparison is false
				// and nothing is reported.
				if (additional.DataTop?.Properties?.Type == ConfigValueType.formula && string.IsNullOrEmpty(additional.DataTop.Properties.Formula) && additional.DataTop.Properties.Id == 0)
				{
					errors.Add(_localizer["DataConfigItemContainsEmptyFormula", dashboardItem.Title, additional.DataTop.Properties.Title, _localizer["DataTop"]]);
				}

				// The source is stripped of its flat prefix before the lookup, so the item's
				// FlatDataConfigs must be keyed without that prefix. A missing key is reported
				// with an empty item title.
				if (!string.IsNullOrEmpty(additional.ConditionalDisplayViewModel?.Source) && !dashboardItem.FlatDataConfigs.TryGetValue(ConditionalService.GetFlatDataKeyWithoutPrefix(additional.ConditionalDisplayViewModel.Source), out _))
				{
					errors.Add(_localizer["DataConfigItemContainsEmptyFormula", dashboardItem.Title, string.Empty, _localizer["IsEnabledCondition"].ToString()]);
				}

				return new OperationResult<IEnumerable<string>>((errors.Count == 0) ? StatusOperation.Success : StatusOperation.Exception, errors);
			}

		}

		/// <summary>
		/// Rebuilds the conditional format data. It first keeps only what the helper returns for
		/// the current formats and the flat keys. It then adds one deep copy of the referenced
		/// config per non-empty formula, min or max key in each rule, in rule order. A key used
		/// twice yields two copies. Finally it sets a column alias on each non-global target.
		/// </summary>
		public void PrepareConditionalFormat(
			Database.Models.DashboardItem.DataConfigAdditional dataConfigAdditional,
			IReadOnlyDictionary<string, DataConfigItem> flatDataConfigs)
		{
			var cleared = ConditionalFormatHelper.ClearConditionalFormatsTargetRelated(
				dataConfigAdditional.ConditionalFormatViewModels,
				flatDataConfigs.Keys);

			dataConfigAdditional.ConditionalFormatViewModels = cleared;

			// Resetting the list before refilling keeps repeated calls from piling up copies.
			dataConfigAdditional.ConditionalFormatSourceFields = [];

			var referencedFieldKeys = dataConfigAdditional.ConditionalFormatViewModels
                .SelectMany(x => x.TargetRelated)
                .SelectMany(x => x.DataRelated)
                .SelectMany(x => x.Rules)
                .SelectMany(rule => new[]
                {
                    rule.FormulaFieldKey, rule.MinFieldKey, rule.MaxFieldKey
                })
                .Where(fieldKey => !string.IsNullOrEmpty(fieldKey));

			foreach (var flatKey in referencedFieldKeys)
			{
                var cleanKey               = ConditionalService.GetFlatDataKeyWithoutPrefix(flatKey);
                // The stripped key must exist in flatDataConfigs; otherwise the indexer throws
                // KeyNotFoundException and the list stays partly filled.
                var config                 = flatDataConfigs[cleanKey];
                // The copy lets Title be overwritten with the prefixed key without altering the
                // shared config in flatDataConfigs.
                var deepCopy               = config.DeepCopy();

				deepCopy.Properties.Title = flatKey;

				dataConfigAdditional.ConditionalFormatSourceFields.Add(deepCopy);
			}

			// Targets keyed "global" have no field of their own and keep their alias. Every other
			// target must resolve to a flat config, or the indexer throws.
			foreach (TargetFieldRelatedConditionalFormatViewModel targetField in dataConfigAdditional.ConditionalFormatViewModels
				.SelectMany(x => x.TargetRelated)
				.Where(x => x.FieldKey != "global"))
			{
                var cleanTargetFldKey    = ConditionalService.GetFlatDataKeyWithoutPrefix(targetField.FieldKey);
                var targetFieldProperties = flatDataConfigs[cleanTargetFldKey].Properties;

				// The alias is the field title when it has one, else the formula, else an empty
				// string.
				targetField.ColumnAlias = !targetFieldProperties.Title.IsNullOrEmptyString() ? targetFieldProperties.Title : targetFieldProperties.Formula ?? string.Empty;
			}
		}

		/// <summary>
		/// Prunes the main filter groups first, then the RLS filters with savePreviousDataFilters
		/// set, so the RLS approvals are appended to the DataFilters list the first call replaced.
		/// Both calls always run, and the result is true only when both reached the pruning step.
		/// </summary>
		public async Task<bool> RemoveAllInapplicableFiltersAsync(Dictionary<string, Database.Models.DashboardItem.DataConfig> dataConfigs, Database.Models.DashboardItem.DataConfigAdditional dataConfigAdditional, int applicationId)
		{
			bool removeMainFilters = await RemoveInapplicableFiltersAsync(dataConfigAdditional.DataFilterGroups, dataConfigs, dataConfigAdditional, applicationId);
			bool removeRlsFilters = await RemoveInapplicableFiltersAsync(dataConfigAdditional.RlsFilters, dataConfigs, dataConfigAdditional, applicationId, true);

			return removeMainFilters && removeRlsFilters;
		}

		public async Task<bool> RemoveInapplicableFiltersAsync(
			List<ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup> filtersToCheck,
			Dictionary<string, Database.Models.DashboardItem.DataConfig> dataConfigs,
			Database.Models.DashboardItem.DataConfigAdditional dataConfigAdditional,
			int applicationId,
			bool savePreviousDataFilters = false)
		{
			ArgumentNullException.ThrowIfNull(dataConfigs);
			ArgumentNullException.ThrowIfNull(dataConfigAdditional);

			if (applicationId <= 0)
			{
				throw new ArgumentException("Application identifier must be positive value to remove inapplicable filters from data configs", nameof(applicationId));
			}

			bool connectivityCheck = await _modelRelationshipsConnectivityService
				.CheckDataConfigFieldsConnectivityForUserAsync(dataConfigs, dataConfigAdditional, applicationId, true);
			// A true result from the first check ends the method with false, leaving every filter
			// untouched.
			if (connectivityCheck)
			{
				return false;
			}

			bool hasFilters = dataConfigAdditional.DataFilters?.Count > 0;
			bool hasFilterGroups = dataConfigAdditional.DataFilterGroups?.Count > 0;
			bool hasRlsFilters = dataConfigAdditional.RlsFilters?.Count > 0;

			// The fields fail the first check, and there is no filter of any kind that could be
			// dropped, so the method throws.
			if (!hasFilters && !hasFilterGroups && !hasRlsFilters)
			{
				throw new SpecifiedFieldsCouldNotBeConnected();
			}

			connectivityCheck =	await _modelRelationshipsConnectivityService
				.CheckDataConfigFieldsConnectivityForUserAsync(dataConfigs, dataConfigAdditional, applicationId, false);
            // The second check, with its last argument false, must pass before any filter is
            // dropped.
            if (!connectivityCheck)
			{
				throw new SpecifiedFieldsCouldNotBeConnected();
			}

			// Iterates a copy because the caller's list may be replaced on the property below; a
			// null list counts as empty.
			List<ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup> allFiltersGroups = filtersToCheck == null
				? []
				: [.. filtersToCheck];

			List<ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup> approvedFilters = [];
			List<List<DataConfigItem>> approvedTotalFilters = [];

			var fieldIds = dataConfigs.GetAllFieldIds(dataConfigAdditional);
			// If no field ids are found, both approved lists stay empty, so every filter group is
			// removed.
			if (fieldIds.Count > 0)
			{
                var allFieldIds                        = dataConfigs.GetAllFieldIds(dataConfigAdditional, true);
                var firstFldId                        = allFieldIds[0];
                // The first id of the fuller id list serves as the reference point for the data
                // set connectivity lookup.
                var dataSetConnectivityDict             = await _modelRelationshipsConnectivityService.GetDataSetConnectivityForUserAsync(allFieldIds, firstFldId);

                // Maps only the item's field ids to their data sets. ToDictionary throws if
                // DataSetFields lists one id twice.
                var fieldIdToDataSetIdDict = _applicationDataContainer.DataSetFields.Where(f => allFieldIds.Contains(f.Id)).ToDictionary(f => f.Id, f => f.DataSetId);

				foreach (ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup fg in allFiltersGroups)
				{
					List<DataConfigItem> approvedDataConfigItems = [];

					ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup approvedFilterGroup = new ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup
					{
						DataFilters = [],
						JoinType = fg.JoinType
					};

					foreach (DataConfigItem dataConfigItem in fg.DataFilters)
					{
						// An item is kept only if its field id is known, its data set appears in
						// the connectivity result and that entry is true. For example, a field in
						// data set 3 with a result of {3: false} is dropped.
						if (
							fieldIdToDataSetIdDict.TryGetValue(dataConfigItem.Properties.Id, out int connectedToDataSetId) &&
							dataSetConnectivityDict.TryGetValue(connectedToDataSetId, out bool isConnected) && 
                            isConnected)
						{
                            approvedDataConfigItems.Add(dataConfigItem);
                            approvedFilterGroup.DataFilters.Add(dataConfigItem);
						}
					}

					// Both lists receive the same items, so they are added together or not at all,
					// and groups left empty disappear.
					if (approvedDataConfigItems.Count > 0)
					{
						approvedTotalFilters.Add(approvedDataConfigItems);
					}

					if (approvedFilterGroup.DataFilters.Count > 0)
					{
						approvedFilters.Add(approvedFilterGroup);
					}
				}
			}

			if (!savePreviousDataFilters)
			{
				dataConfigAdditional.DataFilters = approvedTotalFilters;
			}
			else
			{
				// In append mode DataFilters must already be non-null.
				dataConfigAdditional.DataFilters.AddRange(approvedTotalFilters);
			}

			// The property is replaced only when the caller passed that exact list instance, found
			// by reference; a copy of it leaves the property unchanged.
			if (ReferenceEquals(filtersToCheck, dataConfigAdditional.DataFilterGroups))
			{
				dataConfigAdditional.DataFilterGroups = approvedFilters;
			}

			if (ReferenceEquals(filtersToCheck, dataConfigAdditional.RlsFilters))
			{
				dataConfigAdditional.RlsFilters = approvedFilters;
			}

			return true;
		}

        /// <summary>
        /// Turns each inner list of DataFilters into a filter group unless a group with the same
        /// items already exists. It then snapshots the groups and RLS filters into the Original
        /// lists. Without any DataFilters it returns early and leaves the snapshots as they were.
        /// </summary>
        public void PrepareDataConfigAdditionalFilters(Database.Models.DashboardItem.DataConfigAdditional dataConfigAdditional)
        {
            if (dataConfigAdditional.DataFilters is not { Count: > 0 })
            {
                return;
            }

            if (dataConfigAdditional.DataFilterGroups == null)
            {
                dataConfigAdditional.DataFilterGroups = new List<ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup>(dataConfigAdditional.DataFilters.Count);
            }

            foreach (var filter in dataConfigAdditional.DataFilters)
            {
                // SequenceEqual compares items in order using their default equality, so the same
                // items in another order form a new group.
                var filterExists = dataConfigAdditional.DataFilterGroups.Any(dfg => dfg.DataFilters.SequenceEqual(filter));
                if (!filterExists)
                {
                    dataConfigAdditional.DataFilterGroups.Add(new ZaldeTec.SerializationTypes.DashboardItem.DataFilterGroup
                    {
                        DataFilters = filter,
                        JoinType = JoinTypeHelper.FromFiltersCountAnd(dataConfigAdditional.DataFilterGroups.Count)
                    });
                }
            }

            // The snapshot is a new list that holds the same group objects, so later edits to a
            // group show in both lists.
            dataConfigAdditional.OriginalDataFilterGroups = dataConfigAdditional.DataFilterGroups != null
                ? [.. dataConfigAdditional.DataFilterGroups]
                : [];

            dataConfigAdditional.OriginalRlsFilters = dataConfigAdditional.RlsFilters != null
                ? [.. dataConfigAdditional.RlsFilters]
                : [];
        }

		/// <summary>
		/// Returns a new dictionary with prefixes removed; null input gives an empty one. Two keys
		/// that strip to the same key keep the value enumerated last.
		/// </summary>
		public Dictionary<string, T> PrepareFlatDataConfigs<T>(IDictionary<string, T> configs)
		{
			return RemoveFlatPrefixFromKeys(configs);
		}

		private static Dictionary<string, T> RemoveFlatPrefixFromKeys<T>(IDictionary<string, T> configs)
		{
			Dictionary<string, T> result = [];
			if (configs != null)
			{
				foreach (KeyValuePair<string, T> config in configs)
				{
					result[ConditionalService.GetFlatDataKeyWithoutPrefix(config.Key)] = config.Value;
				}
			}

			return result;
		}

		/// <summary>
		/// Each lookup scans all DataSetFields. A null DataFilters would throw once every dimension
		/// field has passed.
		/// </summary>
		public void CheckDataConfigFieldsExistence(Dictionary<string, Database.Models.DashboardItem.DataConfig> dataConfigs, Database.Models.DashboardItem.DataConfigAdditional dataConfigAdditional)
		{
			// Only Field items with a positive id inside dimension configs are checked.
			// Dimension fields are checked before filter fields, and the first missing field
			// throws.
			IEnumerable<DataConfigItem> fieldItems = from w in dataConfigs.Values.Where((Database.Models.DashboardItem.DataConfig config) => config.Type == GraphDataConfigSchemaType.dimensions).SelectMany((Database.Models.DashboardItem.DataConfig s) => s.Data)
				where w.Type == ConfigValueType.field && w.Properties.Id > 0
				select w;
			foreach (DataConfigItem item in fieldItems)
			{
				bool fieldExists = _applicationDataContainer.DataSetFields.Any((Core.DTOs.DataSetFields.DataSetFieldDTO field) => field.Id == item.Properties.Id);
				if (!fieldExists)
				{
					throw new FieldNotFoundException("Dimension field \"" + item.Properties.Title + "\" is not found", item.Properties.Title);
				}
			}

			// Filter items are checked by positive id alone, whatever their Type, unlike dimension
			// items, which must also be fields.
			fieldItems = from item in dataConfigAdditional.DataFilters.SelectMany((List<DataConfigItem> items) => items)
				where item.Properties.Id > 0
				select item;
			foreach (DataConfigItem filterItem in fieldItems)
			{
				bool filterFieldExists = _applicationDataContainer.DataSetFields.Any((Core.DTOs.DataSetFields.DataSetFieldDTO field) => field.Id == filterItem.Properties.Id);
				if (!filterFieldExists)
				{
					throw new FieldNotFoundException("Filter field \"" + filterItem.Properties.Title + "\" is not found", filterItem.Properties.Title);
				}
			}
		}
	}
}
