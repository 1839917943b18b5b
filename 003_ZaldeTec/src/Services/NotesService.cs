/*
 * Manages notes attached to dashboards: creating, listing, reading, updating and deleting them,
 * and recording which users have read which notes. Most operations first resolve the dashboard's
 * application and ask the access checker for read permission on it. Edits and deletes are allowed
 * only to the note's owner, found by comparing OwnerId with the current user id. On create and
 * update, the message is scanned for {…} tokens, which are resolved into the note's Users list.
 * Most steps run inside named trace scopes from the trace logger.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Services.Access.Checkers.Base;
using ZaldeTec.Services.Access.Checkers.Base.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Note;
using ZaldeTec.ViewModels.Paginator;
using System.Text.RegularExpressions;

namespace ZaldeTec.Services;

public sealed partial class NotesService
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IAccessCheckerFacade _accessChecker;
    private readonly IUsersService _usersService;
    private readonly FilesService _filesService;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public NotesService(
        ZaldeTecDatabaseContext db,
        IAccessCheckerFacade accessChecker,
        IUsersService usersService,
        FilesService filesService,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        // Only the trace logger is null-checked here, because every traced method calls it
        // unconditionally.
        ArgumentNullException.ThrowIfNull(traceLogger);

        _db = db;
        _accessChecker = accessChecker;
        _usersService = usersService;
        _filesService = filesService;
        _traceLogger = traceLogger;
    }

    /// <summary>
    /// Read access to the dashboard's application is what gates creating, listing and fetching
    /// notes.
    /// </summary>
    private async Task<bool> CheckDashboardPermissionsAsync(int dashboardId)
    {
        using (_traceLogger.DeriveTraceEventsLogScope("Resolve note current user"))
        {
            _ = await _usersService.GetCurrentUserIdAsync();
        }

        Dashboard dashboard;
        using (_traceLogger.DeriveTraceEventsLogScope("Load note dashboard"))
        {
            dashboard = await _db.Dashboards.FindAsync(dashboardId);
        }

        using (_traceLogger.DeriveTraceEventsLogScope("Check note dashboard access"))
        {
            return await _accessChecker.CheckAsync<Application, int>(dashboard.ApplicationId, AllowOperationType.Read);
        }
    }

    /// <summary>
    /// OwnerId is always overwritten with the current user, so a caller cannot create a note on
    /// someone else's behalf.
    /// </summary>
    public async Task<IOperationResult<Note>> CreateAsync(Note entity)
    {
        using (_traceLogger.DeriveTraceEventsLogScope("Check note create access"))
        {
            if (!await CheckDashboardPermissionsAsync(entity.DashboardId))
            {
                return OperationResult.AccessDenied(entity);
            }
        }

        using (_traceLogger.DeriveTraceEventsLogScope("Prepare note for create"))
        {
            // DateTime.MinValue is default(DateTime), so an unset creation date becomes the
            // current UTC time and a supplied date is kept.
            if (entity.DateCreated == DateTime.MinValue)
            {
                entity.DateCreated = DateTime.UtcNow;
            }

            entity.OwnerId = await _usersService.GetCurrentUserIdAsync();
        }

        using (_traceLogger.DeriveTraceEventsLogScope("Resolve note mentioned users"))
        {
            // This must run before saving so the resolved mention list is persisted with the note.
            await CalculateNotesUsers(entity);
        }

        using (_traceLogger.DeriveTraceEventsLogScope("Persist note"))
        {
            await _db.Notes.AddAsync(entity);
            await _db.SaveChangesAsync();
        }

        return OperationResult.Success(entity);
    }

    /// <summary>
    /// Only the owner may delete; there is no dashboard access check here.
    /// </summary>
    public async Task<IOperationResult<Note>> DeleteAsync(int id)
    {
        var deletedNote = await _db.Notes.FindAsync(id);

        if (deletedNote == null)
        {
            return OperationResult.NotFound(deletedNote);
        }

        string userId = await _usersService.GetCurrentUserIdAsync();

        if (deletedNote.OwnerId != userId)
        {
            return OperationResult.AccessDenied(deletedNote);
        }

        // ExecuteDeleteAsync runs at once in the database, outside the change tracker, and removes
        // only notes whose ParentId is this id, not deeper descendants.
        await _db.Notes.Where(x => x.ParentId == id).ExecuteDeleteAsync();

        _db.Notes.Remove(deletedNote);
        await _db.SaveChangesAsync();
        return OperationResult.Success(deletedNote);
    }

    public async Task<IOperationResult<List<Note>>> GetAllAsync(int dashboardId)
    {
        using (_traceLogger.DeriveTraceEventsLogScope("Check note read access"))
        {
            if (!await CheckDashboardPermissionsAsync(dashboardId))
            {
                return OperationResult.AccessDenied<List<Note>>();
            }
        }

        string userId;
        using (_traceLogger.DeriveTraceEventsLogScope("Load note current user"))
        {
            userId = await _usersService.GetCurrentUserIdAsync();
        }

        List<Note> notes;
        using (_traceLogger.DeriveTraceEventsLogScope("Load dashboard notes"))
        {
            notes = await _db.Notes
                .Include(x => x.IsReadNotes)
                .Where(x => x.DashboardId == dashboardId)
                .OrderBy(x => x.Id)
                .ToListAsync();
        }

        // Distinct owner ids are gathered so their user names can be fetched in one query, not one
        // query per note.
        var userIds = notes.Select(x => x.OwnerId).Distinct();
        Dictionary<string, string> listUsers;

        using (_traceLogger.DeriveTraceEventsLogScope("Load note owners"))
        {
            listUsers = await _usersService.GetAllUsers.Where(x => userIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, v => v.UserName);
        }

        using (_traceLogger.DeriveTraceEventsLogScope("Prepare notes response"))
        {
            // Every image of each note with images is passed to the files service before the list
            // is returned.
            foreach (var images in notes.Where(x => x.Images.Count > 0).Select(x => x.Images))
            {
                foreach (var image in images)
                {
                    _filesService.MoveFileToImageStorage(image);
                }
            }

            notes.ForEach(note =>
            {
                note.IsOwner = userId == note.OwnerId;
                // A placeholder name is used when the owner id is no longer among the loaded
                // users.
                note.OwnerName = listUsers.TryGetValue(note.OwnerId, out string userName) ? userName : "Пользователь удален";
                // The owner always sees their own note as read; anyone else needs an IsReadNote
                // row with their user id.
                note.IsRead = note.OwnerId == userId || note.IsReadNotes.Select(x => x.UserId).Contains(userId);
            });
        }

        return OperationResult.Success(notes);
    }

    public async Task<IOperationResult<Note>> GetAsync(int dashboardId, int id)
    {
        if (!await CheckDashboardPermissionsAsync(dashboardId))
        {
            return OperationResult.AccessDenied<Note>();
        }

        Note note = await _db.Notes.FindAsync(id);

        if (note == null)
        {
            return OperationResult.NotFound(note);
        }

        // The note may belong to a different dashboard than the one requested, so access is
        // checked again against the note's own dashboard.
        if (!await CheckDashboardPermissionsAsync(note.DashboardId))
        {
            return OperationResult.AccessDenied(note);
        }

        return OperationResult.Success(note);
    }

    public async Task<IOperationResult<List<NoteUser>>> GetUsersHaveReadToAppAsync(int dashboardId, BasePaginator basePaginator)
    {
        var dashboard = await _db.Dashboards.FindAsync(dashboardId);

        if (dashboard == null)
        {
            return OperationResult.NotFound<List<NoteUser>>();
        }

        if (!await _accessChecker.CheckAsync<Application, int>(dashboard.ApplicationId, AllowOperationType.Read))
        {
            return OperationResult.AccessDenied<List<NoteUser>>();
        }

        // All user ids are loaded and filtered by application read access, then mapped to id and
        // name pairs; the paginator is not applied.
        List<string> users = await _usersService.GetAllUsers.Select(u => u.Id).ToListAsync();

        IEnumerable<string> usersWithAccess = await _accessChecker.FilterUsersIdsByResourceAcessAsync<Application, int>(users, dashboard.ApplicationId, AllowOperationType.Read);

        var noteUsers = await _usersService.GetAllUsers
            .Where(x => usersWithAccess.Contains(x.Id))
            .Select(x => new NoteUser(x.Id, x.UserName))
            .ToListAsync();

        return OperationResult.Success(noteUsers);
    }

    /// <summary>
    /// Failures from the database or access checks are caught and returned as an error result, not
    /// thrown.
    /// </summary>
    public async Task<OperationResult> ReadNotes(int dashboardId, List<int> readIds)
    {
        try
        {
            var dashboard = await _db.Dashboards.FirstOrDefaultAsync(x => x.Id == dashboardId);
            if (dashboard == null)
            {
                return OperationResult.NotFound();
            }

            if (!await _accessChecker.CheckAsync<Application, int>(dashboard.ApplicationId, AllowOperationType.Read))
            {
                return OperationResult.NotFound();
            }

            string userId = await _usersService.GetCurrentUserIdAsync();

            // Ids not on this dashboard are dropped, so a caller cannot mark another dashboard's
            // notes as read.
            List<int> dashboardNoteIds = await _db.Notes.Where(x => x.DashboardId == dashboardId && readIds.Contains(x.Id)).AsNoTracking().Select(x => x.Id).ToListAsync();

            List<int> alreadyReadNotes = await _db.IsReadNotes.Where(x => dashboardNoteIds.Contains(x.NoteId) && x.UserId == userId).AsNoTracking().Select(x => x.NoteId).ToListAsync();

            // Except yields distinct ids, so repeated ids in readIds produce one row each.
            // Example: readIds [1, 2, 2, 9], notes 1 and 2 on the dashboard, 2 already read: one
            // row is added for note 1.
            foreach (int id in dashboardNoteIds.Except(alreadyReadNotes))
            {
                _db.IsReadNotes.Add(new IsReadNote()
                {
                    IsRead = true,
                    ReadDateTime = DateTime.UtcNow,
                    UserId = userId,
                    NoteId = id
                });
            }

            await _db.SaveChangesAsync();
            return OperationResult.Success();
        }
        catch (Exception ex)
        {
            return OperationResult.Error(ex);
        }
    }

    /// <summary>
    /// Only the owner may update; the request object, not the stored note, is returned on success.
    /// </summary>
    public async Task<IOperationResult<NoteUpdateRequest>> UpdateAsync(int id, NoteUpdateRequest input)
    {
        string userId = await _usersService.GetCurrentUserIdAsync();
        Note note = await _db.Notes.FirstOrDefaultAsync(x => x.Id == id);

        if (note == null)
        {
            return OperationResult.NotFound(input);
        }

        if (note.OwnerId != userId)
        {
            return OperationResult.AccessDenied(input);
        }

        note.Message = input.Message;
        // Distinct drops images that compare equal.
        note.Images = input.Images.Distinct().ToList();
        note.DateModified = input.DateModified;

        // Mentions are recomputed from the new message, so the Users list is replaced rather than
        // merged.
        await CalculateNotesUsers(note);

        _db.Notes.Update(note);

        await _db.SaveChangesAsync();

        return OperationResult.Success(input);
    }


    /// <summary>
    /// Captures the text between a pair of braces that contains no other brace. "Hi {ann} and
    /// {bob}" gives "ann" and "bob"; "{a{b}}" gives only "b"; "{}" gives an empty string.
    /// </summary>
    [GeneratedRegex("\\{([^{}]*)\\}")]
    private static partial Regex UsersFromMessageRegex();

    /// <summary>
    /// Public static field holding the generated regex instance, shared by all service instances.
    /// </summary>
    public static Regex UsersRegex = UsersFromMessageRegex();

    private async Task CalculateNotesUsers(Note entity)
    {
        // Group 1 holds the text inside the braces, without the braces themselves.
        var matches = UsersRegex.Matches(entity.Message);
        var users = await _usersService.GetNoteUsersByListIds(matches.Select(x => x.Groups[1].Value));
        // Distinct removes repeated users when the same token appears more than once in the
        // message.
        entity.Users = users.Distinct().ToList();
    }
}
