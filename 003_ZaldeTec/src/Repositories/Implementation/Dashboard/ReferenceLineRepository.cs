/*
 * Stores and reads a dashboard item's reference lines, using Entity Framework Core for storage and
 * AutoMapper to convert between entities and repository models. Each line carries line settings,
 * mark settings, their conditional formats with rules, and a conditional display. GetAllWhereAsync
 * projects filtered rows straight into output models through the shared mapper configuration.
 * CreateOrUpdateAsync loads the existing graph by dashboard item and key, maps scalar data onto
 * it, and passes the format collections to two private sync methods. It then saves and reloads
 * through GetAllWhereAsync, while RemoveAsync deletes by key, and every public method returns
 * exceptions as an error OperationResult rather than throwing.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting;
using ZaldeTec.Repositories.RepositoryModel.ReferenceLines;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using System;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting.ConditionalDisplay;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.Interfaces;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionDisplay;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    /// <summary>
    /// Serves both the reference line contract and the filtered-query contract keyed by
    /// ReferenceLineRepositoryFilter and an int.
    /// </summary>
    public class ReferenceLineRepository : IReferenceLineRepository, IWhereFilterRepository<ReferenceLineRepositoryFilter, int, OperationResult<List<ReferenceLineOutputRepositoryModel>>>
    {
        readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// Passed to ProjectTo, which turns the output maps into a query projection; _mapper, built
        /// from it, handles in-memory mapping.
        /// </summary>
        readonly MapperConfiguration _mapperConfiguration;
        readonly IMapper _mapper;

        public ReferenceLineRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
            // Built once per repository instance; the input-to-entity maps drive writes, and the
            // entity-to-output maps drive both ProjectTo reads and in-memory mapping.
            _mapperConfiguration = new MapperConfiguration(x =>
            {
                // Formula is filled from the related source field's FlatDataKey, which under
                // ProjectTo becomes part of the query rather than needing the navigation loaded;
                // ReverseMap also allows output models to be mapped back to rule entities.
                x.CreateMap<MarkSettingsConditionalFormattingRule, ConditionalFormattingRuleOutputRepositoryModel>().ForMember(dest => dest.Formula, opt => opt.MapFrom(src => src.SourceField.FlatDataKey)).ReverseMap();
                x.CreateMap<LineSettingsConditionalFormattingRule, ConditionalFormattingRuleOutputRepositoryModel>().ForMember(dest => dest.Formula, opt => opt.MapFrom(src => src.SourceField.FlatDataKey)).ReverseMap();

                // Only the foreign key is copied and the SourceField navigation is left alone, so
                // a new rule links to an existing field by id without the mapper building a field
                // entity.
                x.CreateMap<ConditionalFormattingRuleInputRepositoryModel, LineSettingsConditionalFormattingRule>().ForMember(dest => dest.SourceField, opt => opt.Ignore()).ForMember(dest => dest.SourceFieldId, opt => opt.MapFrom(src => src.SourceFieldId));
                x.CreateMap<ConditionalFormattingRuleInputRepositoryModel, MarkSettingsConditionalFormattingRule>().ForMember(dest => dest.SourceField, opt => opt.Ignore()).ForMember(dest => dest.SourceFieldId, opt => opt.MapFrom(src => src.SourceFieldId));

                x.CreateMap<MarkSettingsConditionalFormat, ConditionalFormatOutputRepositoryModel>();
                x.CreateMap<ConditionalFormatInputRepositoryModel, MarkSettingsConditionalFormat>();

                x.CreateMap<LineSettingsConditionalFormat, ConditionalFormatOutputRepositoryModel>();
                x.CreateMap<ConditionalFormatInputRepositoryModel, LineSettingsConditionalFormat>();

                x.CreateMap<MarkSettings, MarkSettingsOutputRepositoryModel>().ForMember(dest => dest.ConditionalTitleFieldKey, opt => opt.MapFrom(src => src.ConditionalTitleField.FlatDataKey));
                // ConditionalFormats is ignored so that Map(model, entity) keeps the tracked
                // format collection intact; the sync methods below reconcile it item by item
                // instead.
                x.CreateMap<MarkSettingsInputRepositoryModel, MarkSettings>().ForMember(dest => dest.ConditionalFormats, opt => opt.Ignore());

                x.CreateMap<LineSettings, LineSettingsOutputRepositoryModel>().ForMember(dest => dest.ValueFieldKey, opt => opt.MapFrom(src => src.ValueField.FlatDataKey));
                x.CreateMap<LineSettingsInputRepositoryModel, LineSettings>().ForMember(dest => dest.ConditionalFormats, opt => opt.Ignore());

                x.CreateMap<ReferenceLine, ReferenceLineOutputRepositoryModel>();
                x.CreateMap<ReferenceLineInputRepositoryModel, ReferenceLine>();

                // Conditional display output carries the source field's FlatDataKey, while the
                // reverse map is a plain property copy.
                x.CreateMap<ReferenceLineConditionalDisplay, ConditionalDisplayRepositoryModel>().ForMember(dest => dest.SourceFieldFlatDataKey, opt => opt.MapFrom(src => src.SourceField.FlatDataKey));
                x.CreateMap<ConditionalDisplayRepositoryModel, ReferenceLineConditionalDisplay>();
            });

            // One mapper instance is shared by every call on this repository.
            _mapper = new Mapper(_mapperConfiguration);
        }

        /// <summary>
        /// Returns NotFound rather than an empty list when no row passes the filter, so callers
        /// must check Status before reading Result.
        /// </summary>
        public async Task<OperationResult<List<ReferenceLineOutputRepositoryModel>>> GetAllWhereAsync(ReferenceLineRepositoryFilter filter, CancellationToken cToken = default)
        {
            try
            {
                // ApplyFilter narrows the query, then ProjectTo selects into the output model, so
                // no Include is needed and the results are not tracked entities.
                var result = await _db.ReferenceLines.ApplyFilter(filter).ProjectTo<ReferenceLineOutputRepositoryModel>(_mapperConfiguration).ToListAsync(cToken);

                if (result.Count > 0)
                    return OperationResult.Success(result);

                return (OperationResult<List<ReferenceLineOutputRepositoryModel>>)OperationResult.NotFound();
            }
            catch (Exception ex)
            {
                return (OperationResult<List<ReferenceLineOutputRepositoryModel>>)OperationResult.Error(ex);
            }
        }

        /// <summary>
        /// Upserts the reference line identified by dashboardItemId and model.Key: a match is
        /// updated in place, otherwise a new entity is added, and the saved state is read back.
        /// </summary>
        public async Task<OperationResult<ReferenceLineOutputRepositoryModel>> CreateOrUpdateAsync(int dashboardItemId, ReferenceLineInputRepositoryModel model, CancellationToken cToken = default)
        {
            try
            {
                // Records whether the row must be added to the context, since a newly constructed
                // entity is not tracked until Add.
                bool createNew = false;

                // Loads the whole graph the sync methods walk, including existing formats and
                // their rules; without these Includes the collections would come back unloaded and
                // every input format would be treated as new.
                var entity = await _db.ReferenceLines
                    .Include(x => x.Line).ThenInclude(x => x.ConditionalFormats).ThenInclude(x => x.Rules)
                    .Include(x => x.Line.ValueField)
                    .Include(x => x.Mark).ThenInclude(x => x.ConditionalFormats).ThenInclude(x => x.Rules)
                    .Include(x => x.Mark.ConditionalTitleField)
                    .Include(x => x.ConditionalDisplay)
                    .FirstOrDefaultAsync(x => x.DashboardItemId == dashboardItemId && model.Key == x.Key, cToken);

                if (entity == null)
                {
                    createNew = true;
                    entity = new ReferenceLine();
                }

                // Copies settings values from the model onto the loaded or new entity; format
                // collections are excluded by the map and handled next.
                _mapper.Map(model, entity);

                // These run after Map so they see the entity's Line and Mark as mapped, and before
                // SaveChangesAsync so their adds and removes go into the same save.
                CreateOrUpdateLineSettingsConditionalFormats(entity.Line, model.Line);
                CreateOrUpdateMarkSettingsConditionalFormats(entity.Mark, model.Mark);

                // Always force the currently opened item
                entity.DashboardItemId = dashboardItemId;

                // Only a new entity needs Add; an existing one is already tracked from the query
                // above, so its changes are picked up by SaveChangesAsync.
                if (createNew)
                    _db.Add(entity);

                await _db.SaveChangesAsync(cToken);

                // Rereads through the projection so the result carries flattened keys such as
                // ValueFieldKey, filtering by dashboard item only.
                var dbResult = await GetAllWhereAsync(new ReferenceLineRepositoryFilter() { DashboardItemId = new() { Equal = dashboardItemId } }, cToken);

                // Any non-success status, including NotFound, is returned as an error carrying
                // that result's exception.
                if (dbResult.Status != StatusOperation.Success)
                    return (OperationResult<ReferenceLineOutputRepositoryModel>)OperationResult.Error(dbResult.Exception);

                // FirstOrDefault yields the first projected reference line of this dashboard item.
                return OperationResult.Success(dbResult.Result.FirstOrDefault());
            }
            catch (Exception ex)
            {
                return (OperationResult<ReferenceLineOutputRepositoryModel>)OperationResult.Error(ex);
            }
        }

        /// <summary>
        /// Deletes every reference line whose Key is in keys, across all dashboard items; keys with
        /// no matching row are ignored.
        /// </summary>
        public async Task<OperationResult> RemoveAsync(string[] keys, CancellationToken cToken = default)
        {
            try
            {
                // Null or empty input counts as success with no database call.
                if (keys == null || keys.Length == 0)
                    return OperationResult.Success();

                // keys.Contains becomes an IN list in the query, and rows are loaded first because
                // RemoveRange works on entity instances.
                var toBeDeleted = await _db.ReferenceLines
                    .Where(x => keys.Contains(x.Key))
                    .ToListAsync(cToken);

                _db.RemoveRange(toBeDeleted);

                await _db.SaveChangesAsync(cToken);

                return OperationResult.Success();
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        /// <summary>
        /// Synchronizes conditional formats from input to existing entity.
        /// </summary>
        private void CreateOrUpdateLineSettingsConditionalFormats(LineSettings existing, LineSettingsInputRepositoryModel input)
        {
            // Stale formats are collected here and dropped from the list after the loop, since
            // removing from ConditionalFormats while iterating it would break the enumeration.
            List<LineSettingsConditionalFormat> toBeRemoved = new List<LineSettingsConditionalFormat>();

            // Without a list both passes below would fail on null; an empty one lets a new entity
            // receive every input format.
            if (existing.ConditionalFormats == null)
            {
                existing.ConditionalFormats = new List<LineSettingsConditionalFormat>();
            }

            // Remove extra records from existing model
            foreach (var format in existing.ConditionalFormats)
            {
                // A format matches on ordinal GraphConfigKey plus the same sorted list of rule
                // SourceFieldIds. Example: stored "a" with fields 5,3 matches input "a" with 3,5,
                // but input "a" with 3,7 does not, so the stored one is removed here and a fresh
                // one added in the second pass. Duplicates count: 3,3 does not match 3.
                var inputFormat = input.ConditionalFormats.FirstOrDefault(x =>
                      string.Equals(x.GraphConfigKey, format.GraphConfigKey, StringComparison.Ordinal) &&
                      x.Rules.OrderBy(r => r.SourceFieldId).Select(r => r.SourceFieldId).SequenceEqual(
                        format.Rules.OrderBy(r => r.SourceFieldId).Select(r => r.SourceFieldId)));

                // With no matching input format, the row is marked deleted and queued for removal
                // from the list.
                if (inputFormat == null)
                {
                    // Remove record
                    _db.Remove(format);
                    toBeRemoved.Add(format);
                }
                else
                {
                    // Add new rules
                    foreach (var rule in inputFormat.Rules)
                    {
                        // Within a matched format, rules pair up by ordinal Key; an input rule
                        // with no stored counterpart is mapped to a new entity linked by
                        // SourceFieldId.
                        if (format.Rules.FirstOrDefault(x => string.Equals(x.Key, rule.Key, StringComparison.Ordinal)) == null)
                        {
                            // New records get added
                            format.Rules.Add(_mapper.Map<LineSettingsConditionalFormattingRule>(rule));
                        }
                    }

                    // Remove extra rules
                    foreach (var rule in format.Rules)
                    {
                        // Runs after the additions, so new rules also pass through here and find
                        // themselves in the input; stored rules absent from the input are deleted.
                        var inputRule = inputFormat.Rules.FirstOrDefault(x => string.Equals(x.Key, rule.Key, StringComparison.Ordinal));

                        if (inputRule == null)
                        {
                            _db.Remove(rule);
                        }
                        else
                        {
                            // Only SortOrder and Then are copied onto kept rules; other rule
                            // values stay as stored.
                            rule.SortOrder = inputRule.SortOrder;
                            rule.Then = inputRule.Then;
                        }
                    }
                }
            }

            // Except rebuilds the list without the removed formats so the second pass cannot match
            // against them.
            existing.ConditionalFormats = existing.ConditionalFormats.Except(toBeRemoved).ToList();

            // Add new records from input to entity
            foreach (var format in input.ConditionalFormats)
            {
                // Uses the same match as the first pass, so any input format with no surviving
                // counterpart is mapped and added as a new entity.
                var entityFormat = existing.ConditionalFormats.FirstOrDefault(x =>
                                      string.Equals(x.GraphConfigKey, format.GraphConfigKey, StringComparison.Ordinal) &&
                                      x.Rules.OrderBy(r => r.SourceFieldId).Select(r => r.SourceFieldId).SequenceEqual(
                                        format.Rules.OrderBy(r => r.SourceFieldId).Select(r => r.SourceFieldId)));

                if (entityFormat == null)
                {
                    var newEntity = _mapper.Map<LineSettingsConditionalFormat>(format);
                    existing.ConditionalFormats.Add(newEntity);
                }
            }
        }

        /// <summary>
        /// Synchronizes conditional formats from input to existing entity.
        /// </summary>
        private void CreateOrUpdateMarkSettingsConditionalFormats(MarkSettings existing, MarkSettingsInputRepositoryModel input)
        {
            // Mirrors the line settings sync above for mark settings, with the same matching, rule
            // reconciliation and two-pass order; keeping the two in step means changing both.
            List<MarkSettingsConditionalFormat> toBeRemoved = new List<MarkSettingsConditionalFormat>();

            if (existing.ConditionalFormats == null)
            {
                existing.ConditionalFormats = new List<MarkSettingsConditionalFormat>();
            }

            // Remove extra records from existing model
            foreach (var format in existing.ConditionalFormats)
            {
                // As for lines, a match needs an equal GraphConfigKey and equal sorted
                // SourceFieldId lists.
                var inputFormat = input.ConditionalFormats.FirstOrDefault(x =>
                      string.Equals(x.GraphConfigKey, format.GraphConfigKey, StringComparison.Ordinal) &&
                      x.Rules.OrderBy(r => r.SourceFieldId).Select(r => r.SourceFieldId).SequenceEqual(
                        format.Rules.OrderBy(r => r.SourceFieldId).Select(r => r.SourceFieldId)));

                if (inputFormat == null)
                {
                    // Remove record
                    _db.Remove(format);
                    toBeRemoved.Add(format);
                }
                else
                {
                    // Add new rules
                    foreach (var rule in inputFormat.Rules)
                    {
                        if (format.Rules.FirstOrDefault(x => string.Equals(x.Key, rule.Key, StringComparison.Ordinal)) == null)
                        {
                            // New records get added
                            format.Rules.Add(_mapper.Map<MarkSettingsConditionalFormattingRule>(rule));
                        }
                    }

                    // Remove extra rules
                    foreach (var rule in format.Rules)
                    {
                        var inputRule = inputFormat.Rules.FirstOrDefault(x => string.Equals(x.Key, rule.Key, StringComparison.Ordinal));

                        if (inputRule == null)
                        {
                            _db.Remove(rule);
                        }
                        else
                        {
                            rule.SortOrder = inputRule.SortOrder;
                            rule.Then = inputRule.Then;
                        }
                    }
                }
            }

            // Drops removed mark formats before the add pass, for the same reason as in the line
            // version.
            existing.ConditionalFormats = existing.ConditionalFormats.Except(toBeRemoved).ToList();

            // Add new records from input to entity
            foreach (var format in input.ConditionalFormats)
            {
                var entityFormat = existing.ConditionalFormats.FirstOrDefault(x =>
                                      string.Equals(x.GraphConfigKey, format.GraphConfigKey, StringComparison.Ordinal) &&
                                      x.Rules.OrderBy(r => r.SourceFieldId).Select(r => r.SourceFieldId).SequenceEqual(
                                        format.Rules.OrderBy(r => r.SourceFieldId).Select(r => r.SourceFieldId)));

                if (entityFormat == null)
                {
                    var newEntity = _mapper.Map<MarkSettingsConditionalFormat>(format);
                    existing.ConditionalFormats.Add(newEntity);
                }
            }
        }
    }
}
