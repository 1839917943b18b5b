namespace ZaldeTec.Services;


using ZaldeTec.ViewModels;

/// <summary>
/// Данные о ресурсе
/// </summary>
/// <param name="Id">идентификатор ресурса</param>
/// <param name="Name">наименование ресурса</param>
/// <param name="Description">описание ресурса</param>
/// <param name="Icon">иконка ресурса</param>
/// <param name="IsFavorite">признак избранного ресурса</param>
/// <param name="AccessModifiers">модификаторы доступа к ресурсу</param>
public record FavouriteDashboard(int Id, string Name, string? Description, byte[] Icon, bool IsFavorite, ResourceModifierViewModel AccessModifiers);
