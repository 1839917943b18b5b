/*
 * Verifies, through the themes repository, that exactly one theme other than a given id is flagged
 * as default, returning an OperationResult that carries either the repository's failure or a
 * localized message.
 */
using Microsoft.Extensions.Localization;
using ZaldeTec.ApiControllers.Themes;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Repositories.Implementation.Themes;
using ZaldeTec.Repositories.Interfaces.Themes;


namespace ZaldeTec.Services.ThemeServices;

public sealed class ThemesService
{
    private ZaldeTecDatabaseContext _db { get; }
    private readonly IThemesRepository _themesRepository;
    private readonly IStringLocalizer<UserThemesApiController> _localizer;

    public ThemesService(ZaldeTecDatabaseContext db, IStringLocalizer<UserThemesApiController> localizer, IThemesRepository themesRepository)
    {
        _db = db;
        _themesRepository = themesRepository;
        _localizer = localizer;
    }

    public async Task<OperationResult> CheckingOneThemeDefault(int id,  CancellationToken cToken)
    {
        // The filter excludes the theme with this id, so for id 5 only default themes with other
        // ids are counted.
        var themesWithDefaultTrue = await _themesRepository.GetAllWhereAsync(new ThemesRepositoryFilter {
            IsDefault = new(){ Equal = true}, ThemeId = new() {NotEqual = id} }, cToken);
        if (themesWithDefaultTrue.Status == StatusOperation.Error)
            return OperationResult.Error(themesWithDefaultTrue.Exception);

        // Zero matches fail here, and so do two or more; only a single match succeeds.
        if (themesWithDefaultTrue.Result.Count != 1)
            return OperationResult.Error(new Exception(_localizer["NoDefaultThemesFound"]));

        
        return OperationResult.Success();
    }
}
