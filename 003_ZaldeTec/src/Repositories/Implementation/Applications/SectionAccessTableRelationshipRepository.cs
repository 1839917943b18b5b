/*
 * Creates, reads, updates and deletes section access table relationships through the EF Core
 * context, converting between entities and repository models with a private AutoMapper
 * configuration. Reads load the related field so that the model's DataSetId can be taken from its
 * EtlTableId, and the filter record limits rows by the section access table they belong to. Writes
 * map the incoming model onto an entity, save it, and map the saved entity back so the caller sees
 * the stored values. Each method catches exceptions and returns them as error results, and a
 * missing row comes back as NotFound.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.SectionAccess;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;

namespace ZaldeTec.Repositories.Implementation.Applications
{
    public sealed class SectionAccessTableRelationshipRepository : ISectionAccessTableRelationshipRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IMapper _localMapper;

        public SectionAccessTableRelationshipRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
            // The model-to-entity map matches members by name only. The custom DataSetId rule,
            // which reads RelatedField.EtlTableId, applies only in the entity-to-model direction.
            _localMapper = new MapperConfiguration(
                cfg =>
                {
                    cfg.CreateMap<SectionAccessTableRelationshipRepositoryModel, SectionAccessTableRelationship>();
                    cfg.CreateMap<SectionAccessTableRelationship, SectionAccessTableRelationshipRepositoryModel>()
                        .ForMember(dest => dest.DataSetId,
                            opt => opt.MapFrom(src => src.RelatedField.EtlTableId));
                })
                .CreateMapper();
        }

        public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                // The row is loaded with tracking so that Remove acts on the instance the context
                // already knows.
                var sat = await _db.SectionAccessTableRelationships.FirstOrDefaultAsync(f => f.Id == id, cToken);
                if (sat == null)
                {
                    return OperationResult.NotFound();
                }

                _db.SectionAccessTableRelationships.Remove(sat);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success();
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        public async Task<OperationResult<List<SectionAccessTableRelationshipRepositoryModel>>> GetAllWhereAsync(
            SectionAccessTableRelationshipRepositoryFilter filter,
            CancellationToken cToken = default)
        {
            try
            {
                // RelatedField must be included here, or the mapper has no field to take DataSetId
                // from.
                var relationships = await _db.SectionAccessTableRelationships
                    .AsNoTracking()
                    .Include(x => x.RelatedField)
                    .ApplyFilter(filter)
                    .ToListAsync(cToken);
                // An empty match is reported as NotFound rather than as a success carrying an
                // empty list.
                if (relationships is { Count: 0 })
                    return (OperationResult<List<SectionAccessTableRelationshipRepositoryModel>>)OperationResult.NotFound();
                var model = _localMapper.Map<List<SectionAccessTableRelationshipRepositoryModel>>(relationships);
                return OperationResult.Success(model);
            }
            catch (Exception e)
            {
                return (OperationResult<List<SectionAccessTableRelationshipRepositoryModel>>)OperationResult.Error(e);
            }
        }

        public async Task<OperationResult<SectionAccessTableRelationshipRepositoryModel>> CreateAsync(
            SectionAccessTableRelationshipRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
                // The returned model is mapped from the same instance after SaveChangesAsync, so
                // it reflects values the context set during the save, such as any store-generated
                // key.
                var createdEntity = _localMapper.Map<SectionAccessTableRelationship>(entity);
                _db.SectionAccessTableRelationships.Add(createdEntity);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success(_localMapper.Map<SectionAccessTableRelationshipRepositoryModel>(createdEntity));
            }
            catch (Exception exception)
            {
                return (OperationResult<SectionAccessTableRelationshipRepositoryModel>)OperationResult.Error(exception);
            }
        }

        public async Task<OperationResult<SectionAccessTableRelationshipRepositoryModel>> UpdateAsync(int id,
            SectionAccessTableRelationshipRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
                // The entity is loaded with tracking so the mapped values are written onto the
                // stored instance.
                var updateEntity = await _db.SectionAccessTableRelationships.FirstOrDefaultAsync(x => x.Id == id, cToken);
                if (updateEntity == null)
                {
                    return (OperationResult<SectionAccessTableRelationshipRepositoryModel>)OperationResult.NotFound();
                }

                // Copying the stored Id into the incoming model keeps the mapping from changing
                // the entity's key. For example, updating id 7 with a model carrying Id 0 still
                // saves row 7. This also overwrites Id on the caller's object.
                entity.Id = updateEntity.Id;
                _localMapper.Map(entity, updateEntity);

                // Update marks the entity as modified, so every mapped column is written, not only
                // the ones that changed.
                _db.SectionAccessTableRelationships.Update(updateEntity);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success(_localMapper.Map<SectionAccessTableRelationshipRepositoryModel>(updateEntity));
            }
            catch (Exception exception)
            {
                return (OperationResult<SectionAccessTableRelationshipRepositoryModel>)OperationResult.Error(exception);
            }
        }
    }

    /// <summary>
    /// TableId is bound to SectionAccessTableId, so filtering on a table id selects relationships
    /// by the section access table they belong to.
    /// </summary>
    public sealed record SectionAccessTableRelationshipRepositoryFilter : IQueryFilter<SectionAccessTableRelationship>
    {
        public PropertyFilter<int> TableId { get; init; } = null!;

        public IEnumerable<Expression<Func<SectionAccessTableRelationship, bool>>> GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(TableId, x
                    => x.SectionAccessTableId);
            });
        }
    }
}
