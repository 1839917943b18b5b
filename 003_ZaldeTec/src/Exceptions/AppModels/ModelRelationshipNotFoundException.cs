/*
 * Business error for a model relationship that is not found, localized by the
 * ModelRelationshipNotFound key; each constructor passes the relationship id to the identifiable
 * base.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

/// <summary>
/// Исключение, выбрасываемое, когда Model Relationship не найден.
/// </summary>
public sealed class ModelRelationshipNotFoundException : IdentifiableBusinessEntityException<int>, ILocalizable
{
    public ModelRelationshipNotFoundException(int id) : base(id) { }

    public ModelRelationshipNotFoundException(string message, int id) : base(message, id) { }

    public ModelRelationshipNotFoundException(string message, Exception inner, int id) : base(message, inner, id) { }

    /// <inheritdoc />
    public string LocalizationKey => "ModelRelationshipNotFound";
}
