/*
 * Checks whether a proposed relationship between two ETL table fields in an application is
 * allowed, returning an IOperationResult instead of a relationship. ValidateAsync runs its checks
 * in a fixed order, and the first one that fails decides the result: identifiers, distinct fields
 * and tables, that the application and both fields exist, String typing against section access
 * fields, that the data sets are linked, and that both tables share a data source.
 * ValidateNoExistingRelationshipBetweenDataSetsAsync is a separate check for a relationship
 * already joining the same two tables. Both methods use the same injected database context.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Database.Entities;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Database.DbContext;
using FieldNotFoundException = ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions.FieldNotFoundException;

namespace ZaldeTec.Services.AppModels;

/// <summary>
/// Abstract base whose protected checks are meant for derived classes; it has no public members of
/// its own.
/// </summary>
public abstract class ModelRelationshipsValidator
{
    private readonly ZaldeTecDatabaseContext _db;

    protected ModelRelationshipsValidator(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }

    protected virtual async Task<IOperationResult> ValidateAsync(
        int leftFieldId,
        int rightFieldId,
        int applicationId,
        CancellationToken cToken = default)
    {
        // Data checks
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(leftFieldId);
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(rightFieldId);
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId);

        // Identical field ids are rejected before any query runs, with the same exception used
        // later for two fields of one table.
        if (leftFieldId == rightFieldId)
            return OperationResult.Error(new ModelRelationshipForIdenticalDataSetsException());

        // The application is looked up before the fields, so a missing application is reported as
        // NotFound ahead of a missing field.
        bool isApplicationExist = await _db.Applications.AnyAsync(x => x.Id == applicationId, cToken);
        if (!isApplicationExist)
            return OperationResult.NotFound(new ApplicationNotFoundException(applicationId));

        EtlTableField? leftField = await _db.EtlTableFields.FirstOrDefaultAsync(x => x.Id == leftFieldId, cToken);
        if (leftField == null)
            return OperationResult.NotFound(new FieldNotFoundException(leftFieldId));

        EtlTableField? rightField = await _db.EtlTableFields.FirstOrDefaultAsync(x => x.Id == rightFieldId, cToken);
        if (rightField == null)
            return OperationResult.NotFound(new FieldNotFoundException(rightFieldId));

        // Two different fields of the same table count as a relationship of a data set with
        // itself.
        if (rightField.EtlTableId == leftField.EtlTableId)
            return OperationResult.Error(new ModelRelationshipForIdenticalDataSetsException());

        // Ids are loaded once into a list, so the Contains checks below run in memory against
        // EtlTableId values.
        IEnumerable<int> linkedDataSetIds = await _db.ApplicationDataSets
            .AsNoTracking()
            .Where(x => x.ApplicationId == applicationId)
            .Select(x => x.DataSetId)
            .ToListAsync(cToken);

        // When one side is a section access field, only the other side must be String. Two section
        // access fields must therefore both be String.
        if (leftField is SectionAccessTableField && rightField.DataType != DataSetFieldDataType.String)
            return OperationResult.Error(new ModelRelationshipFieldTypeValidationException());

        // This mirrors the previous check. For example, a section access left field with an
        // Integer right field fails there, and an Integer left field with a section access right
        // field fails here.
        if (rightField is SectionAccessTableField && leftField.DataType != DataSetFieldDataType.String)
            return OperationResult.Error(new ModelRelationshipFieldTypeValidationException());

        // null - because section access table is not linked
        if (!(leftField is SectionAccessTableField) && !linkedDataSetIds.Contains(leftField.EtlTableId))
            return OperationResult.Error(new DataSetIsNotLinkedToModelException(leftField.EtlTableId, applicationId));

        // Section access fields skip the link check because their tables are not linked to
        // applications.
        if (!(rightField is SectionAccessTableField) && !linkedDataSetIds.Contains(rightField.EtlTableId))
            return OperationResult.Error(new DataSetIsNotLinkedToModelException(rightField.EtlTableId, applicationId));

        // FirstAsync is used because the field was already found, so its table is expected to
        // exist; if it does not, FirstAsync throws.
        EtlTable leftTable = await _db.EtlTables.FirstAsync(f => f.Id == leftField.EtlTableId, cToken);
        int leftDataSourceId = EtlHelper.GetDataSourceId(leftTable);
        // DataSource may be left null here, and the comparison below tolerates that through
        // null-conditional access.
        leftTable.DataSource = await _db.DataSources.FirstOrDefaultAsync(x => x.Id == leftDataSourceId, cToken);

        EtlTable rightTable = await _db.EtlTables.FirstAsync(f => f.Id == rightField.EtlTableId, cToken);
        int rightDataSourceId = EtlHelper.GetDataSourceId(rightTable);
        rightTable.DataSource = await _db.DataSources.FirstOrDefaultAsync(x => x.Id == rightDataSourceId, cToken);

        // Despite its name, this is true only when both tables come from the DWH, and then
        // differing data sources are allowed. Two null data sources compare equal and pass.
        bool isRightDataSetFromDwh = EtlHelper.IsFromDwh(leftTable) && EtlHelper.IsFromDwh(rightTable);
        if (leftTable.DataSource?.Id != rightTable.DataSource?.Id && !isRightDataSetFromDwh)
            return OperationResult.Error<ModelRelationshipRaw>(new DifferentDataSourcesException());

        return OperationResult.Success();
    }

    /// <summary>
    /// Unlike ValidateAsync, this does not check that the application exists or that the data sets
    /// are linked to it.
    /// </summary>
    protected async Task<IOperationResult> ValidateNoExistingRelationshipBetweenDataSetsAsync(
        int leftFieldId,
        int rightFieldId,
        int applicationId,
        int? ignoredRelationshipId = null,
        CancellationToken cToken = default)
    {
        // Data checks
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(leftFieldId);
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(rightFieldId);
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId);

        EtlTableField? leftField = await _db.EtlTableFields.FirstOrDefaultAsync(x => x.Id == leftFieldId, cToken);
        if (leftField == null)
            return OperationResult.NotFound(new FieldNotFoundException(leftFieldId));

        EtlTableField? rightField = await _db.EtlTableFields.FirstOrDefaultAsync(x => x.Id == rightFieldId, cToken);
        if (rightField == null)
            return OperationResult.NotFound(new FieldNotFoundException(rightFieldId));

        int leftTableId = leftField.EtlTableId;
        int rightTableId = rightField.EtlTableId;

        // Matches in either direction: an existing relationship from table 5 to table 7 blocks a
        // new one from 7 to 5. A relationship whose id equals ignoredRelationshipId is not
        // counted.
        bool relationshipBetweenDataSetsIsExist = await _db.ModelRelationshipsBase
            .AsNoTracking()
            .AnyAsync(x =>
                    x.ApplicationId == applicationId &&
                    (!ignoredRelationshipId.HasValue || x.Id != ignoredRelationshipId.Value) &&
                    x.LeftField != null &&
                    x.RightField != null &&
                    ((x.LeftField.EtlTableId == leftTableId &&
                      x.RightField.EtlTableId == rightTableId) ||
                     (x.LeftField.EtlTableId == rightTableId &&
                      x.RightField.EtlTableId == leftTableId)),
                cToken);

        // The exception carries the field ids, even though the match is made on their tables.
        return relationshipBetweenDataSetsIsExist
            ? OperationResult.Error(new ModelRelationshipIsExistException(leftFieldId, rightFieldId, applicationId))
            : OperationResult.Success();
    }
}
