/*
 * Holds one dashboard's identity, display details, favourite flag and access modifiers as an
 * immutable record.
 */
using ZaldeTec.ViewModels;

namespace ZaldeTec.Services.DashboardServices;

/// <summary>
/// Record equality compares the Icon byte array by reference, not by content.
/// </summary>
public sealed record FavouriteDashboard (
    int Id,
    string Name,
    string? Description,
    byte[]? Icon,
    bool IsFavorite,
    ResourceModifierViewModel AccessModifiers
);
