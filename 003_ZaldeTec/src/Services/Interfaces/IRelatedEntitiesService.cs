/*
 * Looks up the resources and rules connected to one resource, given its integer id and its
 * resource type.
 */
using ZaldeTec.Models.Enums;
using ZaldeTec.SerializationTypes.Admin.Related;

namespace ZaldeTec.Services.Interfaces;

public interface IRelatedEntitiesService
{
    Task<ConnectedResources> GetConnectedResourcesAsync(int resourceId, ResourceType resourceType);

    Task<ConnectedRules> GetConnectedRulesAsync(int resourceId, ResourceType resourceType);
}
