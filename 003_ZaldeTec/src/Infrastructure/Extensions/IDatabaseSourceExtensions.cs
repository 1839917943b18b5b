using ZaldeTec.Core.Enums;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.Entities;
using ZaldeTec.DataHandlers;

namespace ZaldeTec.Infrastructure.Extensions;

/// <summary>
/// Extension class for methods of the <see cref="IDatabaseSource"/> interface.
/// </summary>
public static class IDatabaseSourceExtensions
{
    /// <summary>
    /// Check the relationship for valid. If left field about type 'One' and right field about type 'Many'
    /// (or on inverse) it valid, else we are should check certainty field about type 'One' for unique values.
    /// </summary>
    /// <param name="dataSourceHandler">Database source data handler.</param>
    /// <param name="leftField">Left relation field.</param>
    /// <param name="rightField">Right relation field.</param>
    /// <param name="relationshipType">Relationship type.</param>
    /// <param name="cToken"><see cref="CancellationToken"/> with cancellation read probability.</param>
    /// <returns>The indicator is checked or not.</returns>
    public static async Task<bool> CheckValidRelationshipAsync(this IDatabaseSource dataSourceHandler,
        DataSetField leftField, DataSetField rightField, ModelRelationshipType relationshipType,
        CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(leftField);
        ArgumentNullException.ThrowIfNull(rightField);

        // Starts true, so a type matching neither condition below skips both uniqueness queries
        // and is valid.
        bool result = true;

        if (relationshipType is ModelRelationshipType.OneToOne or ModelRelationshipType.OneToMany)
        {
            // A "One" side on the left (OneToOne, OneToMany) requires every left field value to be
            // unique.
            result = await dataSourceHandler.CheckAllFieldValuesIsUniqueAsync(leftField, cToken);
        }

        if (relationshipType is ModelRelationshipType.OneToOne or ModelRelationshipType.ManyToOne)
        {
            // The && short-circuits, so after a failed left check the right field is never
            // queried. OneToOne runs both checks.
            result = result && await dataSourceHandler.CheckAllFieldValuesIsUniqueAsync(rightField, cToken);
        }

        return result;
    }
}
