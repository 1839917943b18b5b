/*
 * Declares create, update and delete operations for expressions and public expressions. It also
 * declares a formula-alias update and provides two static helpers that pull referenced names out
 * of formula text with regular expressions.
 */
using ZaldeTec.Core.Operations;
using ZaldeTec.Repositories.Implementation.Exppression;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.ServiceModel;
using System.Text.RegularExpressions;

namespace ZaldeTec.Services.Interfaces.RepositoryService
{
	public interface IModifyExpressionService
	{
		public Task<OperationResult<PublicExpressionServiceModel>> CreatePublicExpressionAsync(
			PublicExpressionServiceModel expressionModel,
			CancellationToken cToken = default
		);

		public Task<OperationResult> ProcessNestedExpressionsAsync(
			int applicationId,
			int parentId,
			string newFormulaText,
			string? oldFormulaText = null,
			CancellationToken cToken = default
		);

		public Task<OperationResult<PublicExpressionServiceModel>> UpdatePublicExpressionsAsync(
			PublicExpressionServiceModel publicExpression,
			PublicExpressionServiceModel oldPublicExpression,
			CancellationToken cToken = default
		);

		public Task<OperationResult<ExpressionRepositoryModel>> UpdateExpressionAsync(
			ExpressionRepositoryModel model,
			int? applicationId,
			CancellationToken cToken = default
		);

		public Task<OperationResult<ExpressionRepositoryModel>> CreateExpressionAsync(
			ExpressionRepositoryModel model,
			int applicationId,
			CancellationToken cToken = default
		);

		public Task<OperationResult> DeleteExpressionAsync(int id, CancellationToken cToken = default);

		public Task<OperationResult> DeleteRangeWhereAsync(
			ExpressionRepositoryFilter filter,
			CancellationToken cToken = default
		);

		public Task<OperationResult> DeletePublicExpressionAsync(int id, CancellationToken cToken = default);

		/// <summary>
		/// Captures the name inside $(name) or $(=name) tokens, in order and with duplicates kept.
		/// For example, "$(a) + $(=b_1)" gives ["a", "b_1"]. Names allow Latin and Cyrillic
		/// letters, digits and underscore.
		/// </summary>
		public static List<string> ExtractVariableNames(string formulaText)
		{
			string pattern = @"\$\((=)?([a-zA-Zа-яА-Я0-9_]+)\)";

			var matches = Regex.Matches(formulaText, pattern)
					   .Where(m => m.Groups.Count > 2)
					   .Select(m => m.Groups[2].Value);

			return matches.ToList();
		}

		/// <summary>
		/// Captures the text inside square brackets that contains no quotes, semicolons or nested
		/// brackets. The lookbehind skips a bracket preceded by a single quote and optional
		/// whitespace, so "[Sales] + '[x]'" gives ["Sales"].
		/// </summary>
		public static List<string> ExtractPublicNames(string formulaText)
		{
			string pattern = @"(?<!'\s*)\[([^""';\[\]]+)\]";

			var matches = Regex.Matches(formulaText, pattern)
							   .Select(m => m.Groups[1].Value);

			return matches.ToList();
		}

		public Task<IOperationResult> UpdateFormulaTextInExpressionsAsync(
			string oldColumnAlias,
			string newColumnAlias,
			string oldDataSetName,
			string newDataSetName,
			int dataSetFieldId,
			int? appId = null,
			CancellationToken cancellationToken = default
		);
	}
}
