using ZaldeTec.Core.Enums;
using ZaldeTec.SelectionStrategies;
using ZaldeTec.Services.Interfaces.AppModels;

namespace ZaldeTec.Services.AppModels;

/// <summary>
/// Picks the relationship service for the kind of relationships an application's model uses: raw
/// relationships go to ModelRelationshipsRawService, shadow-table relationships to
/// ModelRelationshipsShadowService. Both also answer the validity check of all relationships
/// (IInvalidRelationshipSearchable). A model of no known kind has no service: the caller
/// (ModelRelationshipsSelectionServiceProxy) turns the exception into an error result.
/// </summary>
public sealed class ModelRelationshipsServiceSelectionStrategy(
    ModelRelationshipsRawService rawService,
    ModelRelationshipsShadowService shadowService)
    : ISelectionStrategy<IModelRelationshipsService, RelationshipTypeUsedInModel>,
      ISelectionStrategy<IInvalidRelationshipSearchable, RelationshipTypeUsedInModel>
{
    private readonly ModelRelationshipsRawService _rawService = rawService;
    private readonly ModelRelationshipsShadowService _shadowService = shadowService;

    public ModelRelationshipsServiceBase Get(RelationshipTypeUsedInModel param) =>
        param switch
        {
            RelationshipTypeUsedInModel.Raw => _rawService,
            RelationshipTypeUsedInModel.Shadow => _shadowService,
            _ => throw new ArgumentOutOfRangeException(nameof(param), param,
                "No model relationships service for this kind of relationships.")
        };

    IModelRelationshipsService ISelectionStrategy<IModelRelationshipsService, RelationshipTypeUsedInModel>.Get(
        RelationshipTypeUsedInModel param) => Get(param);

    IInvalidRelationshipSearchable ISelectionStrategy<IInvalidRelationshipSearchable, RelationshipTypeUsedInModel>.Get(
        RelationshipTypeUsedInModel param) => Get(param);
}
