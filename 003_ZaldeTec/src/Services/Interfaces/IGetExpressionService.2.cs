/*
 * Declares asynchronous expression lookups: public formulas and variables filtered by an
 * ExpressionApplicationReferenceRepositoryFilter, a data set field by id, and a check whether a
 * public formula with a given id exists.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Models;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Services.Interfaces;

public interface IGetExpressionService
{
   Task<OperationResult<List<ExpressionApplicationReferenceRepositoryModel>>> GetPublicFormulasAsync(ExpressionApplicationReferenceRepositoryFilter filter, CancellationToken cToken = default);

   Task<OperationResult<List<ExpressionApplicationReferenceRepositoryModel>>> GetVariablesAsync(ExpressionApplicationReferenceRepositoryFilter filter, CancellationToken cToken = default);

   Task<DataSetField> GetDataSetFieldByIdAsync(int id, CancellationToken cToken = default);
   Task<bool> IsPublicFormulaExistsAsync(int id, CancellationToken cToken = default);
}
