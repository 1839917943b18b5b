/*
 * Provides create, update, delete and read operations on email reports stored through the database
 * context. Each write calls SaveChangesAsync itself, so every call commits its own change. Reads
 * use untracked queries, except GetAllQueryable, which hands back the live set for callers to
 * compose. EmailReportsRepositoryFilter supplies an id filter to GetAllWhereAsync. Every method
 * catches exceptions and returns them as error results, but GetAllQueryable builds no query, so
 * its try block catches no database errors.
 */
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.Reports.Mail;
using System.Collections.Generic;
using ZaldeTec.Repositories.Interfaces.EmailReports;
using System.Linq;
using ZaldeTec.Core.Extensions;
using System.Threading;
using System.Threading.Tasks;
using System;
using ZaldeTec.Core.Operations;

namespace ZaldeTec.Repositories.Implementation.EmailReports
{
    public sealed record EmailReportsRepositoryFilter : IQueryFilter<EmailReport>
    {
        public PropertyFilter<int> EmailReportId { get; set; }

        public IEnumerable<System.Linq.Expressions.Expression<System.Func<EmailReport, bool>>> GetFilters()
            => this.Bind(bindings =>
            {
                // Only the report id is filterable, and it is matched against the Id column.
                bindings.Add(EmailReportId, x => x.Id);
            });
    }

    public sealed class EmailReportsRepository : IEmailReportsRepository
    {
        private readonly ZaldeTecDatabaseContext _db;

        public EmailReportsRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
        }

        public async Task<OperationResult<EmailReport>> CreateAsync(EmailReport entity, CancellationToken cToken = default)
        {
            try
            {
                // AddAsync only begins tracking the entity as Added; the row is written by the
                // SaveChangesAsync call that follows.
                await _db.EmailReports.AddAsync(entity, cToken);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success(entity);
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        public async Task<OperationResult<EmailReport>> UpdateAsync(int id, EmailReport entity, CancellationToken cToken = default)
        {
            try
            {
                // The entity is loaded with tracking so that the values copied below are saved on
                // this same instance.
                var dbEntity = await _db.EmailReports.FirstOrDefaultAsync(x => x.Id.Equals(id), cToken);
                if (dbEntity == null)
                {
                    return OperationResult.NotFound(entity);
                }
                
                // Only these properties are copied from the input; Id and any property not listed
                // keep their stored values, whatever the caller's entity holds.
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
                dbEntity.OwnerId = entity.OwnerId;
                dbEntity.DateModified = entity.DateModified;
                // Update marks the whole tracked entity as Modified, so all its columns are
                // written, not only those whose values changed.
                _db.EmailReports.Update(dbEntity);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success(dbEntity);
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        public async Task<OperationResult<EmailReport>> DeleteByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                // FindAsync checks entities already tracked by this context before querying the
                // database; the key is passed as a one-element array.
                var entity = await _db.EmailReports.FindAsync([id], cToken);
                if (entity == null)
                {
                    return OperationResult.NotFound();
                }
                // The removed entity is still returned after the delete, so callers can read its
                // values.
                _db.EmailReports.Remove(entity);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success(entity);
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        public async Task<OperationResult<EmailReport>> GetByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                var emailReport = await _db.EmailReports.AsNoTracking().FirstOrDefaultAsync(f => f.Id == id, cToken);
                return emailReport == null ? OperationResult.NotFound() : OperationResult.Success(emailReport);
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        public async Task<OperationResult<List<EmailReport>>> GetAllWhereAsync(EmailReportsRepositoryFilter filter, CancellationToken cToken = default)
        {
            try
            {
                var dbResults = await _db.EmailReports.AsNoTracking().ApplyFilter(filter).ToListAsync(cToken);
                // The list is converted implicitly to the result type; unlike the data source
                // repository, an empty list is not turned into NotFound here.
                return dbResults;
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        public OperationResult<IQueryable<EmailReport>> GetAllQueryable()
        {
            try
            {
                // No query runs here: the queryable is deferred and tracked, so database errors
                // only appear when the caller enumerates it, outside this try block.
                var emailReports = _db.EmailReports.AsQueryable();
                return OperationResult.Success(emailReports);
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }
    }
}
