/*
 * Keeps stored formula expressions in step with their text. It creates, updates and deletes
 * expressions. It also maintains two kinds of link rows: expression-to-dataset-field references
 * and parent-to-child nested expression references. On create or update, the expression row is
 * saved first. ProcessDataSetFieldsAsync then diffs the field ids parsed from the formula against
 * the stored field references. If that completes, ProcessNestedExpressionsAsync diffs the variable
 * and public names between the old and new text. Rename paths rewrite the formula text of other
 * expressions that use a changed title, dataset name or column alias. Each entry point asks the
 * transaction manager for a transaction and commits only a non-null one it received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Localization;
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.ApiControllers.Formulas;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.QueryOptimization.DataWindows;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Formulas.Helpers.NameReplacers;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.Formulas.GardeBex.Generators;
using ZaldeTec.Formulas.Visitors;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Repositories.Implementation.DataConfigs;
using ZaldeTec.Repositories.Implementation.DataConfigs.ReportingGroups;
using ZaldeTec.Repositories.Implementation.DataSetFields;
using ZaldeTec.Repositories.Implementation.Dimensions;
using ZaldeTec.Repositories.Implementation.DimensionsDataSetFields;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Implementation.ExpressionBasedDataSetFields;
using ZaldeTec.Repositories.Implementation.PgaIndicatorEntities;
using ZaldeTec.Repositories.Implementation.RankingEntities;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.ApplicationMembers;
using ZaldeTec.Repositories.Interfaces.DataConfigs;
using ZaldeTec.Repositories.Interfaces.DataConfigs.ReportingGroups;
using ZaldeTec.Repositories.Interfaces.DataConfigs.Suppliers;
using ZaldeTec.Repositories.Interfaces.DataSetFields;
using ZaldeTec.Repositories.Interfaces.Dimensions;
using ZaldeTec.Repositories.Interfaces.DimensionsDataSetFields;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.Interfaces.ExpressionBasedDataSetFields;
using ZaldeTec.Repositories.Interfaces.PgaIndicatorEntities;
using ZaldeTec.Repositories.Interfaces.RankingEntities;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Services.RepositoryService;

/// <summary>
/// Service over the expression, expression-application reference, nested reference and field
/// reference repositories. Public expressions are expression rows plus an expression-application
/// reference carrying ApplicationId and IsVariable.
/// </summary>
public sealed class ModifyExpressionService : IModifyExpressionService
{
    private readonly IExpressionApplicationReferenceRepository _expressionApplicationReferenceRepository;
    private readonly IExpressionRepository _expressionRepository;
    private readonly INestedExpressionReferenceRepository _nestedExpressionReferenceRepository;
    private readonly IExpressionFieldReferenceRepository _expressionFieldReferenceRepository;
    /// <summary>
    /// Source of the dataset and field lists that GetField searches when resolving field names
    /// found in non-SQL formulas.
    /// </summary>
    private readonly IApplicationDataContainer _applicationDataContainer;
    /// <summary>
    /// Only passed to the FormulaGenerator that parses non-SQL formulas in PixelSqlCompilation.
    /// </summary>
    private readonly IStringLocalizer<FormulasApiController> _localizerFormulasApiController;
    /// <summary>
    /// Every transactional method calls BeginTransactionIfNotExistsAsync on it. A non-null return
    /// is committed by that method; a null return means the method commits nothing itself.
    /// </summary>
    private readonly ITransactionManager<ZaldeTecDatabaseContext> _transactionManager;
    /// <summary>
    /// Used only to get field ids from SQL-mode formulas in ProcessDataSetFieldsAsync.
    /// </summary>
    private readonly IFormulasService _formulasService;

    public ModifyExpressionService(
        IExpressionApplicationReferenceRepository expressionApplicationReferenceRepository,
        IExpressionRepository expressionRepository,
        INestedExpressionReferenceRepository nestedExpressionReferenceRepository,
        IExpressionFieldReferenceRepository expressionFieldReferenceRepository,
        IApplicationDataContainer applicationDataContainer,
        IStringLocalizer<FormulasApiController> localizerFormulasApiController,
        IFormulasService formulasService,
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager)
    {
        _expressionApplicationReferenceRepository = expressionApplicationReferenceRepository;
        _expressionRepository = expressionRepository;
        _nestedExpressionReferenceRepository = nestedExpressionReferenceRepository;
        _expressionFieldReferenceRepository = expressionFieldReferenceRepository;
        _applicationDataContainer = applicationDataContainer;
        _localizerFormulasApiController = localizerFormulasApiController;
        _transactionManager = transactionManager;
        _formulasService = formulasService;
    }

    /// <summary>
    /// Creates a new log of <see cref="ExpressionRepositoryModel"/> with <see cref="ExpressionApplicationReferenceRepositoryModel"/>
    /// </summary>
    public async Task<OperationResult<PublicExpressionServiceModel>> CreatePublicExpressionAsync(PublicExpressionServiceModel expressionModel, CancellationToken cToken = default)
    {
        // The transaction is disposed when the method exits. Any early return below leaves it
        // uncommitted, and disposing an uncommitted EF Core transaction rolls it back, so a failed
        // create leaves no expression row behind.
        await using IDbContextTransaction? transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);

        // Only title, SQL mode and formula text are copied into the new expression.
        // CreateExpressionAsync also builds the field and nested references for this
        // ApplicationId, and it opens its own transaction only if the manager reports none exists.
        OperationResult<ExpressionRepositoryModel> createExpressionOperationResult = await CreateExpressionAsync(
        new()
            {
                Title = expressionModel.Title,
                IsSqlMode = expressionModel.IsSqlMode,
                FormulaText = expressionModel.FormulaText
            },
        expressionModel.ApplicationId,
        cToken
        );

        // Any status other than Completed is passed back converted to this method's result type,
        // so the reference row below is never created for a failed expression.
        if (createExpressionOperationResult.Status != StatusOperation.Completed)
        {
            return createExpressionOperationResult.ToResult();
        }

        int createdExpressionId = createExpressionOperationResult.Result.Id;
        // Links the new expression to the application as a public expression. IsVariable is stored
        // here and later selects which name replacer a rename uses.
        await _expressionApplicationReferenceRepository.CreateAsync(new ExpressionApplicationReferenceRepositoryModel
        {
            ApplicationId = expressionModel.ApplicationId,
            IsVariable = expressionModel.IsVariable,
            ExpressionId = createdExpressionId
        }, cToken);

        if (transaction != null)
        {
            await transaction.CommitAsync(cToken);
        }

        // Returns a copy of the input record with the new expression id filled in; the input model
        // itself is left unchanged.
        return OperationResult.Success(expressionModel with { ExpressionId = createdExpressionId });
    }


    /// <summary>
    /// Syncs nested references from the names in the formula. Variable and public names are merged,
    /// then old and new sets are diffed. Example: old names {a, b} and new names {b, c} give toAdd
    /// {c} and toRemove {a}. A null oldFormulaText, as used on create, makes every name in the new
    /// text an addition. Except also removes duplicates, so a name used twice adds one link.
    /// </summary>
    public async Task<OperationResult> ProcessNestedExpressionsAsync(int applicationId, int parentId, string newFormulaText, string? oldFormulaText = null, CancellationToken cToken = default)
    {
        List<string> newVars = IModifyExpressionService.ExtractVariableNames(newFormulaText);
        List<string> oldVars = oldFormulaText != null
            ? IModifyExpressionService.ExtractVariableNames(oldFormulaText)
            : new List<string>();

        List<string> newPublics = IModifyExpressionService.ExtractPublicNames(newFormulaText);
        List<string> oldPublics = oldFormulaText != null
            ? IModifyExpressionService.ExtractPublicNames(oldFormulaText)
            : new List<string>();

        List<string> allNewVars = newVars.Concat(newPublics).ToList();
        List<string> allOldVars = oldVars.Concat(oldPublics).ToList();
        string[] toAdd = allNewVars.Except(allOldVars).ToArray();
        string[] toRemove = allOldVars.Except(allNewVars).ToArray();

        if (toAdd.Length > 0)
        {
            // Resolves the added names to public expressions of this application by title. A name
            // with no matching reference row simply creates no nested link.
            List<ExpressionApplicationReferenceRepositoryModel> expressionApplicationReferenceRepositoryModels = await _expressionApplicationReferenceRepository
                .GetAllWhereAsync(new()
                {
                    Title = new()
                    {
                        ContainsIn = toAdd
                    },
                    ApplicationId = new PropertyFilter<int>
                    {
                        Equal = applicationId
                    }
                }, cToken);

            // One nested link per matched expression, with the edited expression as parent and the
            // referenced expression as child.
            OperationResult<IEnumerable<NestedExpressionReferenceRepositoryModel>> createRangeOperation = await _nestedExpressionReferenceRepository
                .CreateRangeAsync(expressionApplicationReferenceRepositoryModels.Select(x => new NestedExpressionReferenceRepositoryModel
                {
                    ParentId = parentId,
                    ChildId = x.ExpressionId
                }), cToken);

            // Only a Faulted status stops processing here; any other non-Completed status falls
            // through to the removal step.
            if (createRangeOperation.Status == StatusOperation.Faulted)
            {
                return OperationResult.Error(createRangeOperation.Exception);
            }
        }

        if (toRemove.Length > 0)
        {
            // Removed links are matched by the parent id and the child's title, not by child id,
            // which is why the old formula text must still hold the old names.
            OperationResult deletedRangeOperation = await _nestedExpressionReferenceRepository
                .DeleteRangeWhereAsync(new()
                {
                    ParentId = new PropertyFilter<int>
                    {
                        Equal = parentId
                    },
                    ChildTitle = new()
                    {
                        ContainsIn = toRemove
                    }
                }, cToken);

            if (deletedRangeOperation.Status == StatusOperation.Faulted)
            {
                return OperationResult.Error(deletedRangeOperation.Exception);
            }
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Updates a public expression and its associated <see cref="ExpressionRepositoryModel"/>
    /// </summary>
    public async Task<OperationResult<PublicExpressionServiceModel>> UpdatePublicExpressionsAsync(
        PublicExpressionServiceModel publicExpression,
        PublicExpressionServiceModel oldPublicExpression,
        CancellationToken cToken = default)
    {
        // The catch below turns every exception into an Error result, including the
        // InvalidOperationException thrown when the new model's reference is missing. Callers
        // therefore only ever see an OperationResult.
        try
        {
            await using IDbContextTransaction? transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);
            // resolves the expression id from the expression-application reference when it is not set

            if (oldPublicExpression.ExpressionId == 0)
            {
                // An ExpressionId of 0 is treated as unset. The id is then looked up through
                // ExpressionPublicReferenceId and written back onto the caller's model object.
                ExpressionApplicationReferenceRepositoryModel? expressionApplicationReferenceRepositoryModel =
                    await _expressionApplicationReferenceRepository.GetByIdAsync(
                        oldPublicExpression.ExpressionPublicReferenceId,
                        cToken);

                if (expressionApplicationReferenceRepositoryModel is null)
                {
                    return OperationResult.Error(new InvalidOperationException(
                        $"ExpressionApplicationReferenceRepositoryModel with id {oldPublicExpression.ExpressionPublicReferenceId} does not exist."));
                }

                oldPublicExpression.ExpressionId = expressionApplicationReferenceRepositoryModel.ExpressionId;
            }
            // ----------------------------------------------------------------------
            // if the expression application reference is not found, throw an exception
            // otherwise it sets the expression id from the expression application reference to the public expression
            // ----------------------------------------------------------------------

            if (publicExpression.ExpressionId == 0)
            {
                ExpressionApplicationReferenceRepositoryModel? expressionApplicationReferenceRepositoryModel =
                    await _expressionApplicationReferenceRepository.GetByIdAsync(
                        publicExpression.ExpressionPublicReferenceId,
                        cToken);

                if (expressionApplicationReferenceRepositoryModel is null)
                {
                    throw new InvalidOperationException(
                        $"ExpressionApplicationReferenceRepositoryModel with id {publicExpression.ExpressionPublicReferenceId} does not exist.");
                }

                publicExpression.ExpressionId = expressionApplicationReferenceRepositoryModel.ExpressionId;
            }
            // ----------------------------------------------------------------------

            // if the title changed, ensures NestedExpressions referencing the old title are updated
            IOperationResult updateVariableTitleOptionResult = await UpdatePublicLinkExpressionNameAsync(
                oldPublicExpression,
                publicExpression.Title,
                cToken
            );

            // A failed rename returns before the expression is updated. The disposed transaction
            // then rolls back any parent formulas already rewritten.
            if (updateVariableTitleOptionResult.Status == StatusOperation.Faulted)
            {
                return OperationResult.Error(updateVariableTitleOptionResult.Exception);
            }

            // expression model to update
            OperationResult<ExpressionRepositoryModel> updateExpressionOperation = await UpdateExpressionAsync(
                new()
                {
                    Id = publicExpression.ExpressionId,
                    FormulaText = publicExpression.FormulaText,
                    IsSqlMode = publicExpression.IsSqlMode,
                    Title = publicExpression.Title
                },
                publicExpression.ApplicationId,
                cToken
            );

            if (updateExpressionOperation.Status == StatusOperation.Faulted)
            {
                return OperationResult.Error(updateExpressionOperation.Exception);
            }

            if (transaction != null)
            {
                await transaction.CommitAsync(cToken);
            }

            // Returns the caller's model, which now carries the resolved ExpressionId if it was 0
            // on entry.
            return OperationResult.Success(publicExpression);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Updates a single formula expression and its fields
    /// </summary>
    /// <remarks>
    /// - updates the title and formula field
    /// - when an application id is given, updates the expression fields associations and the nested references
    /// </remarks>
    public async Task<OperationResult<ExpressionRepositoryModel>> UpdateExpressionAsync(ExpressionRepositoryModel model, int? applicationId, CancellationToken cToken = default)
    {
        // Not declared with await using; the finally block disposes it instead, so every return
        // path releases it and skips the commit.
        IDbContextTransaction? transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);
        try
        {
            OperationResult<ExpressionRepositoryModel> getByIdExpressionResult =
                await _expressionRepository.GetByIdAsync(model.Id, cToken);

            // For example, a missing expression returns its non-Completed result unchanged and
            // nothing is written.
            if (getByIdExpressionResult.Status != StatusOperation.Completed)
            {
                return getByIdExpressionResult;
            }

            // The stored formula text is kept so ProcessNestedExpressionsAsync can diff old names
            // against new ones after the row is overwritten.
            ExpressionRepositoryModel oldExpressionModel = getByIdExpressionResult.Result!;
            // expression model to update
            ExpressionRepositoryModel newExpressionModel = new()
            {
                Title = model.Title,
                Id = model.Id,
                FormulaText = model.FormulaText,
                IsSqlMode = model.IsSqlMode
            };

            // Only title, id, formula text and SQL mode from the input are written. Other
            // properties of the input model are not passed to the repository.
            OperationResult<ExpressionRepositoryModel> updateExpressionOperation = await _expressionRepository.UpdateAsync(
                model.Id,
                newExpressionModel,
                cToken
            );

            if (updateExpressionOperation.Status == StatusOperation.Faulted)
            {
                return OperationResult.Error(updateExpressionOperation.Exception);
            }

            // A null application id skips all reference processing.
            // UpdateFormulaTextInExpressionsAsync uses this to rewrite text without recomputing
            // links.
            if (applicationId.HasValue)
            {
                OperationResult processDataSetFieldsOperation = await ProcessDataSetFieldsAsync(
                    applicationId.Value,
                    newExpressionModel.FormulaText,
                    updateExpressionOperation.Result!.Id,
                    updateExpressionOperation.Result!.IsSqlMode,
                    cToken
                );

                // With SaveWithErrors set, a faulted field sync is tolerated. The expression
                // update is still committed, but the nested-reference step below is skipped
                // because it runs only after a Completed field sync.
                if (processDataSetFieldsOperation.Status == StatusOperation.Faulted && model.SaveWithErrors == false)
                {
                    return OperationResult.Error(processDataSetFieldsOperation.Exception);
                }

                if (processDataSetFieldsOperation.Status == StatusOperation.Completed)
                {
                    OperationResult processNestedExpressionResult = await ProcessNestedExpressionsAsync(
                        applicationId.Value,
                        updateExpressionOperation.Result!.Id,
                        newExpressionModel.FormulaText,
                        oldExpressionModel.FormulaText,
                        cToken
                    );

                    // Any non-Completed nested result, not only Faulted, returns before the
                    // commit.
                    if (processNestedExpressionResult.Status != StatusOperation.Completed)
                    {
                        return processNestedExpressionResult;
                    }
                }
            }

            if (transaction != null)
            {
                await transaction.CommitAsync(cToken);
            }

            // Returns the input model rather than the repository's updated record.
            return OperationResult.Success(model);
        }
        finally
        {
            if (transaction != null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    /// <inheritdoc cref="IModifyExpressionService.CreateExpressionAsync"/>
    public async Task<OperationResult<ExpressionRepositoryModel>> CreateExpressionAsync(ExpressionRepositoryModel model, int applicationId, CancellationToken cToken = default)
    {
        // Same transaction pattern as UpdateExpressionAsync: begin if none exists, commit a
        // non-null one on success, and always dispose it in finally.
        IDbContextTransaction? transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);
        try
        {
            OperationResult<ExpressionRepositoryModel> operationCreateExpression = await _expressionRepository.CreateAsync(
                model,
                cToken
            );

            if (operationCreateExpression.Status == StatusOperation.Faulted)
            {
                return OperationResult.Error(operationCreateExpression.Exception);
            }

            // Field references are built from the model's text and SQL mode. The new row's id is
            // taken from the repository result.
            OperationResult processDataSetFieldsOperation = await ProcessDataSetFieldsAsync(
                applicationId,
                model.FormulaText,
                operationCreateExpression.Result.Id,
                model.IsSqlMode,
                cToken
            );

            // With SaveWithErrors true, an expression whose fields cannot all be resolved is still
            // saved and committed, but without nested references.
            if (processDataSetFieldsOperation.Status == StatusOperation.Faulted && model.SaveWithErrors == false)
            {
                return OperationResult.Error(processDataSetFieldsOperation.Exception);
            }

            if (processDataSetFieldsOperation.Status == StatusOperation.Completed)
            {
                // Passing null as the old text makes every variable and public name in the formula
                // a new nested link.
                OperationResult processNestedExpressionResult = await ProcessNestedExpressionsAsync(
                    applicationId,
                    operationCreateExpression.Result.Id,
                    model.FormulaText,
                    null,
                    cToken
                );
                if (processNestedExpressionResult.Status != StatusOperation.Completed)
                {
                    return processNestedExpressionResult;
                }
            }
            if (transaction != null)
            {
                await transaction.CommitAsync(cToken);
            }
            // Returns the repository's created record, including its generated id.
            return OperationResult.Success(operationCreateExpression.Result);
        }
        finally
        {
            if (transaction != null)
            {
                await transaction.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Deletes only expressions that no application references. If any expression-application
    /// reference points at the id, the result is Abort, not Error, and nothing is deleted. No
    /// transaction is opened here.
    /// </summary>
    public async Task<OperationResult> DeleteExpressionAsync(int expressionId, CancellationToken cToken = default)
    {
        try
        {
            ExpressionApplicationReferenceRepositoryModel? expressionApplicationReference = (await _expressionApplicationReferenceRepository.GetAllWhereAsync(new()
            {
                ExpressionId = new PropertyFilter<int>
                {
                    Equal = expressionId
                }
            }
            , cToken)).FirstOrDefault();
            if (expressionApplicationReference != null)
            {
                return OperationResult.Abort();
            }

            OperationResult deleteResult = await _expressionRepository.DeleteByIdAsync(expressionId, cToken);
            // Any status other than Faulted from the repository is reported as Success.
            return deleteResult.Status == StatusOperation.Faulted ? OperationResult.Error(deleteResult.Exception) : OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// delete public expressions
    /// <br /> returns <see cref="OperationResult.Success"/> when operation succeeds, <see cref="OperationResult.Error(Exception)"/> otherwise
    /// </summary>
    public async Task<OperationResult> DeletePublicExpressionAsync(int expressionId, CancellationToken cToken = default)
    {
        try
        {
            // Disposal without a commit, on the error returns or when an exception is caught,
            // rolls back anything done inside this transaction.
            await using IDbContextTransaction? transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken);
            // retrieve public variable id, given expression id
            List<ExpressionApplicationReferenceRepositoryModel> expressionToDelete = await _expressionApplicationReferenceRepository.GetAllWhereAsync(new()
            {
                ExpressionId = new PropertyFilter<int>
                {
                    Equal = expressionId
                }
            }
            , cToken);
            ExpressionApplicationReferenceRepositoryModel? expressionApplicationReferenceRepositoryModel = expressionToDelete.FirstOrDefault();
            // delete only if the expression-application reference exists
            if (expressionToDelete.IsNullOrEmpty() || expressionApplicationReferenceRepositoryModel == null)
            {
                return OperationResult.Error(new InvalidOperationException($"Expression-Application Reference with Expression ID = {expressionId.ToString()} does not exist"));
            }
            else
            {
                // Deletes the expression row by the id taken from the reference, which equals the
                // expressionId filter value used above.
                OperationResult deletePublicExpressionOperationResult = await _expressionRepository.DeleteByIdAsync(expressionApplicationReferenceRepositoryModel.ExpressionId, cToken);
                // delete operation failed
                if (deletePublicExpressionOperationResult.Status == StatusOperation.Faulted)
                {
                    // The repository's exception is returned directly, relying on its conversion
                    // to OperationResult, and the transaction is disposed without committing.
                    return deletePublicExpressionOperationResult.Exception!;
                }
                else if (transaction != null)
                {
                    await transaction.CommitAsync(cToken);
                }
            }

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <inheritdoc cref="IExpressionRepository.DeleteRangeWhereAsync(ExpressionRepositoryFilter, CancellationToken)"/>
    public Task<OperationResult> DeleteRangeWhereAsync(ExpressionRepositoryFilter filter, CancellationToken cToken = default)
    {
        // Pass-through to the repository. No transaction or reference processing happens here.
        return _expressionRepository.DeleteRangeWhereAsync(filter, cToken);
    }

    /// <summary>
    /// Syncs field references for one expression by diffing stored DataSetFieldIds against those
    /// found in the formula. Example: stored {5, 7} and referenced {7, 9} give one creation for 9
    /// and one deletion for 5. Any exception, including FieldNotFoundException from GetField, is
    /// caught and returned as an Error. That Error is what SaveWithErrors lets callers tolerate.
    /// </summary>
    private async Task<OperationResult> ProcessDataSetFieldsAsync(
        int applicationId,
        string formulaText,
        int expressionId,
        bool isSqlMode,
        CancellationToken cToken
    )
    {
        try
        {
            OperationResult<List<ExpressionFieldReferenceRepositoryModel>> getExpressionFieldReferencesOperation = await _expressionFieldReferenceRepository
                .GetAllWhereAsync(new ExpressionFieldReferenceRepositoryFilter
                {
                    ExpressionId = new PropertyFilter<int>
                    {
                        Equal = expressionId
                    }
                }, cToken);

            if (getExpressionFieldReferencesOperation.Status == StatusOperation.Faulted)
            {
                return OperationResult.Error(getExpressionFieldReferencesOperation.Exception);
            }

            // Retrieve current field associations for the expression
            List<int> currentFields = getExpressionFieldReferencesOperation.Result!.Select(s => s.DataSetFieldId).ToList();

            List<int> referencedFields = new();

            // based on formula mode, retrieves the referenced fields
            if (isSqlMode)
            {
                // SQL-mode formulas are parsed by the formulas service. The result is materialized
                // to a list for the set differences below.
                referencedFields = _formulasService.GetFieldIdsFromFormulaSqlAsync(formulaText, applicationId).ToList();
            }
            else
            {
                // Non-SQL formulas are parsed locally. Every field must resolve through GetField,
                // or the whole sync fails.
                referencedFields = PixelSqlCompilation(formulaText, applicationId);
            }

            // Except yields distinct values, so a field used several times in the formula produces
            // at most one new reference.
            List<int> toAdd = referencedFields.Except(currentFields).ToList();
            List<int> toDelete = currentFields.Except(referencedFields).ToList();

            // first adds new expression field references
            // then deletes the ones that are no longer needed
            foreach (int added in toAdd)
            {
                // Each reference is created one at a time, and the first failure returns
                // immediately. Rows already created remain inside the caller's transaction and are
                // rolled back only if the caller returns without committing.
                OperationResult<ExpressionFieldReferenceRepositoryModel> createdExpressionFieldOperation = await _expressionFieldReferenceRepository
                .CreateAsync(new ExpressionFieldReferenceRepositoryModel()
                {
                    DataSetFieldId = added,
                    ExpressionId = expressionId
                }, cToken);
                if (createdExpressionFieldOperation.Status == StatusOperation.Faulted)
                {
                    return OperationResult.Error(createdExpressionFieldOperation.Exception);
                }
            }

            foreach (int deleted in toDelete)
            {
                // Each value in toDelete, which holds DataSetFieldIds, is passed to
                // DeleteByIdAsync.
                OperationResult deletedExpressionFieldOperation = await _expressionFieldReferenceRepository
                .DeleteByIdAsync(deleted, cToken);
                if (deletedExpressionFieldOperation.Status == StatusOperation.Faulted)
                {
                    return OperationResult.Error(deletedExpressionFieldOperation.Exception);
                }
            }

            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Resolves a dataset and column alias pair to a field using exact, case-sensitive ordinal
    /// matches. A field counts only if its dataset is also in the container's dataset list. If the
    /// named dataset has no such field, it retries with the application's calendar dataset name.
    /// For example, appId 12 and dsName "Sales" try "12_calendar_Sales". If both fail, it throws
    /// FieldNotFoundException.
    /// </summary>
    private DataSetFieldDTO GetField(string fieldAlias, string dsName, int appId)
    {
        string? calendarName = null;

        DataSetFieldDTO? field = _applicationDataContainer.DataSetFields
            .FirstOrDefault(x => string.Equals(x.ColumnAlias, fieldAlias, StringComparison.Ordinal)
                                && string.Equals(x.DataSetName, dsName, StringComparison.Ordinal));

        if (field != default(DataSetFieldDTO) && _applicationDataContainer.DataSets.Any(x => x.DataSetId == field.DataSetId))
        {
            return field;
        }

        calendarName = $"{appId}_calendar_{dsName}";
        field = _applicationDataContainer.DataSetFields
                .FirstOrDefault(x => string.Equals(x.ColumnAlias, fieldAlias, StringComparison.Ordinal)
                                && string.Equals(x.DataSetName, calendarName, StringComparison.Ordinal));

        // Checks the same two conditions as the first lookup: the field must exist and its dataset
        // must be loaded.
        if (field == default(DataSetFieldDTO) || !_applicationDataContainer.DataSets.Any(x => x.DataSetId == field.DataSetId))
        {
            throw new FieldNotFoundException($"Field '{dsName}'[{fieldAlias}]", $"'{dsName}'[{fieldAlias}]");
        }

        return field;
    }

    /// <summary>
    /// Updates the title of an expression (public variables) and all nested references
    /// </summary>
    private async Task<IOperationResult> UpdatePublicLinkExpressionNameAsync(PublicExpressionServiceModel oldExpression, string newName,
        CancellationToken cToken)
    {
        // Titles are compared ordinally, so a case-only change such as "Total" to "total" still
        // counts as a rename and rewrites the parents.
        string oldName = oldExpression.Title;

        if (string.Equals(oldName, newName, StringComparison.Ordinal))
        {
            return OperationResult.Success();
        }

        // Finds every nested link where the renamed expression is the child; each link's Parent is
        // an expression whose formula may contain the old name.
        OperationResult<List<NestedExpressionReferenceRepositoryModel>> referenceRepositoryOperationResult = await _nestedExpressionReferenceRepository.GetAllWhereAsync(new NestedExpressionReferenceRepositoryFilter
        {
            ChildId = new PropertyFilter<int>
            {
                Equal = oldExpression.ExpressionId
            }
        }
        , cToken);

        // Any non-Completed lookup is returned converted; no parent has been touched at that
        // point.
        if (referenceRepositoryOperationResult.Status != StatusOperation.Completed)
        {
            return referenceRepositoryOperationResult.ToResult();
        }

        // Use INameReplacerInFormula to replace in all parents
        INameReplacerInFormulaAbstractFactory? nameReplacerFormulaFactory = null;
        // Both factories start null and are passed by reference to the helper for each parent.
        // This lets one factory per SQL mode be kept across the loop instead of resolved anew each
        // time.
        INameReplacerInFormulaAbstractFactory? nameReplacerSqlFormulaFactory = null;

        foreach (NestedExpressionReferenceRepositoryModel reference in referenceRepositoryOperationResult.Result!)
        {
            Models.DataConfigs.Expression parent = reference.Parent;
            string updatedFormula = parent.FormulaText;

            INameReplacerInFormulaAbstractFactory factory = NameReplacerInFormulaFactoryHelper.ResolveFactoryBySqlMode(
                parent.IsSqlMode,
                ref nameReplacerFormulaFactory,
                ref nameReplacerSqlFormulaFactory);

            // IsVariable from the public expression picks the variable-name or formula-name
            // replacer, so the old name is matched in the form that kind of reference takes in the
            // text.
            INameReplacerInFormula replacer = oldExpression.IsVariable
                ? factory.CreateVariableNameReplacer(updatedFormula)
                : factory.CreateFormulaNameReplacer(updatedFormula);

            // Only perform replacement and update if overlap exists
            if (replacer.ContainsNameInFormula(oldName))
            {
                replacer.ReplaceNameInFormula(oldName, newName);

                // Writes straight to the repository rather than through UpdateExpressionAsync, so
                // the parent's field and nested references are not recomputed. Only its formula
                // text changes; title and SQL mode are copied from the stored parent.
                OperationResult<ExpressionRepositoryModel> updateParentResult = await _expressionRepository.UpdateAsync(
                    parent.Id,
                    new ExpressionRepositoryModel
                    {
                        Id = parent.Id,
                        FormulaText = replacer.Formula,
                        Title = parent.Title,
                        IsSqlMode = parent.IsSqlMode
                    },
                    cToken);

                // The first failed parent update stops the loop. Parents already rewritten are
                // kept only if the caller's transaction commits.
                if (updateParentResult.Status != StatusOperation.Completed)
                {
                    return updateParentResult.ToResult();
                }
            }
        }

        return OperationResult.Success();
    }

    /// <summary>
    /// Updates all expressions (and formula text) that use the specified DataSetField.Column, when a DataSet Field is Updated
    /// </summary>
    public async Task<IOperationResult> UpdateFormulaTextInExpressionsAsync(string oldColumnAlias, string newColumnAlias,
                    string oldDataSetName, string newDataSetName, int dataSetFieldId, int? appId = null, CancellationToken cancellationToken = default)
    {
        // Ordinal comparisons, so case-only changes count as changes.
        bool columnChanged = !string.Equals(oldColumnAlias, newColumnAlias, StringComparison.Ordinal);
        bool datasetChanged = !string.Equals(oldDataSetName, newDataSetName, StringComparison.Ordinal);

        // nothing has changed
        if (!columnChanged && !datasetChanged)
        {
            return OperationResult.Success();
        }

        // Selects every field reference for this field. When appId is given, the search is
        // restricted to that application; a null appId leaves ApplicationIds null.
        ExpressionFieldReferenceRepositoryFilter expressionFieldReferenceRepositoryFilter = new()
        {
            DataSetFieldId = new PropertyFilter<int>
            {
                Equal = dataSetFieldId
            },
            ApplicationIds = appId.HasValue ? new[] { appId.Value } : null
        };

        // Get all expression models that use this DataSetField
        OperationResult<List<ExpressionFieldReferenceRepositoryModel>> expressionsToUpdateResult = await _expressionFieldReferenceRepository
            .GetAllWhereAsync(expressionFieldReferenceRepositoryFilter, cancellationToken);

        if (expressionsToUpdateResult.Status != StatusOperation.Completed)
        {
            // The failed query result is returned as it is, since it already implements
            // IOperationResult.
            return expressionsToUpdateResult;
        }

        if (expressionsToUpdateResult.Result == null || expressionsToUpdateResult.Result.Count == 0)
        {
            return OperationResult.Success();
        }

        // Use INameReplacerInFormula to replace in all parents
        INameReplacerInFormulaAbstractFactory? nameReplacerFormulaFactory = null;
        INameReplacerInFormulaAbstractFactory? nameReplacerSqlFormulaFactory = null;

        // Each reference row carries the referencing expression's id, title, formula text and SQL
        // mode. Those values are used to build the rewritten expression below.
        foreach (ExpressionFieldReferenceRepositoryModel expressionModel in expressionsToUpdateResult.Result)
        {
            string updatedFormula = expressionModel.FormulaText;

            INameReplacerInFormulaAbstractFactory factory = NameReplacerInFormulaFactoryHelper.ResolveFactoryBySqlMode(
                expressionModel.IsSqlMode,
                ref nameReplacerFormulaFactory,
                ref nameReplacerSqlFormulaFactory);

            // The dataset name is replaced first. The field replacer below is then built with
            // newDataSetName, because the text already contains the new name at that point. When
            // only the column changed, the old and new dataset names are equal.
            if (datasetChanged)
            {
                INameReplacerInFormula datasetNameReplacer = factory.CreateDataSetNameReplacer(updatedFormula);
                datasetNameReplacer.ReplaceNameInFormula(oldDataSetName, newDataSetName);
                updatedFormula = datasetNameReplacer.Formula;
            }

            if (columnChanged)
            {
                // Column aliases are replaced only where they belong to newDataSetName, so the
                // same alias under another dataset is left as it is.
                INameReplacerInFormula fieldNameReplacer = factory.CreateDataSetFieldNameReplacer(updatedFormula, newDataSetName);
                fieldNameReplacer.ReplaceNameInFormula(oldColumnAlias, newColumnAlias);
                updatedFormula = fieldNameReplacer.Formula;
            }

            ExpressionRepositoryModel expressionUpdateModel = new()
            {
                Title = expressionModel.Title,
                Id = expressionModel.ExpressionId,
                FormulaText = updatedFormula,
                IsSqlMode = expressionModel.IsSqlMode
            };

            // A null application id updates only the expression row. The field id is unchanged, so
            // its existing field reference stays correct and no relinking is needed.
            OperationResult<ExpressionRepositoryModel> updateExpressionResult = await UpdateExpressionAsync(expressionUpdateModel,
            null,
            cancellationToken);
            // Stops at the first failed update; expressions earlier in the list have already been
            // rewritten.
            if (updateExpressionResult.Status != StatusOperation.Completed)
            {
                return updateExpressionResult;
            }
        }

        return OperationResult.Success();
    }

    //gets the ids of all the DataSetFields used in the formula.
    private List<int> PixelSqlCompilation(string sourceStr, int appId)
    {
        // Parses a non-SQL formula and maps each dataset and column pair it mentions to a field id
        // through GetField. Empty or null text returns an empty list without parsing. Duplicate
        // pairs add the same id more than once; ProcessDataSetFieldsAsync's Except collapses them.
        List<int> dataSetFieldIds = new();

        if (string.IsNullOrEmpty(sourceStr))
        {
            return dataSetFieldIds;
        }

        // Gets all tuples of ("DataSetName", "ColumnAlias")
        foreach ((string dataSetName, string columnAlias) in new FormulaGenerator(
                                                        _localizerFormulasApiController,
                                                        new Dictionary<string, string>(),
                                                        new Dictionary<string, string>(),
                                                        null)
                                                .GetTree(sourceStr).GetDataSetFields())
        {
            // Throws FieldNotFoundException for a pair that matches no loaded field, which aborts
            // the whole list.
            DataSetFieldDTO field = GetField(columnAlias, dataSetName, appId);
            dataSetFieldIds.Add(field.Id);
        }

        return dataSetFieldIds;
    }

}
