using System;

namespace ZaldeTec.ViewModels.Application;

/// <summary>
/// Применим этот вид вьюмодели чтобы отображать приложения вне каталога,
/// например на странице просмотра списка приложений
/// </summary>
public sealed class ApplicationWIthModifiersViewModel {
    /// <summary>
    /// Id here is a Guid, while ApplicationDto keys applications by an int Id.
    /// </summary>
    public Guid Id { get; set; }

    public Guid? OriginalId { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public string Icon { get; set; }

    public ResourceModifierViewModel AccessModifiers { get; set; }

    public string OwnerId { get; set; }

    public string OwnerName { get; set; }

    public DateTime? DateCreated { get; set; }

    public DateTime? DateModified { get; set; }
    
    public bool UsedNewQueryBuilder { get; set; }
}
