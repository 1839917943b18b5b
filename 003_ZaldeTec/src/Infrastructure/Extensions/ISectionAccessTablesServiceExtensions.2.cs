/*
 * Extension methods over ISectionAccessTablesService that adapt its DTO-based results to
 * repository models and to a plain existence answer. RemoveOmitFieldsForUserAsync reduces
 * repository fields to DTOs carrying only Id and ColumnAlias. It asks the service which of them
 * survive for the user in the application, and keeps the matching repository fields. A failed
 * status is passed back with its exception. CheckExistsInApplicationAsync reads the application's
 * section access table and turns a Success or NotFound status into a bool, throwing on any other
 * status.
 */
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using ZaldeTec.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Infrastructure.Extensions
{
    public static class ISectionAccessTablesServiceExtensions
    {
        public static async Task<IOperationResult<IEnumerable<DataSetFieldRepositoryModel>>> RemoveOmitFieldsForUserAsync(this ISectionAccessTablesService sectionAccessTablesService
            , string userId
            , int applicationId
            , IEnumerable<DataSetFieldRepositoryModel> fieldsFromRepository
            , CancellationToken cToken = default(CancellationToken))
        {
            ArgumentNullException.ThrowIfNull(sectionAccessTablesService);
            ArgumentException.ThrowIfNullOrWhiteSpace(userId);
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, IdentifierType.Application, nameof(applicationId), nameof(RemoveOmitFieldsForUserAsync));
            ArgumentNullException.ThrowIfNull(fieldsFromRepository);
            // An empty input skips the service call entirely and is returned as the successful
            // result unchanged.
            if (fieldsFromRepository.Any())
            {
                List<DataSetFieldDTO> fieldsToDelete = [];
                // Only Id and ColumnAlias are copied, so the service sees no other field data.
                fieldsToDelete.AddRange(fieldsFromRepository.Select(x => new DataSetFieldDTO { Id = x.Id, ColumnAlias = x.ColumnAlias }));
                OperationResult<IEnumerable<DataSetFieldDTO>> removeResult = await sectionAccessTablesService.RemoveOmitFieldsForUserAsync(userId,
                    applicationId,
                    fieldsToDelete,
                    cToken);
                // On failure the returned result carries the status and exception but no field
                // list.
                if (removeResult.Status != StatusOperation.Success)
                {
                    return new OperationResult<IEnumerable<DataSetFieldRepositoryModel>>(removeResult.Status
                        , removeResult.Exception);
                }
                else
                {
                    IEnumerable<DataSetFieldDTO> availableFields = removeResult.Result;
                    // Fields are matched by Id only and keep their input order. For example,
                    // inputs with ids 1, 2 and 3 and a returned list with ids 3 and 1 give fields
                    // 1 and 3. ToList runs the filter once here instead of on every later
                    // enumeration.
                    fieldsFromRepository = fieldsFromRepository.Where(field => availableFields.Any(availableField => availableField.Id == field.Id))
                        .ToList();
                }
            }
            return OperationResult.Success(fieldsFromRepository);
        }

        public static async Task<bool> CheckExistsInApplicationAsync(this ISectionAccessTablesService sectionAccessTablesService, int applicationId, CancellationToken cToken = default(CancellationToken))
        {
            ArgumentNullException.ThrowIfNull(sectionAccessTablesService);
            IdentifierArgumentCheckHelper.ThrowIfDefaultOrNegativeIdentifier(applicationId, IdentifierType.Application, nameof(applicationId), nameof(CheckExistsInApplicationAsync));
            var result = await sectionAccessTablesService.GetAsync(applicationId, cToken);
            // Only Success and NotFound count as answers; for them the result's IsSuccess flag is
            // what the caller gets.
            if (result.Status == StatusOperation.Success || result.Status == StatusOperation.NotFound)
            {
                return result.IsSuccess;
            }
            // Any other status rethrows the operation's own exception, or a generic one naming the
            // status when none is attached.
            throw result.Exception ?? new Exception($"Unsuccessful status ({result.Status}), when getting section access table from repository.");
        }
    }
}
