/*
 * Stores and reads chart reference lines for dashboard items through the EF Core context,
 * converting between entities and repository models with an AutoMapper configuration built per
 * repository instance. Reads project straight into output models. A write loads the existing line
 * with its line settings, mark settings, conditional formats, rules and conditional display,
 * copies the input over it, and then reconciles the conditional formats of both settings by hand
 * before saving. The two private helpers use the same matching scheme for formats and rules. Each
 * public method catches exceptions and returns them as an error OperationResult instead of
 * throwing.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional.ConditionDisplay;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Models.DataConfigsAdditional.ReferenceLines;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.ReferenceLines;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    public class ReferenceLineRepository : IReferenceLineRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// Kept alongside the mapper because ProjectTo needs the configuration itself, while
        /// in-memory mapping goes through _mapper.
        /// </summary>
        private readonly MapperConfiguration _mapperConfiguration;
        private readonly IMapper _mapper;

        public ReferenceLineRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
            _mapperConfiguration = new MapperConfiguration(x =>
            {
                // Output rules expose the related field's FlatDataKey as Formula, so reading a
                // rule needs its SourceField loaded or projected.
                x.CreateMap<MarkSettingsConditionalFormattingRule, RepositoryModel.ConditionalFormatting.ConditionalFormattingRuleOutputRepositoryModel>()
                    .ForMember(dest => dest.Formula, opt => opt.MapFrom(src => src.SourceField.FlatDataKey))
                    .ReverseMap();

                x.CreateMap<LineSettingsConditionalFormattingRule, RepositoryModel.ConditionalFormatting.ConditionalFormattingRuleOutputRepositoryModel>()
                    .ForMember(dest => dest.Formula, opt => opt.MapFrom(src => src.SourceField.FlatDataKey))
                    .ReverseMap();

                // Input rules set only the SourceFieldId foreign key and ignore the navigation, so
                // a rule links to a field by id and no field object is built from input.
                x.CreateMap<RepositoryModel.ConditionalFormatting.ConditionalFormattingRuleInputRepositoryModel, LineSettingsConditionalFormattingRule>()
                    .ForMember(dest => dest.SourceField, opt => opt.Ignore())
                    .ForMember(dest => dest.SourceFieldId, opt => opt.MapFrom(src => src.SourceFieldId));

                x.CreateMap<RepositoryModel.ConditionalFormatting.ConditionalFormattingRuleInputRepositoryModel, MarkSettingsConditionalFormattingRule>()
                    .ForMember(dest => dest.SourceField, opt => opt.Ignore())
                    .ForMember(dest => dest.SourceFieldId, opt => opt.MapFrom(src => src.SourceFieldId));

                x.CreateMap<MarkSettingsConditionalFormat, RepositoryModel.ConditionalFormatting.ConditionalFormatOutputRepositoryModel>();
                x.CreateMap<RepositoryModel.ConditionalFormatting.ConditionalFormatInputRepositoryModel, MarkSettingsConditionalFormat>();
                x.CreateMap<LineSettingsConditionalFormat, RepositoryModel.ConditionalFormatting.ConditionalFormatOutputRepositoryModel>();
                x.CreateMap<RepositoryModel.ConditionalFormatting.ConditionalFormatInputRepositoryModel, LineSettingsConditionalFormat>();

                x.CreateMap<MarkSettings, MarkSettingsOutputRepositoryModel>()
                    .ForMember(dest => dest.ConditionalTitleFieldKey, opt => opt.MapFrom(src => src.ConditionalTitleField.FlatDataKey));
                // ConditionalFormats is ignored on both settings input maps so the mapper does not
                // replace the tracked collections; the private helpers reconcile them instead.
                x.CreateMap<MarkSettingsInputRepositoryModel, MarkSettings>()
                    .ForMember(dest => dest.ConditionalFormats, opt => opt.Ignore());
                x.CreateMap<LineSettings, LineSettingsOutputRepositoryModel>()
                    .ForMember(dest => dest.ValueFieldKey, opt => opt.MapFrom(src => src.ValueField.FlatDataKey));
                x.CreateMap<LineSettingsInputRepositoryModel, LineSettings>()
                    .ForMember(dest => dest.ConditionalFormats, opt => opt.Ignore());
                x.CreateMap<ReferenceLine, ReferenceLineOutputRepositoryModel>();
                x.CreateMap<ReferenceLineInputRepositoryModel, ReferenceLine>();

                x.CreateMap<ReferenceLineConditionalDisplay, RepositoryModel.ConditionalFormatting.ConditionalDisplay.ConditionalDisplayRepositoryModel>()
                    .ForMember(dest => dest.SourceFieldFlatDataKey, opt => opt.MapFrom(src => src.SourceField.FlatDataKey));
                x.CreateMap<RepositoryModel.ConditionalFormatting.ConditionalDisplay.ConditionalDisplayRepositoryModel, ReferenceLineConditionalDisplay>();
            });
            _mapper = new Mapper(_mapperConfiguration);
        }

        /// <summary>
        /// ProjectTo turns the mappings into the SQL select, so FlatDataKey values from related
        /// fields are read through joins without Include calls. An empty result is reported as
        /// NotFound, not as a successful empty list.
        /// </summary>
        public async Task<OperationResult<List<ReferenceLineOutputRepositoryModel>>> GetAllWhereAsync(ReferenceLineRepositoryFilter filter, CancellationToken cToken = default)
        {
            try
            {
                var result = await _db.ReferenceLines
                    .ApplyFilter(filter)
                    .ProjectTo<ReferenceLineOutputRepositoryModel>(_mapperConfiguration)
                    .ToListAsync(cToken);
                return result.Count > 0
                    ? OperationResult.Success(result)
                    : OperationResult.NotFound<List<ReferenceLineOutputRepositoryModel>>();
            }
            catch (Exception e)
            {
                return OperationResult.Error<List<ReferenceLineOutputRepositoryModel>>(e);
            }
        }
        
        public async Task<OperationResult<ReferenceLineOutputRepositoryModel>> CreateOrUpdateAsync(int dashboardItemId, ReferenceLineInputRepositoryModel model, CancellationToken cToken = default) 
        {
            try
            {
                var createNew = false;
                // All nested collections are loaded because the helpers compare against them;
                // unloaded formats or rules would look absent, and every input format would be
                // added again as new. The line is identified by dashboard item and Key together.
                ReferenceLine? existing = await _db.ReferenceLines
                    .Include(x => x.Line)
                    .ThenInclude(x => x.ValueField)
                    .Include(x => x.Line)
                    .ThenInclude(x => x.ConditionalFormats)
                    .ThenInclude(x => x.Rules)
                    .Include(x => x.Mark)
                    .ThenInclude(x => x.ConditionalTitleField)
                    .Include(x => x.Mark)
                    .ThenInclude(x => x.ConditionalFormats)
                    .ThenInclude(x => x.Rules)
                    .Include(x => x.ConditionalDisplay)
                    .FirstOrDefaultAsync(x => x.DashboardItemId == dashboardItemId && model.Key == x.Key, cToken);
                if (existing == null)
                {
                    createNew = true;
                    existing = new ReferenceLine();
                }

                // Copies scalar values and settings onto the tracked or new entity; conditional
                // formats are left to the two calls below.
                _mapper.Map(model, existing);

                CreateOrUpdateLineSettingsConditionalFormats(existing.Line, model.Line);
                CreateOrUpdateMarkSettingsConditionalFormats(existing.Mark, model.Mark);

                // Set after mapping so the value passed as the argument wins over anything the
                // mapper copied.
                existing.DashboardItemId = dashboardItemId;
                if (createNew)
                    _db.Add(existing);

                // After saving, all reference lines of the dashboard item are read back through
                // the projection and the first one is returned. A non-success read, NotFound
                // included, becomes an error result carrying that read's exception.
                await _db.SaveChangesAsync(cToken);
                var final = await GetAllWhereAsync(new ReferenceLineRepositoryFilter{ DashboardItemId = new PropertyFilter<int?> { Equal = (int?)dashboardItemId } }, cToken);
                if (final.Status != StatusOperation.Success)
                    return OperationResult.Error<ReferenceLineOutputRepositoryModel>(final.Exception!);
                return OperationResult.Success(final.Result?.FirstOrDefault());
            }
            catch (Exception e)
            {
                return OperationResult.Error<ReferenceLineOutputRepositoryModel>(e);
            }
        }

        /// <summary>
        /// Null or empty keys return success without touching the database. Matching is by Key
        /// alone, regardless of dashboard item, and keys with no stored line are simply skipped.
        /// </summary>
        public async Task<OperationResult> RemoveAsync(string[] keys, CancellationToken cToken = default)
        {
            try
            {
                if (keys == null || keys.Length == 0)
                    return OperationResult.Success();
                var models = await _db.ReferenceLines.Where(x => keys.Contains(x.Key)).ToListAsync(cToken);
                _db.RemoveRange(models);
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success();
            }
            catch (Exception e)
            {
                return OperationResult.Error(e);
            }
        }

        /// <summary>
        /// An existing format matches an input format when GraphConfigKey is equal and the sorted
        /// SourceFieldIds of their rules form the same sequence. For example, existing rules with
        /// ids 3 and 1 match input ids 1 and 3, since both sort to 1, 3. Input ids 1, 3 and 5 do
        /// not match, so the old format is deleted and a new one is built from the input.
        /// </summary>
        private void CreateOrUpdateLineSettingsConditionalFormats(LineSettings existing, LineSettingsInputRepositoryModel input)
        {
            var removedConditionalFormats = new List<LineSettingsConditionalFormat>();
            // A new ReferenceLine may arrive with no collection, so an empty list stands in and
            // the loops below still run.
            existing.ConditionalFormats ??= new List<LineSettingsConditionalFormat>();
            foreach (var format in existing.ConditionalFormats)
            {
                var inputRule = input.ConditionalFormats.FirstOrDefault(x => x.GraphConfigKey == format.GraphConfigKey &&
                                                                             x.Rules.Select(r => r.SourceFieldId).OrderBy(SourceFieldId => SourceFieldId).SequenceEqual(format.Rules.Select(r => r.SourceFieldId).OrderBy(SourceFieldId => SourceFieldId)));

                // No input counterpart means the format is deleted from the context and remembered
                // for dropping from the collection after the loop.
                if (inputRule == null)
                {
                    _db.Remove(format);
                    removedConditionalFormats.Add(format);
                }
                else
                {
                    // Within a matched format, input rules whose Key is not yet present are mapped
                    // and added.
                    foreach (var rule in inputRule.Rules)
                    {
                        if (format.Rules.FirstOrDefault(x => x.Key == rule.Key) == null)
                        {
                            format.Rules.Add(_mapper.Map<LineSettingsConditionalFormattingRule>(rule));
                        }                        
                    }
                    
                    // This pass also visits the rules just added; they find their own input rule
                    // and only get SortOrder and Then copied again. Stored rules whose Key is
                    // missing from the input are deleted.
                    foreach (var rule in format.Rules)
                    {
                        var inputKRule = inputRule.Rules.FirstOrDefault(x => x.Key == rule.Key);
                        if (inputKRule == null)
                        {
                            _db.Remove(rule);
                        }
                        else
                        {
                            rule.SortOrder = inputKRule.SortOrder;
                            rule.Then = inputKRule.Then;
                        }
                    }
                }

            }
            // The deleted formats are taken out of the navigation collection here, because
            // changing the collection inside the foreach over it would break the enumeration.
            existing.ConditionalFormats = existing.ConditionalFormats.Except(removedConditionalFormats).ToList();

            // Input formats that still have no match among the remaining ones are mapped whole,
            // rules included, and added as new formats.
            foreach (var format in input.ConditionalFormats)
            {
                if (existing.ConditionalFormats.FirstOrDefault(x => x.GraphConfigKey == format.GraphConfigKey &&
                                                                    x.Rules.Select(r => r.SourceFieldId).OrderBy(SourceFieldId => SourceFieldId).SequenceEqual(format.Rules.Select(r => r.SourceFieldId).OrderBy(SourceFieldId => SourceFieldId))) == null)
                {
                    var newFormat = _mapper.Map<LineSettingsConditionalFormat>(format);
                    existing.ConditionalFormats.Add(newFormat);
                }
            }
        }
        
        /// <summary>
        /// Same reconciliation as for line settings, applied to mark settings and their own format
        /// and rule entity types. A format matches on GraphConfigKey plus the sorted SourceFieldIds
        /// of its rules, and rules inside a matched format are matched by Key.
        /// </summary>
        private void CreateOrUpdateMarkSettingsConditionalFormats(MarkSettings existing, MarkSettingsInputRepositoryModel input)
        {
            var removedConditionalFormats = new List<MarkSettingsConditionalFormat>();
            existing.ConditionalFormats ??= new List<MarkSettingsConditionalFormat>();
            foreach (var format in existing.ConditionalFormats)
            {
                var inputRule = input.ConditionalFormats.FirstOrDefault(x => x.GraphConfigKey == format.GraphConfigKey &&
                                                                             x.Rules.Select(r => r.SourceFieldId).OrderBy(SourceFieldId => SourceFieldId).SequenceEqual(format.Rules.Select(r => r.SourceFieldId).OrderBy(SourceFieldId => SourceFieldId)));

                // An unmatched stored format is deleted and collected so it can be dropped from
                // the collection after the loop finishes.
                if (inputRule == null)
                {
                    _db.Remove(format);
                    removedConditionalFormats.Add(format);
                }
                else
                {
                    foreach (var rule in inputRule.Rules)
                    {
                        if (format.Rules.FirstOrDefault(x => x.Key == rule.Key) == null)
                        {
                            format.Rules.Add(_mapper.Map<MarkSettingsConditionalFormattingRule>(rule));
                        }                        
                    }
                    
                    // Rules added just above also pass through here and only get SortOrder and
                    // Then reassigned from their input rule.
                    foreach (var rule in format.Rules)
                    {
                        var inputKRule = inputRule.Rules.FirstOrDefault(x => x.Key == rule.Key);
                        if (inputKRule == null)
                        {
                            _db.Remove(rule);
                        }
                        else
                        {
                            rule.SortOrder = inputKRule.SortOrder;
                            rule.Then = inputKRule.Then;
                        }
                    }
                }

            }
            // Rebuilt without the deleted formats so the collection no longer holds them once the
            // enumeration is over.
            existing.ConditionalFormats = existing.ConditionalFormats.Except(removedConditionalFormats).ToList();

            foreach (var format in input.ConditionalFormats)
            {
                if (existing.ConditionalFormats.FirstOrDefault(x => x.GraphConfigKey == format.GraphConfigKey &&
                                                                    x.Rules.Select(r => r.SourceFieldId).OrderBy(SourceFieldId => SourceFieldId).SequenceEqual(format.Rules.Select(r => r.SourceFieldId).OrderBy(SourceFieldId => SourceFieldId))) == null)
                {
                    // A new format is created only when no remaining format has the same
                    // GraphConfigKey and rule SourceFieldIds.
                    var newFormat = _mapper.Map<MarkSettingsConditionalFormat>(format);
                    existing.ConditionalFormats.Add(newFormat);
                }
            }
        }
    }
}
