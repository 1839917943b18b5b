/*
 * Reads data set field rows and returns them as repository models inside an operation result.
 * GetAllWhereAsync passes a DataSetFieldRepositoryFilter to ApplyFilter, which receives predicate
 * expressions from the filter's GetFilters bindings. The rows are then converted with a mapper
 * built from the nested profile. Outcomes are reported through the result instead of by throwing.
 */
using AutoMapper;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.ExternalUserImport.Infrastructure;
using ZaldeTec.Repositories.Interfaces.DataSet;
using ZaldeTec.Repositories.RepositoryModel.DataSet;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Models;

namespace ZaldeTec.Repositories.Implementation.DataSet;

public sealed class DataSetFieldRepository : IDataSetFieldRepository
{
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IMapper _localMapper;

    public DataSetFieldRepository(ZaldeTecDatabaseContext db)
    {
        _db = db;
        // Each repository instance builds its own mapper configuration from the nested profile.
        _localMapper = new MapperConfiguration(cfg =>
        {
            cfg.AddProfile<DataSetFieldRepositoryModelProfile>();
        }).CreateMapper();
    }

    public async Task<OperationResult<List<DataSetFieldRepositoryModel>>> GetAllWhereAsync(DataSetFieldRepositoryFilter filter, CancellationToken cToken = default)
    {
        try
        {
            // AsNoTracking leaves the loaded entities detached from the context, so edits made to
            // them would not be saved.
            List<Models.DataSetField>? result = await _db.DataSetFields
                .AsNoTracking<Models.DataSetField>()
                .ApplyFilter(filter)
                .ToListAsync(cToken);
            // A query that matches no rows gives NotFound. Three matching rows give Success with
            // three mapped models.
            return result != null && result.Count == 0 ? OperationResult.NotFound<List<DataSetFieldRepositoryModel>>() : OperationResult.Success(_localMapper.Map<List<DataSetFieldRepositoryModel>>(result));
        }
        catch (Exception e)
        {
            // Any exception, including cancellation through cToken, is returned as Error rather
            // than propagated to the caller.
            return OperationResult.Error<List<DataSetFieldRepositoryModel>>(e);
        }
    }
    private class DataSetFieldRepositoryModelProfile : Profile
    {
        /// <summary>
        /// The entity holds its parent data set as EtlTableId, which is exposed here as DataSetId;
        /// ReverseMap also registers the opposite direction.
        /// </summary>
        public DataSetFieldRepositoryModelProfile() => CreateMap<Models.DataSetField, DataSetFieldRepositoryModel>()
             .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
             .ForMember(dest => dest.DataSetId, opt => opt.MapFrom(src => src.EtlTableId))
             .ReverseMap();
    }
}

public sealed record DataSetFieldRepositoryFilter : IQueryFilter<Models.DataSetField>
{
    public PropertyFilter<int> FieldId { get; init; } = new();
    public PropertyFilter<int> DataSetId { get; init; } = new();

    public IEnumerable<Expression<Func<Models.DataSetField, bool>>> GetFilters() => this.Bind<Models.DataSetField>(bindings =>
    {
        bindings.Add(FieldId, x => x.Id);
        // DataSetId is matched against EtlTableId, the same column the profile renames.
        bindings.Add(DataSetId, x => x.EtlTableId);
    }); 

}
