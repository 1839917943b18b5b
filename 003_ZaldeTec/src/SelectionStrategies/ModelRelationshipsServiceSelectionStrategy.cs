using ZaldeTec.Core.Enums;
using ZaldeTec.Services.AppModels;
using ZaldeTec.Services.Interfaces.AppModels;

namespace ZaldeTec.SelectionStrategies
{
    /// <summary>
    /// Picks the relationships service of the kind a model uses: relationships over the data sets
    /// themselves (raw) or over shadow tables. The same service also finds invalid relationships.
    /// </summary>
    public class ModelRelationshipsServiceSelectionStrategy :
        ISelectionStrategy<IModelRelationshipsService, RelationshipTypeUsedInModel>,
        ISelectionStrategy<IInvalidRelationshipSearchable, RelationshipTypeUsedInModel>
    {
        private readonly ModelRelationshipsRawService _rawService;
        private readonly ModelRelationshipsShadowService _shadowService;

        public ModelRelationshipsServiceSelectionStrategy(
            ModelRelationshipsRawService rawService,
            ModelRelationshipsShadowService shadowService)
        {
            _rawService = rawService;
            _shadowService = shadowService;
        }

        /// <exception cref="ArgumentOutOfRangeException">A model without a relationship kind.</exception>
        public IModelRelationshipsService Get(RelationshipTypeUsedInModel relationshipType) => Select(relationshipType);

        IInvalidRelationshipSearchable ISelectionStrategy<IInvalidRelationshipSearchable, RelationshipTypeUsedInModel>.Get(
            RelationshipTypeUsedInModel relationshipType) => Select(relationshipType);

        private ModelRelationshipsServiceBase Select(RelationshipTypeUsedInModel relationshipType)
        {
            return relationshipType switch
            {
                RelationshipTypeUsedInModel.Raw => _rawService,
                RelationshipTypeUsedInModel.Shadow => _shadowService,
                _ => throw new ArgumentOutOfRangeException(nameof(relationshipType), relationshipType,
                    "The model uses no known kind of relationships.")
            };
        }
    }
}
