/*
 * Supports theme saving with three helpers: copying an edited theme DTO onto an existing theme
 * entity, attaching owner users to a list of themes, and checking the default-theme count. The
 * mapping changes only the passed entity in memory. The owner lookup reads the database context's
 * users in one query. The default check asks the themes repository and wraps the outcome in an
 * operation result with a localized error message.
 */
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.Extensions.Localization;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Repositories.Interfaces.Themes;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Models;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using ZaldeTec.ApiControllers.Themes;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;

namespace ZaldeTec.Services.ThemeServices
{
    public sealed class ThemesService
    {
        private readonly IMapper _mapper;
        private readonly IThemesRepository _themesRepository;
        private readonly IStringLocalizer<UserThemesApiController> _localizer;

        private ZaldeTecDatabaseContext _db { get; }

        public ThemesService(
            ZaldeTecDatabaseContext db,
            IStringLocalizer<UserThemesApiController> localizer,
            IThemesRepository themesRepository,
            IMapper mapper)
        {
            _db = db;
            _mapper = mapper;
            _themesRepository = themesRepository;
            _localizer = localizer;
        }

        public void MapSourceTheme(
            ThemeDTO theme,
            Theme sourceTheme,
            string ownerId,
            CancellationToken cancellationToken)
        {
            sourceTheme = _mapper.Map<ThemeDTO, Theme>(theme, sourceTheme);
            // Overrides the mapped name with a trimmed copy, so a null Name throws here.
            sourceTheme.Name = theme.Name.Trim();
            sourceTheme.DateModified = DateTime.UtcNow;
            sourceTheme.ModifiedBy = ownerId;
            // Null JSON from the DTO becomes an empty object, so these columns are never left
            // null.
            sourceTheme.Visualizations = theme.Visualizations ?? JsonDocument.Parse("{}");
            sourceTheme.FlatConfigs = theme.Configs ?? JsonDocument.Parse("{}");
        }

        /// <summary>
        /// Receives themes and returns the same collection but with the added users
        /// of every theme in the collection.
        /// </summary>
        /// <returns>The collection of themes with the User property filled</returns>
        public async Task<List<Theme>> FillUsersInThemesAsync(List<Theme> themes)
        {
            // Empty owner ids are dropped and duplicates removed before the single user query
            // below.
            IEnumerable<string> userIds = themes.Select(x => x.OwnerId).Where(x => !string.IsNullOrEmpty(x)).Distinct();
            List<ZaldeTecUser> users = await _db.Users.Where(x => userIds.Contains(x.Id)).ToListAsync();

            foreach (var theme in themes)
            {
                // A theme whose owner id matches no loaded user keeps its existing Owner value.
                foreach (var user in users.Where(user => theme.OwnerId == user.Id))
                {
                    theme.Owner = user;
                }
            }

            // The same list instance is returned, with its themes changed in place.
            return themes;
        }

        public async Task<OperationResult> CheckingOneThemeDefault(int id, CancellationToken cToken)
        {
            // Loads default themes other than the given id.
            var modelBI = await _themesRepository.GetAllWhereAsync(new()
            {
                IsDefault = new PropertyFilter<bool>
                {
                    Equal = true
                },
                ThemeId = new PropertyFilter<int>
                {
                    NotEqual = id
                }
            }, cToken);

            if (modelBI.Status == StatusOperation.Exception)
            {
                return OperationResult.Error(modelBI.Exception);
            }

            // Succeeds only if exactly one other default exists: if theme 5 is the sole default,
            // checking id 5 finds zero and fails.
            if (modelBI.Result.Count != 1)
            {
                return OperationResult.Error(new Exception(_localizer["NoDefaultThemesFound"]));
            }

            return OperationResult.Success();
        }
    }
}
