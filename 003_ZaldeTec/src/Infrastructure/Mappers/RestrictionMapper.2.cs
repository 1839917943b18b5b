/*
 * Maps restriction entities to response view models, and restriction requests back to entities,
 * with BasicRestrictionMapper copying the fields. Before mapping outward it loads the related
 * Application through the Entity Framework context, and for extended responses also that
 * application's Directory. Extended responses have IsLocked forced to false when the current user
 * is an admin. Inbound mapping resolves the external application id to the internal one and uses 0
 * when it is not found.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Infrastructure.Mappers.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Restrictions;

namespace ZaldeTec.Infrastructure.Mappers;

public class RestrictionMapper : IRestrictionMapper
{
    private readonly ZaldeTecDatabaseContext _dbContext;
    private readonly IApplicationRepository _appRepo;
    private readonly IUsersService _userService;

    public RestrictionMapper(ZaldeTecDatabaseContext dbContext,
        IApplicationRepository appRepo, IUsersService userService)
    {
        _dbContext = dbContext;
        _appRepo = appRepo;
        _userService = userService;
    }
    
    public async Task<RestrictionResponseViewModel> MapToRestrictionResponseViewModelAsync(Restriction source, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        
        // Loads the Application navigation so BasicRestrictionMapper can read it.
        await _dbContext.Entry(source)
            .Reference(r => r.Application)
            .LoadAsync(cToken);

        var result = BasicRestrictionMapper.MapToRestrictionResponseViewModel(source);

        return result;
    }

    public async Task<RestrictionExtendedResponseViewModel> MapToRestrictionExtendedResponseViewModelAsync(Restriction source, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        
        // Query().Include loads the Application together with its Directory in one load, and the
        // extended view model reads both.
        await _dbContext.Entry(source)
            .Reference(r => r.Application)
            .Query()
            .Include(a => a.Directory)
            .LoadAsync(cToken);

        var result = BasicRestrictionMapper.MapToRestrictionExtendedResponseViewModel(source);
        // Admins see every restriction as unlocked, whatever BasicRestrictionMapper set.
        if (_userService.IsUserAdmin())
        {
            result.IsLocked = false;
        }

        return result;
    }

    public async Task<List<RestrictionExtendedResponseViewModel>> MapToRestrictionExtendedResponseViewModelListAsync(IEnumerable<Restriction> source, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);

        var appIds = source.Select(r => r.ApplicationId).ToList();
        // One query loads every referenced application with its directory into the context. Entity
        // Framework then attaches them to the tracked restrictions, so each one is not loaded
        // separately.
        await _dbContext.Applications
            .Include(a => a.Directory)
            .Where(a => appIds.Contains(a.Id))
            .LoadAsync(cToken);

        var result = source.Select(r => BasicRestrictionMapper.MapToRestrictionExtendedResponseViewModel(r)).ToList();
            
        if (_userService.IsUserAdmin())
        {
            result.ForEach(vm => vm.IsLocked = false);
        }

        return result;
    }

    public async Task<Restriction> MapToRestrictionAsync(RestrictionRequestViewModel source, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        
        return await MapToRestrictionAsync(source, null, cToken);
    }

    public async Task<Restriction> MapAsync(RestrictionRequestViewModel source, Restriction destination, CancellationToken cToken = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        
        return await MapToRestrictionAsync(source, destination, cToken);
    }
    
    private async Task<Restriction> MapToRestrictionAsync(RestrictionRequestViewModel source, Restriction? destination, CancellationToken cToken)
    {
        // A null destination creates a new entity; otherwise the given one is updated. In both
        // cases ApplicationId is overwritten with the resolved internal id, or 0.
        var result = destination == null 
            ? BasicRestrictionMapper.MapToRestriction(source) 
            : BasicRestrictionMapper.Map(source, destination);
        result.ApplicationId = await _appRepo.GetAppInternalIdOrNullAsync(source.ApplicationId, cToken) ?? 0;
        
        return result;
    }
}
