/*
 * Decides whether an add may go ahead for an application, refusing callers who fail the
 * personal-ownership check and returning an error when the lookup finds an existing entry or
 * fails.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Services.AppModels;
using ZaldeTec.Services.Interfaces;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Services.SectionAccess
{
    public sealed partial class SectionAccessTablesService : ModelRelationshipsValidator, ISectionAccessTablesService
    {
        public async Task<IOperationResult> AddAsync(int applicationId, string currentUserId, CancellationToken cToken)
        {
            // Access is checked before the lookup, so a refused caller learns nothing about
            // whether an entry exists.
            if (!await IsApplicationPersonalAsync(applicationId, currentUserId, cToken))
                return OperationResult.AccessDenied();

            var result = await GetAsync(applicationId, cToken);
            switch (result.Status)
            {
                case StatusOperation.Success:
                    return OperationResult.Error(new Exception(_localizer["AlreadyExists", applicationId]));

                case StatusOperation.Exception:
                    return OperationResult.Error(result.Exception);
            }

            // Any status other than Success or Exception reaches this line.
            return OperationResult.Success();
        }
    }
}
