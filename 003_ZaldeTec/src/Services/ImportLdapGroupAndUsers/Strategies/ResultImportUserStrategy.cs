/*
 * Holds the outcome of one import step: which step ran, whether it completed, and any error text.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Services.ImportUsersService;

namespace ZaldeTec.Services.ImportLdapGroupAndUsers.Strategies;

public sealed class ResultImportUserStrategy : IResultStepUsersStrategy
{
    /// <summary>
    /// With defaults, as in new ResultImportUserStrategy(step), the result is complete with no
    /// error.
    /// </summary>
    public ResultImportUserStrategy(ImportUserOperationEnum step, bool isComplete = true,
        string errors = null)
    {
        Step = step;
        IsComplete = isComplete;
        Error = errors;
    }

    /// <summary>
    /// Passing a message always yields IsComplete false, for example (DoImportLogin, "x") gives an
    /// incomplete result with Error "x".
    /// </summary>
    public ResultImportUserStrategy(ImportUserOperationEnum step, string errors) : this(step, false, errors)
    {
    }

    /// <summary>
    /// Шаг импорта
    /// </summary>
    public ImportUserOperationEnum Step { get; }

    /// <summary>
    /// Конец импорта
    /// </summary>
    public bool IsComplete { get; }

    /// <summary>
    /// Перечень ошибок
    /// </summary>
    public string Error { get; }
}
