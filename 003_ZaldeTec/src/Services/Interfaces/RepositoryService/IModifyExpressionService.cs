/*
 * Declares the operations for creating, updating and deleting expressions and public expressions,
 * propagating formula changes to nested expressions, and rewriting column or data set names in
 * formula text. Each operation returns an operation result. The interface also provides two static
 * helpers that use regular expressions to extract referenced names from formula text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using AutoMapper;
using Microsoft.EntityFrameworkCore;

using ZaldeTec.Audit.DTOs;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.ServiceModel;

namespace ZaldeTec.Services.Interfaces.RepositoryService;

public interface IModifyExpressionService
{
    Task<OperationResult<PublicExpressionServiceModel?>> CreatePublicExpressionAsync(PublicExpressionServiceModel expressionModel, CancellationToken cToken = default);

    Task<OperationResult> ProcessNestedExpressionsAsync(int applicationId, int parentId, string newFormulaText, string? oldFormulaText = null, CancellationToken cToken = default);

    Task<OperationResult<PublicExpressionServiceModel?>> UpdatePublicExpressionsAsync(PublicExpressionServiceModel publicExpression, PublicExpressionServiceModel oldPublicExpression, CancellationToken cToken = default);

    Task<OperationResult<ExpressionRepositoryModel?>> UpdateExpressionAsync(ExpressionRepositoryModel model, int? applicationId, CancellationToken cToken = default);

    Task<OperationResult<ExpressionRepositoryModel?>> CreateExpressionAsync(ExpressionRepositoryModel model, int applicationId, CancellationToken cToken = default);

    Task<OperationResult> DeleteExpressionAsync(int id, CancellationToken cToken = default);

    Task<OperationResult> DeleteRangeWhereAsync(ExpressionRepositoryFilter filter, CancellationToken cToken = default);

    Task<OperationResult> DeletePublicExpressionAsync(int id, CancellationToken cToken = default);

    Task<IOperationResult> UpdateFormulaTextInExpressionsAsync(string oldColumnAlias, string newColumnAlias, string oldDataSetName, string newDataSetName, int dataSetFieldId, int? appId = null, CancellationToken cancellationToken = default);

    public static List<string> ExtractVariableNames(string formulaText)
    {
        // Matches "$(name)" or "$(=name)", where the name is Latin or Cyrillic letters, digits or
        // underscores, and returns the name without "="; for example, "$(price)*$(=qty)" gives
        // ["price", "qty"]. Duplicates are kept in order of appearance.
        return Regex.Matches(formulaText, @"\$\((=)?([a-zA-Zа-яА-Я0-9_]+)\)").Where(m => m.Groups.Count > 2).Select(m => m.Groups[2].Value).ToList();
    }

    public static List<string> ExtractPublicNames(string formulaText)
    {
        // Returns the text inside square brackets that contains no quotes, semicolons or brackets,
        // and skips a bracket preceded by a single quote and optional spaces. For example,
        // "[Revenue] + '[x]'" gives ["Revenue"].
        return Regex.Matches(formulaText, @"(?<!'\s*)\[([^""';\[\]]+)\]").Select(m => m.Groups[1].Value).ToList();
    }
}
