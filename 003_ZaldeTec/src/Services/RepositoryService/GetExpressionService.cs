/*
 * Reads expression application references and data set fields. Formulas and variables come from
 * one repository query, told apart only by forcing the filter's IsVariable flag to false or true.
 * An empty list is turned into a NotFound result. Data set fields are read straight from the
 * database context together with their data set. The existence check reuses the formula query,
 * narrowed to a single expression id.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Services.RepositoryService;

public sealed class GetExpressionService : IGetExpressionService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IExpressionApplicationReferenceRepository _expressionApplicationReferenceRepository;

    public GetExpressionService(ZaldeTecDatabaseContext db, IExpressionApplicationReferenceRepository expressionApplicationReferenceRepository)
    {
        _db = db;
        _expressionApplicationReferenceRepository = expressionApplicationReferenceRepository;
    }

    /// <inheritdoc />
    public async Task<OperationResult<List<ExpressionApplicationReferenceRepositoryModel>>> GetPublicFormulasAsync(
        ExpressionApplicationReferenceRepositoryFilter filter, CancellationToken cToken = default)
    {
        // The with copy overrides any IsVariable the caller set and leaves the caller's filter
        // unchanged.
        var result = await _expressionApplicationReferenceRepository.GetAllWhereAsync(filter with { IsVariable = new PropertyFilter<bool> { Equal = false } }, cToken);

        // An empty list is reported as NotFound rather than as a successful empty result.
        return result is { Count: 0 }
            ? OperationResult.NotFound()
            : OperationResult.Success(result);
    }

    /// <inheritdoc />
    public async Task<OperationResult<List<ExpressionApplicationReferenceRepositoryModel>>> GetVariablesAsync(ExpressionApplicationReferenceRepositoryFilter filter,
        CancellationToken cToken = default)
    {
        var result = await _expressionApplicationReferenceRepository.GetAllWhereAsync(filter with { IsVariable = new PropertyFilter<bool> { Equal = true } }, cToken);

        return result is { Count: 0 }
            ? OperationResult.NotFound()
            : OperationResult.Success(result);
    }

    /// <inheritdoc />
    public Task<DataSetField?> GetDataSetFieldByIdAsync(int id, CancellationToken cToken = default)
    {
        // Include loads the owning DataSet in the same query; the task yields null when no field
        // has this id.
        return _db
            .DataSetFields
            .Include(i => i.DataSet)
            .FirstOrDefaultAsync(x => x.Id == id, cToken);
    }

    /// <inheritdoc />
    public async Task<bool> IsPublicFormulaExistsAsync(int expressionId, CancellationToken cToken = default)
    {
        var result = await GetPublicFormulasAsync(new ExpressionApplicationReferenceRepositoryFilter
            { ExpressionId = new PropertyFilter<int>{ Equal = expressionId}}, cToken);

        // For example, an expression referenced only as a variable gives NotFound from the formula
        // query, so this returns false.
        return result.Status is not (StatusOperation.NotFound or StatusOperation.Exception)
               && !result.Result.IsNullOrEmpty();
    }
}
