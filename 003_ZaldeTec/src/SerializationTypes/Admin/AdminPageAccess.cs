using ZaldeTec.Database.Entities.Admin;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.SerializationTypes.Admin;

/// <summary>
/// The access a rule gives to one admin page: the page and the operations allowed on it.
/// </summary>
public sealed class AdminPageAccess
{
    public AdminPageType Key { get; set; }

    public List<AdminPageModifier> Modifiers { get; set; } = [];
}
