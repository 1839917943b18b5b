namespace ZaldeTec.ViewModels.Dashboard.External.GetGraphTypes;

/// <summary>
/// Ограничения отображения графика в зависимости от нахождения в схеме
/// для правил выкладки.
/// </summary>
public sealed record ExternalGraphTypeLockOnResponse
{
    /// <summary>
    /// Количество полей в схеме.
    /// </summary>
    public required int Qty { get; init; }

    /// <summary>
    /// Переопределённое максимальное количество полей в схеме.
    /// </summary>
    public required int OverrideMax { get; init; }
}
