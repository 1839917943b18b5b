/*
 * Declares synchronous theme conversions. A ThemeDTO, an optional existing theme and an owner id
 * become a Theme, and themes map to user or admin responses relative to the current user id.
 */
using System.Linq.Expressions;
using ZaldeTec.Database.Entities;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.ViewModels.Theme.AdminPage;
using ZaldeTec.ViewModels.Theme.UserPage;

namespace ZaldeTec.Infrastructure.Converters.Interfaces;


public interface IThemesConverter
{
    Theme ConvertToTheme(
        Theme? sourceTheme,
        ThemeDTO theme,
        string ownerId);

    IEnumerable<UserThemeResponse> ConvertToUserThemeResponseCollection(
        IEnumerable<Theme> themes, 
        string currentUserId);

    /// <summary>
    /// Returning an expression tree lets the mapping be embedded in a LINQ query projection.
    /// </summary>
    Expression<Func<Theme, ThemeAdminResponse>> ExpressionConvertToThemeAdminResponse(string currentUserId);
}
