using System.Text.Json.Serialization;

namespace ZaldeTec.Models.Enums.BackgroundProcess;
/// <summary>
/// Перечень действий выполняемых над фоновыми процессами
/// </summary>
public enum BackgroundProcessOperation
{
    /// <summary>
    /// Отмена процесса
    /// </summary>
    Cancel = 1,

    /// <summary>
    /// Перезапуск процесса
    /// </summary>
    Restart = 2,
    
    /// <summary>
    /// Загрузка 
    /// </summary>
    Download = 3
}
