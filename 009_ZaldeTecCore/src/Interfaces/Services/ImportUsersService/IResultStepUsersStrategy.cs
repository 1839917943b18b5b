using ZaldeTec.Core.Enums;

namespace ZaldeTec.Core.Interfaces.Services.ImportUsersService;

/// <summary>
/// Outcome of one import step; IsComplete is false when the step did not finish.
/// </summary>
public interface IResultStepUsersStrategy
{
    /// <summary>
    /// Шаг, который выполняется с результатом
    /// </summary>
    ImportUserOperationEnum Step { get; }
    
    /// <summary>
    /// Если шаг выполнен то <see cref="IsComplete"/> = true / иначе false
    /// </summary>
    bool IsComplete { get; }
}
