/*
 * Application view model carrying both a Guid Id and an integer OldId, alongside the same
 * descriptive, ownership, access-modifier and date fields as ApplicationWIthModifiersViewModel.
 */
using System;

namespace ZaldeTec.ViewModels.Application;

public sealed class ApplicationWithModifiersWithOldIdViewModel {
    public Guid Id { get; set; }
    
    public int OldId { get; set; }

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
