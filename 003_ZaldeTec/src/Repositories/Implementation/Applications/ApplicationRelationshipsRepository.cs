/*
 * Stores, lists, updates and deletes links between a section-access table and a related field
 * through the EF Core context. Every method returns its outcome as an OperationResult rather than
 * throwing. A per-instance AutoMapper configuration converts between entity and repository model
 * in both directions. The model's DataSetId comes from the related field's EtlTableId, so the list
 * query must load RelatedField. Queries are narrowed by the filter record below, and each write is
 * saved immediately.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Database.Entities.SectionAccess;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel.SectionAccess;
using System.Linq.Expressions;


namespace ZaldeTec.Repositories.Implementation.Applications
{
    /// <summary>
    /// Секционный доступ применяется к полям таблиц, доступ к таблицам осуществляется через секционный доступ
    /// секционный доступ можно сопоставить к любому полю в таблице
    /// </summary>
    public sealed class SectionAccessTableRelationshipRepository : ISectionAccessTableRelationshipRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IMapper _localMapper;

        public SectionAccessTableRelationshipRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
            // The model-to-entity map copies matching members, Id included, which is why
            // UpdateAsync aligns the model's Id before mapping onto the stored entity.
            _localMapper = new MapperConfiguration(cfg =>
            {
                cfg.CreateMap<SectionAccessTableRelationshipRepositoryModel, SectionAccessTableRelationship>();

                cfg.CreateMap<SectionAccessTableRelationship, SectionAccessTableRelationshipRepositoryModel>()
                .ForMember(dest => dest.DataSetId, opt => opt.MapFrom(src => src.RelatedField.EtlTableId));
            }).CreateMapper();
        }


        public async Task<OperationResult> DeleteByIdAsync(int id, CancellationToken cToken = default)
        {
            try
            {
                // The entity is fetched with tracking so that Remove can mark it deleted in this
                // context.
                var entity = await _db.SectionAccessTableRelationships
                    .FirstOrDefaultAsync(f => f.Id == id, cToken);
                if (entity is null)
                {
                    // A missing id is reported as NotFound instead of raising an exception.
                    return OperationResult.NotFound();
                }

                _db.SectionAccessTableRelationships.Remove(entity);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                // Failures from the lookup or from SaveChangesAsync are wrapped as an error
                // result.
                return OperationResult.Error(ex);
            }


        }

        public async Task<OperationResult<List<SectionAccessTableRelationshipRepositoryModel>>> GetAllWhereAsync(
            SectionAccessTableRelationshipRepositoryFilter filter, CancellationToken cToken = default)
        {
            try
            {
                var entities = await _db.SectionAccessTableRelationships
                    .Include(x => x.RelatedField)
                    .AsNoTracking()
                    .ApplyFilter(filter)
                    .ToListAsync(cToken);

                // An empty match is reported as NotFound, so callers never receive a successful
                // empty list.
                if (entities is not null && entities.Count == 0)
                {
                    return OperationResult.NotFound();
                }

                return OperationResult.Success(_localMapper.Map<List<SectionAccessTableRelationshipRepositoryModel>>(entities));
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        public async Task<OperationResult<SectionAccessTableRelationshipRepositoryModel>> CreateAsync(SectionAccessTableRelationshipRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
                SectionAccessTableRelationship createdEntity = _localMapper.Map<SectionAccessTableRelationship>(entity);
                _db.SectionAccessTableRelationships.Add(createdEntity);
                await _db.SaveChangesAsync(cToken);
                // The result is mapped from the entity after saving, so values set by the database
                // on save, such as a generated key, are carried back.
                return OperationResult.Success(_localMapper.Map<SectionAccessTableRelationshipRepositoryModel>(createdEntity));
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        public async Task<OperationResult<SectionAccessTableRelationshipRepositoryModel>> UpdateAsync(
            int id, SectionAccessTableRelationshipRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
          var updateEntity = await _db.SectionAccessTableRelationships
                    .FirstOrDefaultAsync(x => x.Id == id, cToken);

                if (updateEntity is null)
                {
                    return OperationResult.NotFound();
                }

                // Copying the stored Id onto the incoming model keeps the mapping from overwriting
                // the entity's key with whatever id the caller sent; this also changes the
                // caller's model.
                entity.Id = updateEntity.Id;
                _localMapper.Map(entity, updateEntity);

                // Update marks every mapped column as modified, so all fields are written, not
                // only changed ones.
                _db.SectionAccessTableRelationships.Update(updateEntity);

                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success(_localMapper.Map<SectionAccessTableRelationshipRepositoryModel>(updateEntity));
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }
    }

    /// <summary>
    /// Filter record for GetAllWhereAsync, where TableId is matched against the link's
    /// SectionAccessTableId.
    /// </summary>
    public sealed record SectionAccessTableRelationshipRepositoryFilter : IQueryFilter<SectionAccessTableRelationship>
    {
        public PropertyFilter<int> TableId { get; init; }

        public IEnumerable<Expression<Func<SectionAccessTableRelationship, bool>>> GetFilters() => this.Bind(bindings =>
        {
            bindings.Add(TableId, x => x.SectionAccessTableId);
        });
    }
}
