/*
 * Reads data set fields from the database context as untracked entities and narrows them with a
 * DataSetFieldRepositoryFilter. It returns them as repository models wrapped in an
 * OperationResult. The filter record turns its property filters into predicates on the field
 * entity. The repository's own mapper then converts the loaded entities, taking the model's
 * DataSetId from the entity's EtlTableId.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.DataSet;
public sealed class DataSetFieldRepository : IDataSetFieldRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    /// <summary>
    /// Each repository instance builds this mapper from the private profile below, so these
    /// mappings do not depend on any other AutoMapper configuration.
    /// </summary>
    private readonly IMapper _localMapper;
    public DataSetFieldRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;

        var config = new MapperConfiguration(cfg =>
        {
            cfg.AddProfile<DataSetFieldRepositoryModelProfile>();
        });

        _localMapper = config.CreateMapper();
    }
    public async Task<OperationResult<List<DataSetFieldRepositoryModel>>> GetAllWhereAsync(DataSetFieldRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            var result = await _db.DataSetFields
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            // An empty match comes back as NotFound rather than as a successful empty list, so
            // callers must read NotFound as "no matching rows".
            if (result != null && result.Count == 0)
                return OperationResult.NotFound();

            return OperationResult.Success(_localMapper.Map<List<DataSetFieldRepositoryModel>>(result));
        }
        catch (Exception e)
        {
            // Any exception from the query or the mapping, including cancellation through cToken,
            // is returned as an Error result instead of being thrown.
            return OperationResult.Error(e);
        }
    }
    private class DataSetFieldRepositoryModelProfile : Profile
    {
        public DataSetFieldRepositoryModelProfile()
        {
            // DataSetId is filled from EtlTableId. ReverseMap also registers the model-to-entity
            // direction, where the same pairs are read the other way round.
            CreateMap<DataSetField, DataSetFieldRepositoryModel>()
                .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
                .ForMember(dest => dest.DataSetId, opt => opt.MapFrom(src => src.EtlTableId))
                .ReverseMap();
        }
    }
}

public sealed record DataSetFieldRepositoryFilter() : IQueryFilter<DataSetField>
{
    /// <summary>
    /// Gets or Init Field Id.
    /// </summary>
    public PropertyFilter<int> FieldId { get; init; }

    /// <summary>
    /// Gets or Init DataSet Id.
    /// </summary>
    public PropertyFilter<int> DataSetId { get; init; }

    /// <summary>
    /// Gets or Init Field Type (column or function).
    /// </summary>
    public PropertyFilter<DataSetFieldType> FieldType { get; init; }

    public IEnumerable<Expression<Func<DataSetField, bool>>> GetFilters() =>
        this.Bind(bindings =>
        {
            bindings.Add(FieldId, x => x.Id);
            // The DataSetId filter matches EtlTableId, the same column the mapping uses for the
            // model's DataSetId.
            bindings.Add(DataSetId, x => x.EtlTableId);
            bindings.Add(FieldType, x => x.FieldType);
        });
}
