/*
 * Keeps a custom value config's link to an expression in step with an edit. UpdateAsync picks one
 * of four paths from the old and new IsExpressionReference flags. Private to private edits the
 * existing expression in place. Public to private creates a new expression and stores its id.
 * Private to public deletes the private expression, and both paths ending in public set
 * ExpressionId from a public-formula lookup. The old model is changed and saved through the config
 * repository in three of the four paths, while the new model only supplies values.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;

namespace ZaldeTec.Services.RepositoryService.Helper;

/// <inheritdoc cref="ICustomValueConfigUpdater"/>
public class CustomValueConfigUpdater : ICustomValueConfigUpdater
{
	private readonly IModifyExpressionService expressionService;
	private readonly ICustomValuesConfigsRepository configRepository;
	private readonly IGetExpressionService getExpressionService;


	public CustomValueConfigUpdater(IModifyExpressionService expressionService, ICustomValuesConfigsRepository configRepository, IGetExpressionService getExpressionService)
	{
		this.expressionService = expressionService;
		this.configRepository = configRepository;
		this.getExpressionService = getExpressionService;
	}


	/// <inheritdoc cref="ICustomValueConfigUpdater.UpdateAsync"/>
	public async Task<OperationResult> UpdateAsync(
		CustomValuesConfigsRepositoryModel newModel,
		CustomValuesConfigsRepositoryModel oldModel,
		int applicationId,
		CancellationToken cToken = default)
	{
		// An old model with no ExpressionId is treated as a reference, so the private branches,
		// which dereference ExpressionId with !, are never reached for it.
		if (oldModel.ExpressionId == null)
			oldModel.IsExpressionReference = true;

		return !oldModel.IsExpressionReference
			? newModel.IsExpressionReference
				? await UpdatePrivateToPublicAsync(newModel, oldModel, cToken)
				: await UpdatePrivateToPrivateAsync(newModel, oldModel, applicationId, cToken)
			: newModel.IsExpressionReference
				? await UpdatePublicToPublicAsync(newModel, oldModel, cToken)
				: await UpdatePublicToPrivateAsync(newModel, oldModel, applicationId, cToken);
	}


	private async Task<OperationResult> UpdatePrivateToPrivateAsync(CustomValuesConfigsRepositoryModel newModel, CustomValuesConfigsRepositoryModel oldModel, int applicationId, CancellationToken cToken)
	{
		// The expression keeps its id and takes formula text, SQL mode and title from the new
		// model; the config record itself is not rewritten here.
		var operationResult = await expressionService.UpdateExpressionAsync(
			new ExpressionRepositoryModel {
				Id = oldModel.ExpressionId!.Value,
				FormulaText = newModel.FormulaText,
				IsSqlMode = newModel.IsSqlMode,
				Title = newModel.Title,
				SaveWithErrors = true
			},
			applicationId,
			cToken);
		// Only an Exception status becomes an error; every other status from the expression
		// service is reported as success.
		return operationResult.Status == StatusOperation.Exception
			? OperationResult.Error(operationResult.Exception)
			: OperationResult.Success();
	}

	private async Task<OperationResult> UpdatePublicToPrivateAsync(CustomValuesConfigsRepositoryModel newCustomValue, CustomValuesConfigsRepositoryModel oldCustomValue, int applicationId, CancellationToken cToken)
	{
		var expressionResult = await expressionService.CreateExpressionAsync(new ExpressionRepositoryModel {
			FormulaText = newCustomValue.FormulaText,
			IsSqlMode = newCustomValue.IsSqlMode,
			Title = newCustomValue.Title,
			SaveWithErrors = true
		},
			applicationId,
			cToken);

		if (expressionResult.Status == StatusOperation.Exception)
			return OperationResult.Error(expressionResult.Exception);

		// The new expression's id is written onto the old model before it is saved.
		oldCustomValue.ExpressionId = expressionResult.Result.Id;
		await configRepository.UpdateAsync(oldCustomValue.Id, oldCustomValue, cToken);
		return OperationResult.Success();
	}

	private async Task<OperationResult> UpdatePrivateToPublicAsync(CustomValuesConfigsRepositoryModel newCustomValue, CustomValuesConfigsRepositoryModel oldCustomValue, CancellationToken cToken)
	{
		// The private expression is deleted before the public reference is resolved.
		await expressionService.DeleteExpressionAsync(oldCustomValue.ExpressionId!.Value, cToken);
		var isExists = await getExpressionService.IsPublicFormulaExistsAsync(newCustomValue.Id, cToken);
		// If a public formula exists under newCustomValue.Id, for example 7, ExpressionId becomes
		// 7; if none exists, it becomes null.
		oldCustomValue.ExpressionId = !isExists ? null : newCustomValue.Id;
		await configRepository.UpdateAsync(oldCustomValue.Id, oldCustomValue, cToken);
		return OperationResult.Success();
	}

	private async Task<OperationResult> UpdatePublicToPublicAsync(CustomValuesConfigsRepositoryModel newCustomValue, CustomValuesConfigsRepositoryModel oldCustomValue, CancellationToken cToken)
	{
		// This runs the same lookup as the private-to-public path, without any delete, since no
		// private expression exists.
		var isExists = await getExpressionService.IsPublicFormulaExistsAsync(newCustomValue.Id, cToken);
		oldCustomValue.ExpressionId = !isExists ? null : newCustomValue.Id;
		await configRepository.UpdateAsync(oldCustomValue.Id, oldCustomValue, cToken);
		return OperationResult.Success();
	}
}
