/*
 * Stores and reads EmailReport entities through the EF Core context, with a filter record that
 * turns an id condition into a predicate for list queries. Each write calls SaveChangesAsync at
 * once, so every create, update or delete is saved on its own. Each method catches exceptions and
 * returns them in an OperationResult. Only GetByIdAsync turns cancellation into an Aborted status;
 * in the other methods cancellation ends as an Error like any other exception.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.Reports.Mail;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.EmailReports;

namespace ZaldeTec.Repositories.Implementation.EmailReports
{
    public sealed record EmailReportsRepositoryFilter : IQueryFilter<EmailReport>
    {
        public PropertyFilter<int> EmailReportId {get;set;}


        public IEnumerable<System.Linq.Expressions.Expression<Func<EmailReport, bool>>> GetFilters()
        {

            return this.Bind<EmailReport>(bindings =>
            {
                // The public name EmailReportId is bound to the entity's Id.
                bindings.Add(EmailReportId, x => x.Id);
                
            });
        }
    }

    public sealed class EmailReportsRepository(ZaldeTecDatabaseContext db) : IEmailReportsRepository
    {
        private readonly ZaldeTecDatabaseContext _db = db;

        public async Task<OperationResult<EmailReport>> CreateAsync(EmailReport entity,
            CancellationToken cToken = default)
        {
            try
            {
                
                // After SaveChangesAsync succeeds, any store-generated values, such as a generated
                // key, are written back into the same instance that is then returned.
                await _db.EmailReports.AddAsync(entity, cToken);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success(entity);
            }
            catch (Exception e)
            {
                return OperationResult<EmailReport>.Error(e);
            }
        }

        public async Task<OperationResult<EmailReport>> UpdateAsync(int id, EmailReport entity, CancellationToken cToken = default)
        {
            try
            {
                
                // The row is loaded with tracking so that the values copied below are saved onto
                // the existing record.
                var dbEntity = await _db.EmailReports.FirstOrDefaultAsync(x => x.Id.Equals(id), cToken);
                if (dbEntity == null)
                {
                    // The not-found result is given the incoming entity, whereas DeleteByIdAsync
                    // and GetByIdAsync return NotFound without a value.
                    return OperationResult.NotFound(entity);
                }

                // Only the properties assigned here take the incoming values, and any other
                // property keeps what is stored. The id argument, not entity.Id, chooses the row.
                dbEntity.ModifiedBy = entity.ModifiedBy;
                dbEntity.Name = entity.Name;
                dbEntity.Description = entity.Description;
                dbEntity.FromEmail = entity.FromEmail;
                dbEntity.FromName = entity.FromName;
                dbEntity.ResourceType = entity.ResourceType;
                dbEntity.DirectoryId = entity.DirectoryId;
                dbEntity.ApplicationId = entity.ApplicationId;
                dbEntity.DashboardId = entity.DashboardId;
                dbEntity.UserFilter = entity.UserFilter;
                dbEntity.IsCron = entity.IsCron;
                dbEntity.CronExpression = entity.CronExpression;
                dbEntity.TimeZone = entity.TimeZone;
                dbEntity.EndDate = entity.EndDate;
                dbEntity.MessageBody = entity.MessageBody;
                dbEntity.MessageSubject = entity.MessageSubject;
                dbEntity.Format = entity.Format;
                dbEntity.Orientation = entity.Orientation;
                dbEntity.OwnerId = entity.OwnerId;
                dbEntity.DateModified = entity.DateModified;

                // Calling Update on an entity the context already tracks marks every property as
                // modified, so SaveChangesAsync writes all columns, not just the changed ones.
                _db.EmailReports.Update(dbEntity);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success(dbEntity);
            }
            catch (Exception e)
            {
                return OperationResult<EmailReport>.Error(e);
            }
        }

        public async Task<OperationResult<EmailReport>> DeleteByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                // FindAsync returns an instance the context already tracks without a query;
                // otherwise it loads the row and tracks it.
                var entity = await _db.EmailReports.FindAsync([id], cToken);

                if (entity == null)
                {
                    return OperationResult.NotFound<EmailReport>();
                }

                _db.EmailReports.Remove(entity);
                await _db.SaveChangesAsync(cToken);
                // The removed entity is returned holding the values it had before deletion.
                return OperationResult.Success(entity);
            }
            catch (Exception e)
            {
                return OperationResult<EmailReport>.Error(e);
            }
        }

        public async Task<OperationResult<EmailReport>> GetByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                var resp = await _db.EmailReports.AsNoTracking()
                    .FirstOrDefaultAsync(f => f.Id == id, cToken);

                return resp == null
                    ? OperationResult.NotFound<EmailReport>()
                    : OperationResult.Success(resp);
            }
            catch (OperationCanceledException oc)
            {
                // Cancellation is reported as Aborted here, which keeps it apart from the other
                // exceptions handled by the next catch.
                return new OperationResult<EmailReport>(StatusOperation.Aborted, oc);
            }
            catch (Exception e)
            {
                return OperationResult<EmailReport>.Error(e);
            }
        }

        public async Task<OperationResult<List<EmailReport>>> GetAllWhereAsync(EmailReportsRepositoryFilter filter,
            CancellationToken cToken = default)
        {
            try
            {
                // The filter's predicates are added to the untracked query before ToListAsync runs
                // it; no match yields an empty list rather than NotFound.
                var queryable = _db.EmailReports.AsNoTracking().ApplyFilter(filter);
                return OperationResult.Success(await queryable.ToListAsync(cToken));
            }
            catch (Exception e)
            {
                return OperationResult<List<EmailReport>>.Error(e);
            }
        }

        public OperationResult<IQueryable<EmailReport>> GetAllQueryable()
        {
            try
            {
                // No query runs here; errors from the query appear only when the caller enumerates
                // it, outside this try block. The results are tracked because AsNoTracking is not
                // applied.
                return OperationResult<IQueryable<EmailReport>>.Success(_db.EmailReports.AsQueryable());
            }
            catch (Exception e)
            {
                return OperationResult<IQueryable<EmailReport>>.Error(e);
            }
        }

        
    }
}
