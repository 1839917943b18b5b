/*
 * Wraps the generic Theme repository with checks and follow-up work that run around each base
 * create, update and delete. Create and update reject a name already used by another theme. Create
 * also stamps the current user as owner and a UTC creation time. Delete refuses system or default
 * themes. It then points application view settings and auto-saved dashboard JSON that still use
 * the deleted theme at the default theme, falling back to a system theme. Every change is
 * announced through the resource mediator, and all queries share the context also handed to the
 * base repository.
 */
using AutoMapper;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Themes;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.DTOs.ThemeDTOs;
using ZaldeTec.Exceptions.Concrete;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Models;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Repositories;
using ZaldeTec.Core.Enums;
using System.Text.Json;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Services.ThemeServices
{
    public abstract class AbstractThemesService : EfRepository<Theme, int>
    {
        /// <summary>
        /// Last segment of the JSON path to the theme id stored inside auto-saved dashboard data.
        /// </summary>
        protected const string SELECTED_THEME_ID = "selected_theme_id";

        protected ZaldeTecDatabaseContext Db { get; }
        protected IStringLocalizer<UserThemesApiController> Localizer { get; }
        protected IMapper Mapper { get; }
        protected IResourceMediator ResourceMediator { get; }

        protected IStringLocalizer<SharedResource> LocalizerShared { get; }

        protected IUsersService UsersService { get; }

        protected AbstractThemesService(
            ZaldeTecDatabaseContext db,
            IStringLocalizer<UserThemesApiController> localizer,
            IMapper mapper,
            IResourceMediator resourceMediator,
            IStringLocalizer<SharedResource> localizerShared,
            IUsersService usersService) : base(db)
        {
            Db = db;
            Localizer = localizer;
            Mapper = mapper;
            ResourceMediator = resourceMediator;
            LocalizerShared = localizerShared;
            UsersService = usersService;
        }

        /// <summary>
        /// The owner is attached only when the base lookup succeeds, so failed results pass through
        /// untouched.
        /// </summary>
        public override async Task<IOperationResult<Theme>> GetAsync(int id, CancellationToken cToken = default)
        {
            var themeOperation = await base.GetAsync(id, cToken);

            if (themeOperation.Status == Core.Operations.StatusOperation.Success)
            {
                var user = await Db.Users.FindAsync(themeOperation.Result.OwnerId);
                themeOperation.Result.Owner = user;
            }
            return themeOperation;
        }

        public virtual async Task<IOperationResult<Theme>> CreateAsync(ThemeDTO theme, CancellationToken cToken = default)
        {
            // The incoming name is trimmed before comparing, so " Dark " collides with a stored
            // "Dark".
            var themeWithSameName = await Db.Themes
                .FirstOrDefaultAsync(f => f.Name == theme.Name.Trim(), cToken);

            if (themeWithSameName != null)
            {
                return OperationResult.Error<Theme>(new ThemeWithNameAlreadyExistsException(
                    Localizer["ThemeWithTheSameNameAlreadyExists"])
                );
            }

            var ownerId = await UsersService.GetCurrentUserIdAsync();
            var data = Mapper.Map<Theme>(theme);
            data.OwnerId = ownerId;
            data.DateCreated = DateTime.UtcNow;
            // The owner and creation time must be set before the base create so they are stored
            // with the entity; the mediator is notified only afterwards.
            await base.CreateAsync(data, cToken);

            await ResourceMediator.Notify(data, ChangeType.Added);

            return OperationResult.Success(data);
        }

        public override async Task<IOperationResult<Theme>> UpdateAsync(int id, Theme theme, CancellationToken cToken = default)
        {
            // Excluding the theme's own id lets an update keep its current name; the name is
            // compared as given, without trimming.
            var themeWithSameName = await Db.Themes
                .AnyAsync(t => t.Name == theme.Name && t.Id != id, cToken);

            if (themeWithSameName)
            {
                return OperationResult.Error<Theme>(new ThemeWithNameAlreadyExistsException(
                    Localizer["ThemeWithTheSameNameAlreadyExists"])
                );
            }

            // Listeners are notified before the base update runs, so they hear of the change even
            // if that update then fails.
            await ResourceMediator.Notify(theme, ChangeType.Modified);
            return await base.UpdateAsync(id, theme, cToken);
        }

        protected void MapSourceTheme(ThemeDTO theme, Theme sourceTheme, string ownerId, CancellationToken cancellationToken)
        {
            // Map with a destination fills the passed instance, so the caller sees the changes
            // through its own reference; reassigning the parameter does not reach the caller.
            sourceTheme = Mapper.Map<ThemeDTO, Theme>(theme, sourceTheme);
            sourceTheme.Name = theme.Name.Trim();
            sourceTheme.DateModified = DateTime.UtcNow;
            sourceTheme.ModifiedBy = ownerId;
        }

        public override async Task<IOperationResult<Theme>> DeleteAsync(int id, CancellationToken cToken = default)
        {
            var theme = await Db.Themes
                .FirstOrDefaultAsync(f => f.Id == id, cToken);

            if (theme == null)
            {
                return OperationResult.NotFound<Theme>(new ThemeNotFoundException(Localizer["ThemeIsNotFound"]));
            }

            // System and default themes are protected and yield AccessDenied rather than NotFound.
            if (theme.IsSystem || theme.IsDefault)
            {
                return OperationResult.AccessDenied<Theme>(new AccessDeniedException(LocalizerShared["AccessDenied"]));
            }

            var defaultTheme = await GetDefaultOrSystemThemeAsync(cToken);
            if (defaultTheme != null)
            {
                // If no default existed and a system theme was found instead, this flag makes that
                // system theme the new default on the tracked entity.
                defaultTheme.IsDefault = true;
                await ReplaceSelectedThemeInApplicationsAsync(id, defaultTheme.Id, cToken);
                await ChangeCurrentThemeOnDefaultInAutoSaves(id, defaultTheme.Id);
            }

            // The replacement steps above only change tracked entities; they are written out
            // together with whatever the base delete saves.
            await ResourceMediator.Notify(theme, ChangeType.Deleted);
            return await base.DeleteAsync(theme, cToken);
        }

        private async Task ReplaceSelectedThemeInApplicationsAsync(int selectedThemeId, int newThemeId, CancellationToken cToken)
        {
            // Include is needed so that ViewSettings is loaded and its SelectedThemeId can be
            // changed on the tracked object.
            var appViewSettings = await Db.Applications
                .Include(x => x.ViewSettings)
                .Where(x =>
                    x.ViewSettings != null &&
                    x.ViewSettings.SelectedThemeId == selectedThemeId)
                .ToListAsync(cToken);
            foreach (var item in appViewSettings)
            {
                item.ViewSettings.SelectedThemeId = newThemeId;
            }
        }

        /// <summary>
        /// Prefers a theme flagged IsDefault and otherwise takes one flagged IsSystem. It returns
        /// null when neither exists, and if several match, the first row returned wins.
        /// </summary>
        protected async Task<Theme> GetDefaultOrSystemThemeAsync(CancellationToken cToken = default)
        {
            var defaultTheme = await Db.Themes
                .FirstOrDefaultAsync(x => x.IsDefault, cToken);
            if (defaultTheme == null)
            {
                defaultTheme = await Db.Themes
                    .FirstOrDefaultAsync(x => x.IsSystem, cToken);
            }
            return defaultTheme;
        }

        private async Task ChangeCurrentThemeOnDefaultInAutoSaves(int id, int defaultThemeId)
        {
            // Every auto-save with data is loaded, because the theme id sits inside JSON and is
            // matched in memory by SetSelectedThemeId.
            var autoSaves = await Db.AutoSavedDashboardData
                .Where(x => x.DataTyped != null)
                .ToListAsync();
            foreach (var autoSave in autoSaves)
            {
                // The result is assigned back because the helper may return a new JsonDocument
                // instead of changing the old one.
                autoSave.DataTyped = SetSelectedThemeId(id, defaultThemeId, autoSave.DataTyped);
            }
        }

        protected JsonDocument SetSelectedThemeId(int id, int defaultThemeId, JsonDocument jsonDoc)
        {
            // The path resolves to applicationGraphConfigs.selected_theme_id in the document.
            return SetDefaultThemeId
                (
                    jsonDoc,
                    id,
                    defaultThemeId,
                    new[]
                    {
                        "applicationGraphConfigs",
                        SELECTED_THEME_ID
                    }
                );
        }

        /// <summary>
        /// Each guard returns the original document unchanged. With id 5 and default 2, a stored
        /// "5" becomes 2, while a stored "7", a non-numeric value, a missing path or a non-object
        /// root leave the document as it was.
        /// </summary>
        private JsonDocument SetDefaultThemeId(JsonDocument doc, int id, int defaultThemeId, string[] pathJson)
        {
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return doc;
            }

            if (!JsonElementHelper.TryGetValueByPath(doc, pathJson, out var jsonValue))
            {
                return doc;
            }

            if (!int.TryParse(jsonValue.Item2, out var themeId))
            {
                return doc;
            }

            if (themeId != id)
            {
                return doc;
            }

            // If writing the new value fails, the original document is kept rather than a partial
            // result.
            if (JsonElementHelper.TrySetJsonElementDataByPath(doc, pathJson, out var jsonResult, defaultThemeId))
            {
                return jsonResult;
            }

            return doc;
        }

        protected async Task<List<Theme>> FillUsersInThemes(List<Theme> themes)
        {
            // Owners are deduplicated and blank ids skipped, so all needed users are fetched in
            // one query.
            var userIds = themes
                .Select(x => x.OwnerId)
                .Where(x => !string.IsNullOrEmpty(x))
                .Distinct();

            var users = await Db.Users
                .Where(x => userIds.Contains(x.Id))
                .ToListAsync();

            // Themes whose owner id matches no loaded user keep their current Owner value; the
            // same list instance is returned after being changed in place.
            foreach (var theme in themes)
            {
                foreach (var user in users.Where(user => theme.OwnerId == user.Id))
                {
                    theme.Owner = user;
                }
            }
            return themes;
        }
    }
}
