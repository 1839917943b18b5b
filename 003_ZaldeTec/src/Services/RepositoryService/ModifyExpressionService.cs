/*
 * Keeps stored formula expressions and their link tables in step with the formula text. Creating
 * or updating an expression saves the row, then works out which data set fields and which other
 * expressions the text refers to, and adds or removes link rows by set difference. Public
 * expressions also get a per-application reference row. Renaming one rewrites every parent formula
 * that nests it, and renaming a data set or column rewrites the formulas linked to that field.
 * Each writing method begins a transaction only if the manager hands one back, and commits or
 * disposes only that one, so nested calls share the outer transaction.
 */
using ZaldeTec.ApiControllers.Formulas;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.DataSets;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Exceptions.Concrete.Formulas;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Formulas.Helpers.NameReplacers;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.Formulas.Helpers.Validators;
using ZaldeTec.Formulas.GardeBex.Generators;
using ZaldeTec.Formulas.Visitors;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.ServiceModel;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using static ZaldeTec.Services.Interfaces.RepositoryService.IModifyExpressionService;

namespace ZaldeTec.Services.RepositoryService;

/// <summary>
/// Service for expressions; its public methods call each other (public create goes through
/// CreateExpressionAsync, field renames go through UpdateExpressionAsync), so transaction ownership
/// is decided per call.
/// </summary>
public class ModifyExpressionService : IModifyExpressionService
{
	private readonly IExpressionApplicationReferenceRepository _expressionApplicationReferenceRepository;
	private readonly IExpressionRepository _expressionRepository;
	private readonly INestedExpressionReferenceRepository _nestedExpressionReferenceRepository;
	private readonly IExpressionFieldReferenceRepository _expressionFieldReferenceRepository;
	/// <summary>
	/// Holds the DataSetFields and DataSets lists that GetField searches to turn a data set name
	/// and column alias into a field id.
	/// </summary>
	private readonly IApplicationDataContainer _applicationDataContainer;
	/// <summary>
	/// Passed only to the FormulaGenerator that parses non-SQL formulas in GetFieldIdsFromFormula.
	/// </summary>
	private readonly IStringLocalizer<FormulasApiController> _localizerFormulasApiController;
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
    private readonly IFormulaFieldsService _formulaFieldsService;
    private readonly IVariableTitleValidator _variableTitleValidator;

    public ModifyExpressionService(IExpressionApplicationReferenceRepository expressionApplicationReferenceRepository,
		IExpressionRepository expressionRepository,
		INestedExpressionReferenceRepository nestedExpressionReferenceRepository,
		IExpressionFieldReferenceRepository expressionFieldReferenceRepository,
		IApplicationDataContainer applicationDataContainer,
		IStringLocalizer<FormulasApiController> localizerFormulasApiController,
		IFormulaFieldsService formulaFieldsService,
		ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
		IVariableTitleValidator variableTitleValidator)
	{
		_expressionApplicationReferenceRepository = expressionApplicationReferenceRepository;
		_expressionRepository = expressionRepository;
		_nestedExpressionReferenceRepository = nestedExpressionReferenceRepository;
		_expressionFieldReferenceRepository = expressionFieldReferenceRepository;
		_applicationDataContainer = applicationDataContainer;
		_localizerFormulasApiController = localizerFormulasApiController;
        _transactionManager = transactionManager;
        _formulaFieldsService = formulaFieldsService;
        _variableTitleValidator = variableTitleValidator;
    }

    /// <summary>
    /// Creates the expression row with its field and nested links, then the application reference
    /// row pointing at it. It returns a copy of the input carrying the new ExpressionId.
    /// </summary>
    public async Task<OperationResult<PublicExpressionServiceModel>> CreatePublicExpressionAsync(PublicExpressionServiceModel expressionModel, CancellationToken cToken = default)
    {
        if (!IsValidVariableTitle(expressionModel))
        {
            return OperationResult.Error<PublicExpressionServiceModel>(new WrongVariableTitleFormatException());
        }

        // A null transaction means the manager started none, so an outer caller owns the
        // transaction and does the commit.
        var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

        try
        {
            var createExpressionOperation = await CreateExpressionAsync(new ExpressionRepositoryModel { Title = expressionModel.Title, IsSqlMode = expressionModel.IsSqlMode, FormulaText = expressionModel.FormulaText }, expressionModel.ApplicationId, cToken);
            if (createExpressionOperation.Status != StatusOperation.Success)
            {
                // Returning before the commit leaves an owned transaction uncommitted, and the
                // finally block disposes it, which rolls it back.
                return createExpressionOperation.ToResult();
            }
            var id = createExpressionOperation.Result.Id;

            await _expressionApplicationReferenceRepository.CreateAsync(new ExpressionApplicationReferenceRepositoryModel { ApplicationId = expressionModel.ApplicationId, IsVariable = expressionModel.IsVariable, ExpressionId = id }, cToken);

            if (transaction is not null)
            {
                await transaction.CommitAsync(cToken);
            }

            // The with expression copies the input model and sets only ExpressionId to the id of
            // the newly created row.
            return OperationResult.Success(expressionModel with { ExpressionId = id });
        }
        finally
        {
            if (transaction is not null) 
                await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Only variables are held to the title format; a non-variable public expression passes
    /// whatever its title is.
    /// </summary>
    private bool IsValidVariableTitle(PublicExpressionServiceModel publicExpression)
    {
        return !publicExpression.IsVariable || _variableTitleValidator.ValidateVariableTitle(publicExpression.Title);
    }

    /// <summary>
    /// Diffs the names referenced by the old and new formula text and updates the parent-to-child
    /// rows for parentId. Example: old text uses A and B, new text uses B and C, so a row is added
    /// for C and the row for A is deleted. Names are matched to expressions through the application
    /// reference rows of applicationId. A name with no matching reference simply produces no row.
    /// </summary>
    public async Task<OperationResult> ProcessNestedExpressionsAsync(int applicationId, int parentId, string newFormulaText, string? oldFormulaText = null, CancellationToken cToken = default)
    {
        var nestedExpressionReferenceRepository = _nestedExpressionReferenceRepository;
        var expressionApplicationReferenceRepository = _expressionApplicationReferenceRepository;

        var variableNamesInNewFormula = IModifyExpressionService.ExtractVariableNames(newFormulaText);
        // With no old text the old name list is empty, so every name in the new text is treated as
        // added; this is the path used on creation.
        var variableNamesInOldFormula = oldFormulaText != null ? IModifyExpressionService.ExtractVariableNames(oldFormulaText) : new List<string>();

        var publicNamesInNewFormula = IModifyExpressionService.ExtractPublicNames(newFormulaText);
        var publicNamesInOldFormula = oldFormulaText != null ? IModifyExpressionService.ExtractPublicNames(oldFormulaText) : new List<string>();

        var allNamesInNewFormula = variableNamesInNewFormula.Concat(publicNamesInNewFormula).ToList();
        var allNamesInOldFormula = variableNamesInOldFormula.Concat(publicNamesInOldFormula).ToList();

        // Except is a set difference that also drops duplicates, so a name used twice in a formula
        // yields one lookup.
        var namesToAdd = allNamesInNewFormula.Except(allNamesInOldFormula).ToArray();
        var namesToRemove = allNamesInOldFormula.Except(allNamesInNewFormula).ToArray();

        if (namesToAdd.Length > 0)
        {
            // Finds every reference row in this application whose title is in namesToAdd. Each row
            // found becomes one nested row with this expression as parent and the referenced
            // expression as child.
            var references = await expressionApplicationReferenceRepository.GetAllWhereAsync(new ExpressionApplicationReferenceRepositoryFilter
            {
                Title = new StringFilter { ContainsIn = namesToAdd },
                ApplicationId = new PropertyFilter<int> { Equal = applicationId }
            }, cToken);

            var createNestedOperationResult = await nestedExpressionReferenceRepository.CreateRangeAsync(references.Select(x => new NestedExpressionReferenceRepositoryModel { ParentId = parentId, ChildId = x.ExpressionId }), cToken);

            if(createNestedOperationResult.Status == StatusOperation.Exception)
                return OperationResult.Error(createNestedOperationResult.Exception);
        }

        if (namesToRemove.Length > 0)
        {
            // Removal filters on the child's title rather than its id, which matches how the names
            // were extracted from the text.
            await nestedExpressionReferenceRepository.DeleteRangeWhereAsync(new NestedExpressionReferenceRepositoryFilter
            {
                ParentId = new PropertyFilter<int> { Equal = parentId },
                ChildTitle = new StringFilter { ContainsIn = namesToRemove }
            }, cToken);
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Updates a public expression and propagates a title change into the formulas that nest it.
    /// Both models may arrive without ExpressionId. In that case it is read from the reference row
    /// named by ExpressionPublicReferenceId and written back onto the caller's object.
    /// </summary>
    public async Task<OperationResult<PublicExpressionServiceModel>> UpdatePublicExpressionsAsync(PublicExpressionServiceModel publicExpression, PublicExpressionServiceModel oldPublicExpression, CancellationToken cToken = default)
    {
        if (!IsValidVariableTitle(publicExpression))
        {
            return OperationResult.Error<PublicExpressionServiceModel>(new WrongVariableTitleFormatException());
        }

        var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

        try
        {
            // ExpressionId 0 means only the reference id is known, so the expression id is
            // resolved through the reference row.
            if (oldPublicExpression.ExpressionId == 0)
            {
                var oldReference = await _expressionApplicationReferenceRepository.GetByIdAsync(oldPublicExpression.ExpressionPublicReferenceId, cToken);
                if (oldReference == null)
                {
                    return OperationResult.Error<PublicExpressionServiceModel>(new InvalidOperationException(
                        $"ExpressionApplicationReferenceRepositoryModel with id {oldPublicExpression.ExpressionPublicReferenceId} does not exist."));
                }

                oldPublicExpression.ExpressionId = oldReference.ExpressionId;
            }

            // For the new model a missing reference throws instead of returning an error result.
            // The exception leaves through the finally block, which disposes an owned transaction.
            if (publicExpression.ExpressionId == 0)
            {
                var reference = await _expressionApplicationReferenceRepository.GetByIdAsync(publicExpression.ExpressionPublicReferenceId, cToken);
                if (reference == null)
                {
                    throw new InvalidOperationException(
                        $"ExpressionApplicationReferenceRepositoryModel with id {publicExpression.ExpressionPublicReferenceId} does not exist.");
                }

                publicExpression.ExpressionId = reference.ExpressionId;
            }

            // Takes the old title and old expression id, because parents are found by child id and
            // their text still contains the old name.
            var updateExpressionReferenceOperation = await UpdatePublicLinkExpressionNameAsync(oldPublicExpression, publicExpression.Title, cToken);
            if (updateExpressionReferenceOperation.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(updateExpressionReferenceOperation.Exception);
            }

            // Passing ApplicationId makes UpdateExpressionAsync also recompute the field links and
            // nested links for the new text.
            var updateExpressionOperation = await UpdateExpressionAsync(new ExpressionRepositoryModel { Id = publicExpression.ExpressionId, FormulaText = publicExpression.FormulaText, IsSqlMode = publicExpression.IsSqlMode, Title = publicExpression.Title }, publicExpression.ApplicationId, cToken);
            if (updateExpressionOperation.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(updateExpressionOperation.Exception);
            }

            if (transaction is not null)
            {
                await transaction.CommitAsync(cToken);
            }

            return OperationResult.Success(publicExpression);
        }
        finally
        {
            if (transaction is not null)
                await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Overwrites title, text and SQL mode of an existing expression. When applicationId is given
    /// it also refreshes its field links and then its nested-expression links, diffed against the
    /// text stored before the update.
    /// </summary>
    public async Task<OperationResult<ExpressionRepositoryModel>> UpdateExpressionAsync(ExpressionRepositoryModel model, int? applicationId, CancellationToken cToken = default)
    {
        var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

        try
        {
            // The stored row is read before the update because its FormulaText is the old text
            // needed for the nested-name diff.
            var oldExpressionModelOperationResult = await _expressionRepository.GetByIdAsync(model.Id, cToken);

            if (oldExpressionModelOperationResult.Status != StatusOperation.Success)
            {
                return oldExpressionModelOperationResult;
            }

            var oldExpressionModel = oldExpressionModelOperationResult.Result;
            var newExpressionModel = new ExpressionRepositoryModel { Title = model.Title, Id = model.Id, FormulaText = model.FormulaText, IsSqlMode = model.IsSqlMode };

            var updateExpressionOperation = await _expressionRepository.UpdateAsync(model.Id, newExpressionModel, cToken);
            if (updateExpressionOperation.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(updateExpressionOperation.Exception);
            }

            // A null applicationId updates only the expression row and leaves all link rows as
            // they are. UpdateFormulaTextInExpressionsAsync relies on this when it only renames
            // references.
            if (applicationId != null)
            {
                var operationProcessDataSetFields = await ProcessDataSetFieldsAsync((int)applicationId, newExpressionModel.FormulaText, updateExpressionOperation.Result.Id, updateExpressionOperation.Result.IsSqlMode, cToken);
                if (operationProcessDataSetFields.Status == StatusOperation.Exception)
                {
                    // With SaveWithErrors the update, together with any link rows written before
                    // the failure, is committed and reported as success instead of an error.
                    if (await SaveWithErrorsAsync(transaction, model, cToken)) return OperationResult.Success(model);
                    return OperationResult.Error(operationProcessDataSetFields.Exception);
                }
                else if (operationProcessDataSetFields.Status == StatusOperation.Success)
                {
                    // Nested links are refreshed only after the field links succeeded; a field
                    // failure skips this step.
                    var operationNestedExpressions = await ProcessNestedExpressionsAsync((int)applicationId, updateExpressionOperation.Result.Id, newExpressionModel.FormulaText, oldExpressionModel.FormulaText, cToken);
                    if (operationNestedExpressions.Status != StatusOperation.Success)
                    {
                        if (await SaveWithErrorsAsync(transaction, model, cToken)) return OperationResult.Success(model);
                        return operationNestedExpressions;
                    }
                }
            }

            if (transaction is not null)
            {
                await transaction.CommitAsync(cToken);
            }

            return OperationResult.Success(model);
        }
        finally
        {
            if (transaction is not null)
                await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Inserts the expression and, with the id the repository assigned, builds its field links and
    /// then its nested links from scratch.
    /// </summary>
    public async Task<OperationResult<ExpressionRepositoryModel>> CreateExpressionAsync(ExpressionRepositoryModel model, int applicationId, CancellationToken cToken = default)
    {
        var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

        try
        {
            var operationCreateExpression = await _expressionRepository.CreateAsync(model, cToken);
            if (operationCreateExpression.Status == StatusOperation.Exception) return OperationResult.Error(operationCreateExpression.Exception);

            var operationProcessDataSetFields = await ProcessDataSetFieldsAsync(applicationId, model.FormulaText, operationCreateExpression.Result.Id, model.IsSqlMode, cToken);
            if (operationProcessDataSetFields.Status == StatusOperation.Exception)
            {
                // Even when saved with errors, the caller gets the created row and its id rather
                // than the failure.
                if (await SaveWithErrorsAsync(transaction, model, cToken)) return OperationResult.Success(operationCreateExpression.Result);
                else return OperationResult.Error(operationProcessDataSetFields.Exception);
            }
            else if (operationProcessDataSetFields.Status == StatusOperation.Success)
            {
                // Passing null as the old text makes every name in the formula count as new.
                var operationNestedExpressions = await ProcessNestedExpressionsAsync(applicationId, operationCreateExpression.Result.Id, model.FormulaText, null, cToken);
                if (operationNestedExpressions.Status != StatusOperation.Success)
                {
                    if (await SaveWithErrorsAsync(transaction, model, cToken)) return OperationResult.Success(operationCreateExpression.Result);
                    return operationNestedExpressions;
                }
            }

            if (transaction is not null)
            {
                await transaction.CommitAsync(cToken);
            }

            return OperationResult.Success(operationCreateExpression.Result);
        }
        finally
        {
            if (transaction is not null)
                await transaction.DisposeAsync();
        }
    }

    /// <summary>
    /// Returns true when the model asks to be kept despite link-processing errors, committing first
    /// if this call owns the transaction. Without an owned transaction it only signals success and
    /// leaves the commit to the outer owner.
    /// </summary>
    private async Task<bool> SaveWithErrorsAsync(IDbContextTransaction? transaction, ExpressionRepositoryModel model, CancellationToken cToken)
    {
        if (model.SaveWithErrors)
        {
            if (transaction is not null)
            {
                await transaction.CommitAsync(cToken);
            }

            return true;
        }

        return false;
    }

    /// <summary>
    /// Deletes only expressions that have no application reference row, so public expressions
    /// cannot be removed this way. When a reference exists it returns Abort and deletes nothing.
    /// </summary>
    public async Task<OperationResult> DeleteExpressionAsync(int expressionId, CancellationToken cToken = default)
    {
        var references = (await _expressionApplicationReferenceRepository.GetAllWhereAsync(new ExpressionApplicationReferenceRepositoryFilter { ExpressionId = new PropertyFilter<int> { Equal = expressionId } }, cToken)).FirstOrDefault();

        if (references == null)
        {
            var result = await _expressionRepository.DeleteByIdAsync(expressionId, cToken);
            return result.Status == StatusOperation.Exception ? OperationResult.Error(result.Exception) : OperationResult.Success();
        }

        return OperationResult.Abort();
    }

    /// <summary>
    /// Deletes the expression behind a public reference inside a transaction, failing if no
    /// reference row points at expressionId.
    /// </summary>
    public async Task<OperationResult> DeletePublicExpressionAsync(int expressionId, CancellationToken cToken = default)
    {
        var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

        try
        {
            var references = await _expressionApplicationReferenceRepository
                .GetAllWhereAsync(new ExpressionApplicationReferenceRepositoryFilter
                {
                    ExpressionId = new PropertyFilter<int> { Equal = expressionId }
                }, cToken);

            var reference = references.FirstOrDefault();

            if (references.IsNullOrEmpty() || reference == null)
            {
                return OperationResult.Error(new InvalidOperationException($"Expression-Application Reference with Expression ID = {expressionId} does not exist"));
            }

            // The reference was found by ExpressionId equal to expressionId, so this deletes that
            // same expression id.
            var result = await _expressionRepository.DeleteByIdAsync(reference.ExpressionId, cToken);

            if (result.Status == StatusOperation.Exception)
            {
                // The exception is converted to the OperationResult return type; returning before
                // the commit lets the finally block dispose an owned transaction.
                return result.Exception;
            }

            if (transaction is not null)
            {
                await transaction.CommitAsync(cToken);
            }
        }
        finally
        {
            if (transaction is not null)
                await transaction.DisposeAsync();
        }
        return OperationResult.Success();
    }

    /// <summary>
    /// Deletes every expression matching the filter through the repository. It opens no transaction
    /// of its own and does no link-table work here.
    /// </summary>
    public async Task<OperationResult> DeleteRangeWhereAsync(ExpressionRepositoryFilter filter, CancellationToken cToken = default)
    {
        await _expressionRepository.DeleteRangeWhereAsync(filter, cToken);
        return OperationResult.Success();
    }
    /// <summary>
    /// Syncs the field-link rows of expressionId with the fields the formula now uses. SQL mode
    /// asks the formula fields service for ids, and other text is parsed through
    /// GetFieldIdsFromFormula. Example: stored links to fields 3 and 5, formula now uses 5 and 7,
    /// so a link to 7 is created and the one for 3 is removed. It stops at the first failing write;
    /// links already written stay in the transaction.
    /// </summary>
    private async Task<OperationResult> ProcessDataSetFieldsAsync(int applicationId, string formulaText, int expressionId, 
        bool isSqlMode, CancellationToken cToken)
    {
        var existDataSetFieldsOperation = await _expressionFieldReferenceRepository.GetAllWhereAsync(new ExpressionFieldReferenceRepositoryFilter { ExpressionId = new PropertyFilter<int> { Equal = expressionId } }, cToken);
        if (existDataSetFieldsOperation.Status == StatusOperation.Exception) return OperationResult.Error(existDataSetFieldsOperation.Exception);
        var existDataSetFieldsIds = existDataSetFieldsOperation.Result.Select(s => s.DataSetFieldId).ToList();

        var currentDataSetFieldsIds = new List<int>();
        // Parsing and lookup failures, such as FieldNotFoundException from GetField, become an
        // Error result. Callers route that result to the SaveWithErrors decision.
        try
        {
            currentDataSetFieldsIds = isSqlMode ? _formulaFieldsService.GetFieldIdsFromFormulaSql(formulaText, applicationId).ToList()
            : GetFieldIdsFromFormula(formulaText, applicationId);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }

        // Except removes duplicates too, so a field used several times in one formula gets a
        // single link.
        var toAdd = currentDataSetFieldsIds.Except(existDataSetFieldsIds).ToList();
        var toDelete = existDataSetFieldsIds.Except(currentDataSetFieldsIds).ToList();

        foreach (var fieldId in toAdd)
        {
            var createOperationResult = await _expressionFieldReferenceRepository.CreateAsync(new ExpressionFieldReferenceRepositoryModel { DataSetFieldId = fieldId, ExpressionId = expressionId }, cToken);
            if (createOperationResult.Status == StatusOperation.Exception) return OperationResult.Error(createOperationResult.Exception);
        }

        foreach (var id in toDelete)
        {
            var deleteOperationResult = await _expressionFieldReferenceRepository.DeleteByIdAsync(id, cToken);
            if (deleteOperationResult.Status == StatusOperation.Exception) return OperationResult.Error(deleteOperationResult.Exception);
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Resolves a field by exact, case-sensitive column alias and data set name. A match only
    /// counts if its data set is also in DataSets. Otherwise it retries against the calendar data
    /// set name, e.g. appId 12 and data set Sales give 12_calendar_Sales, and throws
    /// FieldNotFoundException if that fails too.
    /// </summary>
    private DataSetFieldDTO GetField(string fieldAlias, string dsName, int appId)
    {
        var field = _applicationDataContainer.DataSetFields.FirstOrDefault(
            x => string.Equals(x.ColumnAlias, fieldAlias, StringComparison.Ordinal) &&
                string.Equals(x.DataSetName, dsName, StringComparison.Ordinal)
        );

        if (field != default && _applicationDataContainer.DataSets.Any(x => x.DataSetId == field.DataSetId))
            return field;

        var calendarName = $"{appId}_calendar_{dsName}";

        field = _applicationDataContainer.DataSetFields.FirstOrDefault(
            x => string.Equals(x.ColumnAlias, fieldAlias, StringComparison.Ordinal) &&
                string.Equals(x.DataSetName, calendarName, StringComparison.Ordinal)
        );

        if (field == default || !_applicationDataContainer.DataSets.Any(x => x.DataSetId == field.DataSetId))
            throw new FieldNotFoundException($"Field '{dsName}'[{fieldAlias}]", $"'{dsName}'[{fieldAlias}]");

        return field;
    }

    /// <summary>
    /// Rewrites the old title to newName inside the formula text of every parent expression that
    /// nests oldExpression, found through nested rows with ChildId equal to its id. Parents are
    /// written straight through the repository, so their own field and nested links are not
    /// recomputed here. It stops at the first failed update and leaves earlier parents rewritten
    /// within the caller's transaction.
    /// </summary>
    private async Task<IOperationResult> UpdatePublicLinkExpressionNameAsync(PublicExpressionServiceModel oldExpression, string newName, CancellationToken cToken)
    {
        var oldFormulaName = oldExpression.Title;

        // An ordinal comparison means a change of letter case alone still counts as a rename.
        if (string.Equals(oldFormulaName, newName, StringComparison.Ordinal))
        {
            return OperationResult.Success();
        }

        var expressionSequence = await _nestedExpressionReferenceRepository.GetAllWhereAsync(new NestedExpressionReferenceRepositoryFilter
        {
            ChildId = new PropertyFilter<int> { Equal = oldExpression.ExpressionId },
        }, cToken);

        if (expressionSequence.Status != StatusOperation.Success)
        {
            return expressionSequence.ToResult();
        }

        // Both slots are passed by ref, which lets the resolver store a factory it creates and
        // reuse it for later expressions in the loop.
        INameReplacerInFormulaAbstractFactory? factoryByRegex = null;
        INameReplacerInFormulaAbstractFactory? factoryByTree = null;

        foreach (var seq in expressionSequence.Result)
        {
            var expression = seq.Parent;
            var formulaString = expression.FormulaText;

            // The replacer factory is chosen by the parent's SQL mode, since it is the parent's
            // text being edited.
            var nameReplacerFactory = ResolveNameReplacerFactoryBySqlMode(expression.IsSqlMode, ref factoryByRegex, ref factoryByTree);

            // The kind of name being replaced follows the renamed child: a variable name or a
            // formula name.
            var nameReplacer = oldExpression.IsVariable
                ? nameReplacerFactory.CreateVariableNameReplacer(formulaString)
                : nameReplacerFactory.CreateFormulaNameReplacer(formulaString);

            // Parents whose text no longer contains the old name are left untouched and cost no
            // write.
            if (!nameReplacer.ContainsNameInFormula(oldFormulaName)) continue;

            nameReplacer.ReplaceNameInFormula(oldFormulaName, newName);

            var expressionNewName = nameReplacer.Formula;

            var updateExpression = await _expressionRepository.UpdateAsync(expression.Id, new ExpressionRepositoryModel
            {
                Id = expression.Id,
                FormulaText = expressionNewName,
                Title = expression.Title,
                IsSqlMode = expression.IsSqlMode
            }, cToken) ;

            if (updateExpression.Status != StatusOperation.Success)
            {
                return updateExpression.ToResult();
            }
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Rewrites formulas after a data set or column rename of the field dataSetFieldId, optionally
    /// limited to one application. It does nothing if both names are unchanged. It begins no
    /// transaction itself, so each expression is committed by UpdateExpressionAsync unless a caller
    /// already holds one. It returns at the first failed update.
    /// </summary>
    public async Task<IOperationResult> UpdateFormulaTextInExpressionsAsync(string oldColumnAlias,string newColumnAlias, string oldDataSetName, string newDataSetName, int dataSetFieldId,
                                                                          int? appId = default, CancellationToken cancellationToken = default)
    {
        var columnAliasChanged = !string.Equals(oldColumnAlias, newColumnAlias, StringComparison.Ordinal);
        var dataSetNameChanged = !string.Equals(oldDataSetName, newDataSetName, StringComparison.Ordinal);

        if (!columnAliasChanged && !dataSetNameChanged)
        {
            return OperationResult.Success();
        }

        var expressionsOperation = await _expressionFieldReferenceRepository.GetAllWhereAsync(
            new ExpressionFieldReferenceRepositoryFilter
            {
                DataSetFieldId = new PropertyFilter<int> { Equal = dataSetFieldId },
                ApplicationIds = appId.HasValue ? [appId.Value] : null
            },
            cancellationToken);

        if (expressionsOperation.Status != StatusOperation.Success)
        {
            return expressionsOperation;
        }

        if (expressionsOperation.Result == null || expressionsOperation.Result.Count == 0)
        {
            return OperationResult.Success();
        }

        INameReplacerInFormulaAbstractFactory? factoryByRegex = null;
        INameReplacerInFormulaAbstractFactory? factoryByTree = null;

        foreach (var expression in expressionsOperation.Result)
        {
            var currentFormula = expression.FormulaText;

            var nameReplacerFactory = ResolveNameReplacerFactoryBySqlMode(expression.IsSqlMode, ref factoryByRegex, ref factoryByTree);

            // The data set name is replaced first, because the field replacer below is scoped to
            // newDataSetName. Example: 'Orders'[Amt] renamed to 'Sales'[Total] becomes
            // 'Sales'[Amt] and then 'Sales'[Total].
            if (dataSetNameChanged)
            {
                var dataSetReplacer = nameReplacerFactory.CreateDataSetNameReplacer(currentFormula);
                dataSetReplacer.ReplaceNameInFormula(oldDataSetName, newDataSetName);
                currentFormula = dataSetReplacer.Formula;
            }

            if (columnAliasChanged)
            {
                var fieldReplacer = nameReplacerFactory.CreateDataSetFieldNameReplacer(currentFormula, newDataSetName);
                fieldReplacer.ReplaceNameInFormula(oldColumnAlias, newColumnAlias);
                currentFormula = fieldReplacer.Formula;
            }

            var updateModel = new ExpressionRepositoryModel
            {
                Title = expression.Title,
                Id = expression.ExpressionId,
                FormulaText = currentFormula,
                IsSqlMode = expression.IsSqlMode
            };

            // A null applicationId updates only the text: the field id is unchanged, so the link
            // rows stay valid.
            var updateOperation = await UpdateExpressionAsync(updateModel, null, cancellationToken);

            if (updateOperation.Status != StatusOperation.Success)
            {
                return updateOperation;
            }
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Protected and virtual so a subclass can supply other name-replacer factories; by default it
    /// defers to the shared helper.
    /// </summary>
    protected virtual INameReplacerInFormulaAbstractFactory ResolveNameReplacerFactoryBySqlMode(bool isSqlMode,
        ref INameReplacerInFormulaAbstractFactory? factoryByRegex,
        ref INameReplacerInFormulaAbstractFactory? factoryByTree)
    {
        return NameReplacerInFormulaFactoryHelper.ResolveFactoryBySqlMode(isSqlMode, ref factoryByRegex, ref factoryByTree);
    }

    /// <summary>
    /// Parses non-SQL formula text into a tree and maps each data set and column pair it lists to a
    /// field id through GetField. Empty or null text yields an empty list without parsing. The list
    /// may hold repeats, and GetField exceptions pass through to the caller.
    /// </summary>
    private List<int> GetFieldIdsFromFormula(string sourceStr, int appId)
    {
        var fields = new List<int>();

        if (string.IsNullOrEmpty(sourceStr))
            return fields;

        // The generator gets two fresh, empty dictionaries and null, since only the tree's field
        // references are needed here.
        var formulaGenerator = new FormulaGenerator(_localizerFormulasApiController, new Dictionary<string, string>(), new Dictionary<string, string>(), null);

        var tree = formulaGenerator.GetTree(sourceStr);
        var result = tree.GetDataSetFields();

        foreach (var (dsName, fieldAlias) in result)
        {
            var field = GetField(fieldAlias, dsName, appId);
            fields.Add(field.Id);
        }

        return fields;
    }
}
