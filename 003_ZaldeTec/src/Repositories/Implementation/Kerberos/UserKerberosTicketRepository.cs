/*
 * Stores a UserKerberosTicket row for a user from the repository model, stamping its creation time
 * in UTC and turning any exception from the insert into an Error result instead of letting it
 * propagate.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models;
using ZaldeTec.Repositories.Interfaces.Kerberos;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Database.DbContext;

namespace ZaldeTec.Repositories.Implementation.Kerberos;

public sealed class UserKerberosTicketRepository : IUserKerberosTicketRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    
    public UserKerberosTicketRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
    }
    
    public async Task<OperationResult<UserKerberosTicketRepositoryModel>> CreateAsync(UserKerberosTicketRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            // Only UserId and Ticket come from the caller; DateCreated is set here from the server
            // clock in UTC, whatever the model holds.
            var newUserKerberosTicket = new UserKerberosTicket
            {
                UserId = entity.UserId,
                Ticket = entity.Ticket,
                DateCreated = DateTime.UtcNow
            };
            
            _db.UserKerberosTickets.Add(newUserKerberosTicket);
            
            await _db.SaveChangesAsync(cToken);
            
            // The success result carries no model, so callers do not get the saved row back.
            return OperationResult.Success();
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }
}
