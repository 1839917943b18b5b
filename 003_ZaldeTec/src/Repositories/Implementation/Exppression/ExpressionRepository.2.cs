/*
 * Stores and reads formula expressions through the EF Core context, copying Title, IsSqlMode and
 * FormulaText between the repository model and the entity. Each public method catches any
 * exception and returns it as an error result instead of throwing. Create, update and delete save
 * at once, so each call is its own save. Listing and range deletion share one path: when the
 * filter names an application, ApplyApplicationIFilter first narrows the source to expressions
 * reached through that application's dashboard items. The filter's own conditions are then applied
 * on top of that source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Repositories.RepositoryModel;
using Microsoft.EntityFrameworkCore;

namespace ZaldeTec.Repositories.Implementation.Exppression
{
    public sealed class ExpressionRepository : IExpressionRepository
    {
        /// <summary>
        /// One context serves every method, so all of them share its change tracker.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        public ExpressionRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
        }

        public async Task<OperationResult<ExpressionRepositoryModel>> CreateAsync(ExpressionRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
                var newOne = new Models.DataConfigs.Expression()
                {
                    Title = entity.Title,
                    IsSqlMode = entity.IsSqlMode,
                    FormulaText = entity.FormulaText
                };

                await _db.Expressions.AddAsync(newOne, cToken);
                await _db.SaveChangesAsync(cToken);
                // The Id is read after SaveChangesAsync, so a key assigned on save is included.
                // The returned record is a copy of the input with only Id replaced.
                return OperationResult.Success<ExpressionRepositoryModel>
                    (entity with { Id = newOne.Id });
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }

        }

        public async Task<OperationResult<ExpressionRepositoryModel>> UpdateAsync(int id, ExpressionRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
                var item = await _db.Expressions.FirstOrDefaultAsync(f =>
                    f.Id == id, cToken);

                // An unknown id yields NotFound, not an error.
                if (item == null)
                    return OperationResult.NotFound();

                item.FormulaText = entity.FormulaText;
                item.IsSqlMode = entity.IsSqlMode;
                item.Title = entity.Title;
                await _db.SaveChangesAsync(cToken);
                // The input model is returned as given, so its Id is whatever the caller set,
                // which need not equal id.
                return OperationResult.Success<ExpressionRepositoryModel>(entity);

            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }

        }
        public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                // FirstAsync throws when no row matches. A missing id therefore comes back as an
                // error result, unlike the NotFound from UpdateAsync.
                var item = await _db.Expressions.FirstAsync(f =>
                    f.Id == id, cToken);

                _db.Expressions.Remove(item);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success();

            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }


        public async Task<OperationResult<List<ExpressionRepositoryModel>>> GetAllWhereAsync(ExpressionRepositoryFilter filter,
            CancellationToken cToken = default)
        {
            try
            {
                IQueryable<Models.DataConfigs.Expression> query;
                if (filter.ApplicationId != null)
                {
                    // Value is safe here because the null case is handled in the else branch.
                    query = await ApplyApplicationIFilter(filter.ApplicationId.Value, cToken);
                }
                else
                {
                    query = _db.Expressions;
                }

                // The filter's conditions and the projection into the model are both composed into
                // the query before it runs. The result is read untracked.
                return OperationResult.Success(await query
                    .ApplyFilter(filter)
                    .AsNoTracking()
                    .Select(s => new ExpressionRepositoryModel()
                    {
                        Id = s.Id,
                        FormulaText = s.FormulaText,
                        IsSqlMode = s.IsSqlMode,
                        Title = s.Title
                    }).ToListAsync(cToken));
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }


        public async Task<OperationResult> DeleteRangeWhereAsync(
            ExpressionRepositoryFilter filter, CancellationToken cToken = default)
        {
            try
            {
                IQueryable<Models.DataConfigs.Expression> query;
                if (filter.ApplicationId != null)
                {
                    query = await ApplyApplicationIFilter(filter.ApplicationId.Value, cToken);
                }
                else
                {
                    query = _db.Expressions;
                }


                var items = await query.ApplyFilter(filter).ToListAsync(cToken);
                // An empty match returns NotFound without saving anything.
                if (items != null && items.Count == 0)
                    return OperationResult.NotFound();

                // Every matched entity is removed, and all of them are deleted in one save.
                _db.Expressions.RemoveRange(items);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        public async Task<OperationResult<ExpressionRepositoryModel>> GetByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                // The entity is tracked by the context even though only its values are copied out.
                var item = await _db.Expressions
                    .AsTracking()
                    .FirstOrDefaultAsync(f => f.Id == id, cToken);

                if (item == null)
                    return OperationResult.NotFound();

                return OperationResult.Success<ExpressionRepositoryModel>(new()
                {
                    Id = item.Id,
                    FormulaText = item.FormulaText,
                    IsSqlMode = item.IsSqlMode,
                    Title = item.Title,

                });
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }

        }


        /// <summary>
        /// Works in two stages. It first loads the application's dashboards with their items into
        /// memory and collects the item ids. It then returns an unexecuted query over dashboard
        /// item fields of type measures whose item id is among those ids, mapped to each field's
        /// measure expression. For example, if application 5 owns items 10 and 11, only fields of
        /// those items yield expressions. There is no Distinct, so an expression used by two such
        /// fields appears twice.
        /// </summary>
        private async Task<IQueryable<Models.DataConfigs.Expression>> ApplyApplicationIFilter(int applicationId,
            CancellationToken cToken)
        {
            var dashboardsIds = await _db.Dashboards.AsNoTracking().Include(i => i.Items)
                .Where(w => w.ApplicationId == applicationId).ToListAsync(cToken);

            // This is a deferred in-memory sequence over the loaded dashboards. Its id values are
            // used by the Contains in the returned query.
            var dashboardItemIds = dashboardsIds.SelectMany(s => s.Items).Select(s => s.Id);

            return _db.DashboardItemFields.Include(i => i.DashboardItemMeasure)
                .ThenInclude(ti => ti.Expression)
                .Where(w => dashboardItemIds.Contains(w.DashboardItemId) &&
                            w.Type == Models.Enums.GraphDataConfigSchemaType.measures)
                .Select(s => s.DashboardItemMeasure.Expression);
        }
    }
}
