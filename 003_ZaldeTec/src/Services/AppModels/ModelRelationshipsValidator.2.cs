/*
 * Checks whether two ETL table fields may be joined by a relationship in an application's model.
 * Non-positive identifiers throw through the helper. Every other failure comes back as an
 * IOperationResult, and the first failed check ends the run. The checks run from cheap to costly:
 * same field, application exists, both fields exist, different tables, section-access type rule,
 * both tables linked to the model, then matching data sources. The class is abstract and its only
 * constructor is protected, so derived validators supply the database context and call or override
 * ValidateAsync.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Models;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.AppModels;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Models.ETL;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Models;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.Services.Interfaces.Models.AppModels.ModelRelationshipsValidators.Interfaces;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Models.SectionAccess;
using ZaldeTec.Core.Enums;


namespace ZaldeTec.Services.AppModels;


public abstract class ModelRelationshipsValidator
{
    #region Constructors

    protected ModelRelationshipsValidator (ZaldeTecDatabaseContext db)
    {
        _db             = db;
    }

    #endregion

    #region Methods
    #region Protected

    /// <summary>
    /// Returns Success only after every check below passes. Errors use Error results, and missing
    /// application or fields use NotFound results.
    /// </summary>
    protected virtual async Task<IOperationResult> ValidateAsync
    (
        int leftFieldId,
        int rightFieldId,
        int applicationId,
        CancellationToken cToken = default
    )
    {
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(leftFieldId, IdentifierType.Generic, nameof(leftFieldId), nameof(ValidateAsync));
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(rightFieldId, IdentifierType.Generic, nameof(rightFieldId), nameof(ValidateAsync));
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, IdentifierType.Generic, nameof(applicationId), nameof(ValidateAsync));



        // This check runs before any database query. Passing the same field twice is reported as
        // an identical-data-sets error, the same error used later for two fields of one table.
        if (leftFieldId == rightFieldId)
        {
            return OperationResult.Error(new ModelRelationshipForIdenticalDataSetsException() );
        }



        //  Validators.
        bool isModelExist = await _db.Applications.AnyAsync(x => x.Id == applicationId, cToken);
        if (!isModelExist)
        {
            return OperationResult.NotFound(new ApplicationNotFoundException(applicationId) );
        }



        //  Получаем поля, участвующие в создании связи.
        EtlTableField? leftField = await _db.EtlTableFields.FirstOrDefaultAsync(x => x.Id == leftFieldId, cToken);
        // The fields are loaded one at a time, so a missing left field is reported even if the
        // right one is also missing.
        if (leftField == null)
        {
            return OperationResult.NotFound(new FieldNotFoundException(leftFieldId));
        }

        EtlTableField? rightField = await _db.EtlTableFields.FirstOrDefaultAsync(x => x.Id == rightFieldId, cToken);
        if (rightField == null)
        {
            return OperationResult.NotFound(new FieldNotFoundException(rightFieldId));
        }



        //  Связь с себя же.
        if (rightField.EtlTableId == leftField.EtlTableId)
        {
            return OperationResult.Error(new ModelRelationshipForIdenticalDataSetsException() );
        }



        //  Связанные в модели.
        IEnumerable<int> dataSetsLinkedInModel = await _db.ApplicationDataSets
                                                          .AsNoTracking()
                                                          .Where(x => x.ApplicationId == applicationId)
                                                          .Select(x => x.DataSetId)
                                                          .ToListAsync(cToken);



        // Only the opposite field's type is checked here. For example, a section-access left field
        // with an Int right field fails, while a String right field passes on to the next checks.
        if (leftField is SectionAccessTableField && rightField.DataType != DataSetFieldDataType.String) //  Особый случай для связей где фигурирует таблица прав.
        {
            return OperationResult.Error(new ModelRelationshipFieldTypeValidationException());
        }
        if (rightField is SectionAccessTableField && leftField.DataType != DataSetFieldDataType.String) //  Особый случай для связей где фигурирует таблица прав.
        {
            return OperationResult.Error(new ModelRelationshipFieldTypeValidationException());
        }

        // Section-access fields skip the linked-in-model check. For any other field, its
        // EtlTableId must appear among the application's DataSetId values, or a not-linked error
        // names that table.
        if (leftField is not SectionAccessTableField && dataSetsLinkedInModel.Contains(leftField.EtlTableId) == false)
        {
            return OperationResult.Error(new DataSetIsNotLinkedToModelException(leftField.EtlTableId, applicationId));
        }
        if (rightField is not SectionAccessTableField && dataSetsLinkedInModel.Contains(rightField.EtlTableId) == false)
        {
            return OperationResult.Error(new DataSetIsNotLinkedToModelException(rightField.EtlTableId, applicationId));
        }


        // FirstAsync throws if the table row is missing, instead of returning a NotFound result.
        // The data source is looked up separately and assigned onto the loaded table. It stays
        // null when no row matches.
        var leftDataSet = await _db.EtlTables.FirstAsync(f => f.Id == leftField.EtlTableId, cToken);
        int leftDataSourceId = EtlHelper.GetDataSourceId(leftDataSet, false);
        leftDataSet.DataSource = await _db.DataSources.FirstOrDefaultAsync(x => x.Id == leftDataSourceId, cToken);


        var rightDataSet = await _db.EtlTables.FirstAsync(f => f.Id == rightField.EtlTableId, cToken);
        int rightDataSourceId = EtlHelper.GetDataSourceId(rightDataSet, false);
        rightDataSet.DataSource = await _db.DataSources.FirstOrDefaultAsync(x => x.Id == rightDataSourceId, cToken);





        //  Если оба связанных ДС из DWH, то различие источников данных допускается.
        bool sameDataSets = EtlHelper.IsFromDwh(leftDataSet) && EtlHelper.IsFromDwh(rightDataSet);

        // Example: source 3 against source 5 passes when both tables are from the DWH and fails
        // when either is not. Two null sources compare as equal and pass.
        if (leftDataSet.DataSource?.Id != rightDataSet.DataSource?.Id &&     //  Связанным датасетам принадлежат разным датасорсам
            sameDataSets == false)                                             //  И связанные ДС не оба из DWH
        {
            return OperationResult.Error<ModelRelationshipRaw>(new DifferentDataSourcesException());
        }


        // All checks have passed at this point.
        return OperationResult.Success();
    }

    #endregion
    #endregion
    #region Private fields

    /// <summary>
    /// The field is private, so derived validators reach the database only through their own copy
    /// passed to the constructor.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;

    #endregion
}
