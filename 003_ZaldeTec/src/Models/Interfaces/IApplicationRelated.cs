using ZaldeTec.Database.Entities;
namespace ZaldeTec.Models.Interfaces;

/// <summary>
/// Контракт ресурсов, к которым привязан слой приложения
/// </summary>
public interface IApplicationRelated : ICloneable
{
    /// <summary>
    /// Ссылка на модель приложения
    /// </summary>
    Application Application { get; set; }

    /// <summary>
    /// Идентификатор модели приложения
    /// </summary>
    int ApplicationId { get; set; }
}
