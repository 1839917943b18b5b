/*
 * Reads expression application references through a repository and splits them into public
 * formulas and variables by forcing the IsVariable criterion, wrapping each list in an
 * OperationResult. Data set fields are loaded straight from the database context together with
 * their DataSet. The existence check for a public formula reuses the public formula query with an
 * expression id filter and reads its status and list.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Core.Operations;
using Microsoft.IdentityModel.Tokens;
using System.Collections.Generic;
namespace ZaldeTec.Services.RepositoryService
{
    public sealed class GetExpressionService : IGetExpressionService
    {

        private readonly ZaldeTecDatabaseContext _db;
        
        private readonly IExpressionApplicationReferenceRepository _expressionApplicationReferenceRepository;
        
        public GetExpressionService(ZaldeTecDatabaseContext db,IExpressionApplicationReferenceRepository expressionApplicationReferenceRepository)
        {
            _db = db;
            _expressionApplicationReferenceRepository = expressionApplicationReferenceRepository;
        }

        public async Task<OperationResult<List<ExpressionApplicationReferenceRepositoryModel>>> GetPublicFormulasAsync(ExpressionApplicationReferenceRepositoryFilter filter
   , CancellationToken cToken = default)
        {
            try
            {
                // The with expression makes a copy of the caller's filter with IsVariable set to
                // false, so the caller's other criteria are kept but this criterion cannot be
                // overridden.
                var result = await _expressionApplicationReferenceRepository.GetAllWhereAsync(filter with { IsVariable = new Core.Query.Filters.PropertyFilter<bool>() { Equal = false } }, cToken);
                // Only an empty list maps to NotFound; any other repository result is returned as
                // Success.
                return result is not null && result.Count == 0 ? OperationResult.NotFound()
                    : OperationResult.Success(result);
            }
            catch (Exception ex)
            {
                // Every exception, including cancellation, is returned as an Error result rather
                // than rethrown.
                return OperationResult.Error(ex);
            }
        }

        public async Task<OperationResult<List<ExpressionApplicationReferenceRepositoryModel>>> GetVariablesAsync(ExpressionApplicationReferenceRepositoryFilter filter
   , CancellationToken cToken = default)
        {
            try
            {
                // Same query as for public formulas, but the copied filter forces IsVariable to
                // true.
                var result = await _expressionApplicationReferenceRepository.GetAllWhereAsync(filter with { IsVariable = new Core.Query.Filters.PropertyFilter<bool>() { Equal = true } }, cToken);
                return result is not null && result.Count == 0 ? OperationResult.NotFound()
                    : OperationResult.Success(result);
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        /// <summary>
        /// Include eager-loads the parent DataSet; the result is null when no field has this id.
        /// </summary>
        public Task<DataSetField?> GetDataSetFieldByIdAsync(int id, CancellationToken cToken = default) => _db.DataSetFields
             .Include(i => i.DataSet).FirstOrDefaultAsync(x => x.Id == id, cToken);

        public async Task<bool> IsPublicFormulaExistsAsync(int expressionId, CancellationToken cToken = default)
        {
            var items = await GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter() { ExpressionId = new Core.Query.Filters.PropertyFilter<int>() { Equal = expressionId } }, cToken);
            // True only when the status is neither NotFound nor Failure and the list holds at
            // least one item.
            return items.Status != StatusOperation.NotFound &&
                items.Status != StatusOperation.Failure && !items.Result.IsNullOrEmpty();
        }
    }
}
