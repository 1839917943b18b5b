/*
 * Adds two extension methods to the section access tables service. One narrows repository field
 * models to those the service leaves available for a user in an application, and the other reports
 * whether an application's section access table can be fetched. Both validate arguments before any
 * service call and turn the service's operation results into their own return shapes.
 */
using System.Threading.Tasks;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Infrastructure.Extensions;

public static class ISectionAccessTablesServiceExtensions
{
    public static async Task<IOperationResult<IEnumerable<DataSetFieldRepositoryModel>>> RemoveOmitFieldsForUserAsync(this ISectionAccessTablesService sectionAccessTablesService,
                                                                                                                       string userId,
                                                                                                                       int applicationId,
                                                                                                                       IEnumerable<DataSetFieldRepositoryModel> fieldsFromRepository,
                                                                                                                       CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(sectionAccessTablesService, nameof(sectionAccessTablesService));
        ArgumentException.ThrowIfNullOrWhiteSpace(userId, nameof(userId));
        // The application id must be positive; zero or a negative value throws before the service
        // is reached.
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, IdentifierType.Undefined, nameof(applicationId), nameof(RemoveOmitFieldsForUserAsync));
        ArgumentNullException.ThrowIfNull(fieldsFromRepository, nameof(fieldsFromRepository));

        // An empty sequence skips the service call and is returned unchanged as a success.
        if (fieldsFromRepository.Any())
        {
            var fieldsIds = new List<DataSetFieldDTO>();
            // Only Id and ColumnAlias are copied into the DTOs sent to the service, and the filter
            // below matches on Id alone.
            fieldsIds.AddRange(fieldsFromRepository.Select(x => new DataSetFieldDTO { Id = x.Id, ColumnAlias = x.ColumnAlias }));

            var availableFieldsResult = await sectionAccessTablesService.RemoveOmitFieldsForUserAsync(userId, applicationId, fieldsIds, cToken);
            if (availableFieldsResult.Status != StatusOperation.Success)
            {
                // A non-success status is passed on with its exception, and no partly filtered
                // list is returned.
                return new OperationResult<IEnumerable<DataSetFieldRepositoryModel>>(availableFieldsResult.Status, availableFieldsResult.Exception);
            }

            var availableFields = availableFieldsResult.Result;
            // Keeps repository models, in their original order, whose Id appears among the
            // returned fields. For example, repository Ids 1, 2, 3 with returned Ids 3 and 1 give
            // models 1 and 3.
            fieldsFromRepository = fieldsFromRepository.Where(field => availableFields.Any(availableField => availableField.Id == field.Id)).ToList();
        }

        return OperationResult.Success(fieldsFromRepository);
    }

    public static async Task<bool> CheckExistsInApplicationAsync(this ISectionAccessTablesService sectionAccessTablesService,
                                                                 int applicationId,
                                                                 CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(sectionAccessTablesService, nameof(sectionAccessTablesService));
        IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, IdentifierType.Undefined, nameof(applicationId), nameof(CheckExistsInApplicationAsync));

        var sectionAccessTableOperationResult = await sectionAccessTablesService.GetAsync(applicationId, cToken);
        // Success and NotFound return the result's IsSuccess flag instead of throwing. Any other
        // status throws the attached exception, or a generic one naming the status when none is
        // attached.
        return sectionAccessTableOperationResult.Status switch
        {
            // NotFound: the application has no section access table (as the older copy, .2.cs, reads it).
            StatusOperation.Success or StatusOperation.NotFound => sectionAccessTableOperationResult.IsSuccess,
            _ => throw sectionAccessTableOperationResult.Exception ?? new Exception($"Unsuccessful status ({sectionAccessTableOperationResult.Status}), when getting section access table from repository."),
        };
    }
}
