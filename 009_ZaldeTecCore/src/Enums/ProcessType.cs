namespace ZaldeTec.Core.Enums;

/// <summary>
/// Ordinary is 1, Background 2 and IllegalBackground 3, and 0 names no member.
/// </summary>
public enum ProcessType
{
    Ordinary = 1,

    Background,

    /// <summary>
    /// Нелегальный процесс-копия фонового, порождает только специализированная команда
    /// </summary>
    IllegalBackground
}
