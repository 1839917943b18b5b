/*
 * Decides whether a set of data-set fields can be reached from one another for the current user by
 * walking the graph of relationships between their data sets. Field ids are mapped to their data
 * sets, and the relationship list is taken from either the raw or the shadow model. When a user is
 * signed in, relationships that user must not use are first removed, through section access tables
 * or through individual restrictions. A recursive depth-first walk from the start field's data set
 * then marks each requested data set as reachable or not, and the two public checks reduce that
 * map to a single yes or no.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.Core.DTOs.ModelRelationships;
using ZaldeTec.Core.DTOs.SectionAccessTables;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Repositories.RepositoryModel.Interface;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;

namespace ZaldeTec.Services.AppModels
{
    public class ModelRelationshipsConnectivityService : IModelRelationshipsConnectivityService
    {
        private readonly IApplicationDataContainer _applicationDataContainer;
        private readonly IUsersService _usersService;
        private readonly ISectionAccessTablesService _sectionAccessTablesService;
        private readonly IRestrictionsService _restrictionsService;
        private readonly IStringLocalizer<SharedResource> _localizer;

        public ModelRelationshipsConnectivityService(IApplicationDataContainer applicationDataContainer,
            IUsersService usersService, ISectionAccessTablesService sectionAccessTablesService, IRestrictionsService restrictionsService,
            IStringLocalizer<SharedResource> localizer)
        {
            _applicationDataContainer = applicationDataContainer;
            _usersService = usersService;
            _sectionAccessTablesService = sectionAccessTablesService;
            _restrictionsService = restrictionsService;
            _localizer = localizer;
        }

        /// <inheritdoc/>
        public Task<bool> CheckDataConfigFieldsConnectivityForUserAsync(Dictionary<string, DataConfig> dataConfigs,
            DataConfigAdditional dataConfigAdditional, int applicationId, bool includeFilters = true)
        {
            // Starts from the field ids the data configs reference, with filter fields counted
            // only when includeFilters is true, then widens the set below.
            var fieldIds = dataConfigs.GetAllFieldIds(dataConfigAdditional, includeFilters);
            if (!string.IsNullOrEmpty(dataConfigAdditional.ConditionalDisplayViewModel?.Source))
            {
                // When a conditional display source is set, every dashboard item field whose
                // FlatDataKey equals that source with its prefix stripped adds all its data-set
                // field ids, so the condition's fields must also connect to the rest.
                fieldIds.AddRange(_applicationDataContainer.DashboardItemFields
                    .Where(x =>
                        ConditionalService.GetFlatDataKeyWithoutPrefix(dataConfigAdditional.ConditionalDisplayViewModel.Source).Equals(x.FlatDataKey))
                    .SelectMany(x => x.DataSetFieldIds));
            }
            // Not awaited; the caller gets the same task, and the start field is the first id
            // collected.
            return CheckFieldsConnectivityForUserAsync(fieldIds);
        }

        /// <inheritdoc/>
        public async Task<IDictionary<int, bool>> GetDataSetConnectivityForUserAsync(IList<int> fieldIds, int startNodeFieldId,
            CancellationToken cToken = default)
        {
            // Ids not found in DataSetFields drop out silently, and several fields in one data set
            // count once.
            var dataSetIds = _applicationDataContainer.DataSetFields.Where(w => fieldIds.Contains(w.Id)).Select(s => s.DataSetId)
                .Distinct().ToArray();
            if (dataSetIds.Length == 0)
                return new Dictionary<int, bool>(); // Not fields
            if (dataSetIds.Length == 1)
                return dataSetIds.ToDictionary(id => id, _ => true); // All fields are in the same dataset
            List<ModelRelationshipDTO> usedRelationships;
            if (_applicationDataContainer.UsedRelationshipType == RelationshipTypeUsedInModel.Raw)
            {
                usedRelationships = _applicationDataContainer.ModelRelationships.ToList();
            }
            else
            {
                // Shadow relationships are cut down to the two data-set ids, which is all the
                // graph walk below needs.
                usedRelationships = _applicationDataContainer.ShadowModelRelationships
                    .Select(rel => new ModelRelationshipDTO
                    {
                        LeftFieldDataSetId = rel.LeftFieldDataSetId,
                        RightFieldDataSetId = rel.RightFieldDataSetId,
                    })
                    .ToList();
            }
            // With no signed-in user the relationships are used unfiltered.
            var currentUserId = await _usersService.GetCurrentUserIdAsync(cToken);
            if (!string.IsNullOrEmpty(currentUserId))
            {
                // Section access tables, when any exist, take precedence over individual
                // restrictions; the first path is given all data-set fields of the model, the
                // second only the data sets asked about.
                if (_applicationDataContainer.SectionAccessTables.Any())
                {
                    var resultOmitsRelationships =
                        await _sectionAccessTablesService.RemoveOmitFieldRelationshipsForUserAsync(currentUserId,
                            _applicationDataContainer.Application.Value.Id,
                            _applicationDataContainer.DataSetFields.ToList(), usedRelationships, cToken);
                    // A non-success result stops the check with a localized error instead of
                    // falling back to unfiltered relationships.
                    if (resultOmitsRelationships.Status != Core.Operations.StatusOperation.Success)
                        throw new Exception(_localizer["ErrorGettingOmits"].ToString());

                    usedRelationships = resultOmitsRelationships.Result;
                }
                else
                {
                    // Filter from individual Section Access restrictions
                    usedRelationships = await _restrictionsService.RemoveOmitFieldRelationshipsForUserAsync(
                        dataSetIds, _applicationDataContainer.Application.Value.Id, usedRelationships, cToken);
                }
            }

            var adjacencyDictionary = usedRelationships.GetDataSetsAdjacencyDictionary();
            // First throws when startNodeFieldId is not a known data-set field, even if the other
            // ids were found.
            var startNode = _applicationDataContainer.DataSetFields
                .First(f => f.Id == startNodeFieldId).DataSetId;
            // Example: data sets 1, 2 and 3 are requested, the adjacency lists only 2 as a
            // neighbour of 1, and the start is 1; the walk reaches 1 and 2, so the result is {1:
            // true, 2: true, 3: false}.
            var availableIds = GetAvailableNodes(adjacencyDictionary, startNode);
            var availableSet = new HashSet<int>(availableIds);
            return dataSetIds.ToDictionary(id => id, id => availableSet.Contains(id));
        }

        /// <inheritdoc/>
        public async Task<bool> CheckFieldsConnectivityForUserAsync(List<int> fieldIds, CancellationToken cToken = default)
        {
            // A missing or empty list counts as connected, as does the empty dictionary returned
            // when no field is found.
            if (fieldIds is null || fieldIds.Count == 0)
                return true;
            var startNodeFieldId = fieldIds[0];
            // One unreachable data set makes the whole check false.
            return (await GetDataSetConnectivityForUserAsync(fieldIds, startNodeFieldId, cToken))
                .Select(dictionary => dictionary.Value)
                .All(valid => valid);
        }

        /// <summary>
        /// Visited data sets are kept in a list, so each Contains check scans it; the start node is
        /// always in the result, even with no adjacency entry.
        /// </summary>
        private List<int> GetAvailableNodes(Dictionary<int, List<int>> adjacencyDictionary, int startNode)
        {
            var availableNodes = new List<int>();
            availableNodes.Add(startNode);
            if (adjacencyDictionary.TryGetValue(startNode, out var connections))
            {
                // Where is evaluated lazily during the loop, so a neighbour already reached
                // through an earlier recursive branch is skipped rather than walked twice.
                foreach (var node in connections.Where(node => !availableNodes.Contains(node)))
                {
                    GetAvailableNodesUtil(adjacencyDictionary, availableNodes, node);
                }
            }

            return availableNodes;
        }

        private void GetAvailableNodesUtil(Dictionary<int, List<int>> adjacencyDictionary,
                                           List<int> availableNodes,
                                           int startNode)
        {
            // Adding before recursing marks the node visited, which keeps cycles in the
            // relationship graph from recursing forever.
            availableNodes.Add(startNode);
            if (adjacencyDictionary.TryGetValue(startNode, out var connections))
            {
                foreach (var node in connections.Where(node => !availableNodes.Contains(node)))
                {
                    GetAvailableNodesUtil(adjacencyDictionary, availableNodes, node);
                }
            }
        }
    }
}
