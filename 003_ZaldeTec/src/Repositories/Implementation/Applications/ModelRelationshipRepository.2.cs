/*
 * Reads and deletes model relationship rows through the EF Core context and turns the loaded
 * entities into repository models with a private AutoMapper configuration. The list query loads
 * both linked fields, narrows the rows with a filter record whose property filters are bound to
 * entity columns, and then either maps the result or reports not-found when nothing matches.
 * Deletion loads the row with tracking before removing it and saving. The list and delete methods
 * turn exceptions into error results, while the lookup by id returns null for a missing row.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;

namespace ZaldeTec.Repositories.Implementation.Applications
{
    public sealed class ModelRelationshipRepository : IModelRelationshipRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IMapper _localMapper;

        public ModelRelationshipRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
            // The mapper is built once per repository instance and only knows the entity-to-model
            // direction. Each side's data-set id is taken from the EtlTableId of the matching
            // field, so LeftField and RightField must be loaded first, as both read methods do.
            _localMapper = new MapperConfiguration(
                cfg => {
                    cfg.CreateMap<ModelRelationshipBase, ModelRelationshipRepositoryModel>()
                        .ForMember(dest => dest.RightFieldDataSetId,
                            opt => opt.MapFrom(src => src.RightField.EtlTableId))
                        .ForMember(dest => dest.LeftFieldDataSetId,
                            opt => opt.MapFrom(src => src.LeftField.EtlTableId));
                })
                .CreateMapper();
        }

        public async Task<OperationResult<List<ModelRelationshipRepositoryModel>>> GetAllWhereAsync(
            ModelRelationshipRepositoryFilter filter,
            CancellationToken cToken = default)
        {
            try
            {
                // No tracking is needed because the rows are only read and mapped. The two
                // Includes supply the fields that the mapper reads the data-set ids from.
                var modelRelationship = await _db.ModelRelationshipsBase
                    .AsNoTracking()
                    .Include(x => x.LeftField)
                    .Include(x => x.RightField)
                    .ApplyFilter(filter)
                    .ToListAsync(cToken);
                // An empty match is reported as NotFound rather than as a success carrying an
                // empty list.
                if (modelRelationship is { Count: 0 })
                    return (OperationResult<List<ModelRelationshipRepositoryModel>>)OperationResult.NotFound();
                var model = _localMapper.Map<List<ModelRelationshipRepositoryModel>>(modelRelationship);
                return OperationResult.Success(model);
            }
            catch (Exception e)
            {
                return (OperationResult<List<ModelRelationshipRepositoryModel>>)OperationResult.Error(e);
            }
        }

        public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                // The row is queried with tracking so the context can delete this exact instance
                // on save.
                var model = await _db.ModelRelationshipsBase.FirstOrDefaultAsync(f => f.Id == id, cToken);
                if (model == null)
                {
                    return OperationResult.NotFound();
                }

                _db.Remove(model);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success();
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        /// <summary>
        /// Unlike the other methods this has no try/catch, so query failures reach the caller. A
        /// missing id yields null.
        /// </summary>
        public async Task<ModelRelationshipRepositoryModel?> GetByIdAsync(int id, CancellationToken cToken = default)
        {
            var model = await _db.ModelRelationshipsBase
                .AsNoTracking()
                .Include(x => x.LeftField)
                .Include(x => x.RightField)
                .FirstOrDefaultAsync(x => x.Id == id, cToken);
            ModelRelationshipRepositoryModel? repositoryModel = null;
            if (model is not null)
            {
                repositoryModel = _localMapper.Map<ModelRelationshipRepositoryModel>(model);
            }

            return repositoryModel;
        }
    }

    /// <summary>
    /// Supplies the expressions that ApplyFilter uses: Id is bound to the entity key and
    /// ApplicationId to the application id column.
    /// </summary>
    public sealed record ModelRelationshipRepositoryFilter : IQueryFilter<ModelRelationshipBase>
    {
        public PropertyFilter<int> Id { get; init; } = default!;
        public PropertyFilter<int> ApplicationId { get; init; } = default!;

        public IEnumerable<Expression<Func<ModelRelationshipBase, bool>>> GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(Id, x
                    => x.Id);
                bindings.Add(ApplicationId, x
                    => x.ApplicationId);
            });
        }
    }
}
