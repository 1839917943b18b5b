/*
 * Reads, creates and updates application-filter rows in the ZaldeTec database context. It converts
 * them to and from repository models with an AutoMapper instance that the constructor builds from
 * a private profile. Queries run untracked and apply the filter record's bindings. Create maps the
 * model to a new entity, saves it and maps it back. Update loads a tracked row, copies two foreign
 * keys and saves.
 */
using AutoMapper;

using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.RepositoryModel;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.Repositories.Implementation.Filters
{
    public sealed class ApplicationFilterRepository :
        IApplicationFilterRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        private readonly IMapper _mapper;

        public ApplicationFilterRepository(
            ZaldeTecDatabaseContext db)
        {
            _db = db;

            // The mapper knows only the model-to-entity pair and its reverse from the nested
            // profile, so mapping any other type through _mapper fails.
            var config = new MapperConfiguration(cfg =>
            {
                cfg.AddProfile<ApplicationFilterRepositoryProfile>();
            });

            _mapper = config.CreateMapper();
        }

        public async Task<List<ApplicationFilterRepositoryModel>> GetAllWhereAsync(
            ApplicationFilterRepositoryFilter filter,
            CancellationToken cToken = default)
        {
            // AsNoTracking keeps the loaded rows out of the change tracker. ApplyFilter narrows
            // the query before ToListAsync runs it in the database.
            var data = await _db.ApplicationFilters
                .AsNoTracking()
                .ApplyFilter(filter)
                .ToListAsync(cToken);

            return _mapper.Map<List<ApplicationFilterRepositoryModel>>(data);
        }

        public async Task<ApplicationFilterRepositoryModel> CreateAsync(
            ApplicationFilterRepositoryModel entity,
            CancellationToken cToken = default)
        {
            // The entity is added and saved, then mapped back, so the returned model carries
            // whatever EF wrote onto the entity during the save, such as a generated Id.
            var createdEntity = _mapper.Map<ApplicationFilter>(entity);

            _db.ApplicationFilters.Add(createdEntity);
            await _db.SaveChangesAsync(cToken);

            return _mapper.Map<ApplicationFilterRepositoryModel>(createdEntity);
        }

        public async Task<ApplicationFilterRepositoryModel> UpdateAsync(
            int id,
            ApplicationFilterRepositoryModel entity,
            CancellationToken cToken = default)
        {
            // Unlike GetAllWhereAsync, this query is tracked, which lets SaveChangesAsync detect
            // the two assignments below and write them.
            var dbEntity = await _db.ApplicationFilters
                .FirstOrDefaultAsync(f => f.Id == id, cToken);

            // Only ApplicationId and FilterId are copied, so the update ignores every other field
            // of the incoming model.
            dbEntity.ApplicationId = entity.ApplicationId;
            dbEntity.FilterId = entity.FilterId;

            await _db.SaveChangesAsync(cToken);

            return _mapper.Map<ApplicationFilterRepositoryModel>(dbEntity);
        }

        private sealed class ApplicationFilterRepositoryProfile : Profile
        {
            public ApplicationFilterRepositoryProfile()
            {
                // ReverseMap adds the entity-to-model direction that all three methods use for
                // their return values.
                CreateMap<ApplicationFilterRepositoryModel, ApplicationFilter>()
                    .ReverseMap();
            }
        }
    }

    public sealed record ApplicationFilterRepositoryFilter : 
        IQueryFilter<ApplicationFilter>
    {
        public PropertyFilter<int>? ApplicationId { get; set; } = default!;

        public PropertyFilter<int>? DataSetFieldId { get; set; } = default!;

        /// <summary>
        /// Each Add pairs a nullable PropertyFilter with a property selector. DataSetFieldId is
        /// reached through the Filter navigation, which EF translates into a join rather than
        /// reading a column on the row itself.
        /// </summary>
        public IEnumerable<System.Linq.Expressions.Expression<System.Func<ApplicationFilter, bool>>> GetFilters()
        {
            return this.Bind(bindings =>
            {
                bindings.Add(ApplicationId, x => x.ApplicationId);
                bindings.Add(DataSetFieldId, x => x.Filter.DataSetFieldId);
            });
        }
    }
}
