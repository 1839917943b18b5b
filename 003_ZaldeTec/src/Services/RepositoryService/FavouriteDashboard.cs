/*
 * Immutable data about a dashboard shown as a favourite, with its access modifiers.
 */
using ZaldeTec.ViewModels;

namespace ZaldeTec.Services.RepositoryService;

public sealed record FavouriteDashboard(int Id, string Name, string Description, byte[] Icon, bool IsFavorite, ResourceModifierViewModel AccessModifiers);
