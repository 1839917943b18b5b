/*
 * Supplies a name-ascending sort when a theme page request arrives without one.
 */
using Microsoft.IdentityModel.Tokens;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.ViewModels.Theme.UserPage;

namespace ZaldeTec.ViewModels.Theme;

public static class ThemePageRequestExtensions
{
    public static ThemePageRequest WithDefaultSort(this ThemePageRequest request)
    {
        // A null or empty Sort yields a copy holding one ThemeOrdering with Name ASC and the other
        // directions at their default values, leaving the original request untouched; a request
        // that already has sort entries is returned as is.
        if (request.Sort.IsNullOrEmpty())
        {
            return request with
                   {
                       Sort = new[]
                              {
                                  new ThemeOrdering()
                                  {
                                      Name = SortDirection.ASC
                                  }
                              }
                   };
        }
        return request;
    }
}
