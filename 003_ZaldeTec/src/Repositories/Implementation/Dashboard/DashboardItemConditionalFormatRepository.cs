/*
 * Reads and synchronizes the conditional formats attached to a dashboard item. Each format has a
 * target field, a graph config key and a set of rules. An AutoMapper configuration built in the
 * constructor serves both query projection for reads and entity creation from input models.
 * CreateOrUpdateAsync loads the item's stored formats, matches each one to an input, updates or
 * deletes it, adds unmatched inputs as new formats, saves once and then re-reads through
 * GetAllWhereAsync. Exceptions from any step are caught and returned as an error OperationResult.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    public class DashboardItemConditionalFormatRepository : IDashboardItemConditionalFormatRepository
    {
        private readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// Kept alongside _mapper because ProjectTo in GetAllWhereAsync takes the configuration
        /// itself, not an IMapper.
        /// </summary>
        private readonly MapperConfiguration _mapperConfiguration;
        private readonly IMapper _mapper;

        public DashboardItemConditionalFormatRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
            this._mapperConfiguration = new MapperConfiguration(x =>
            {
                x.CreateMap<DashboardItemConditionalFormattingRule,
                        ConditionalFormattingRuleOutputRepositoryModel>()
                    .ForMember(dest => dest.Formula, opt =>
                    {
                        // The rule's Formula is read from the source field's FlatDataKey, so
                        // projecting a rule reaches through the SourceField navigation.
                        opt.MapFrom(src => src.SourceField.FlatDataKey);
                    })
                    .ForMember(dest => dest.MaxFlatKey, opt =>
                    {
                        opt.MapFrom(src => src.MaxField.FlatDataKey);
                    })
                    .ForMember(dest => dest.MinFlatKey, opt =>
                    {
                        opt.MapFrom(src => src.MinField.FlatDataKey);
                    })
                    .ReverseMap();
                x.CreateMap<ConditionalFormattingRuleInputRepositoryModel,
                        DashboardItemConditionalFormattingRule>()
                .ForMember(dest=>dest.SourceField,
                opt =>
                {
                    // The navigation properties are ignored and only the foreign key ids are
                    // copied, so a mapped rule leaves SourceField, MinField and MaxField unset and
                    // refers to them by id alone.
                    opt.Ignore();
                })
                .ForMember(dest => dest.SourceFieldId,
                opt =>
                {
                    opt.MapFrom(src => src.SourceFieldId);
                })
                .ForMember(dest => dest.MinField,
                opt =>
                {
                    opt.Ignore();
                })
                .ForMember(dest => dest.MinFieldId,
                opt =>
                {
                    opt.MapFrom(src => src.MinFieldId);
                })
                .ForMember(dest => dest.MaxField,
                opt =>
                {
                    opt.Ignore();
                })
                .ForMember(dest => dest.MaxFieldId,
                opt =>
                {
                    opt.MapFrom(src => src.MaxFieldId);
                });
                x.CreateMap<DashboardItemConditionalFormat,
                    ConditionalFormatOutputRepositoryModel>()
                    .ForMember(dest => dest.TargetFieldKey, opt =>
                    {
                        opt.MapFrom(src => src.TargetField.FlatDataKey);
                    });
                // Members are mapped by name convention; a nested collection of input rules is
                // mapped through the input-rule map above.
                x.CreateMap<ConditionalFormatInputRepositoryModel,
                    DashboardItemConditionalFormat>();
            });
            _mapper = new Mapper(this._mapperConfiguration);
        }

        public async Task<OperationResult<List<ConditionalFormatOutputRepositoryModel>>> GetAllWhereAsync(DashboardItemConditionalFormatRepositoryFilter filter, CancellationToken cToken = default)
        {
            try
            {
                // ApplyFilter runs before ProjectTo, so both filtering and projection become part
                // of the database query and only mapped columns are selected.
                var forms =
                    await _db.DashboardItemConditionalFormats
                    .ApplyFilter(filter)
                    .ProjectTo<ConditionalFormatOutputRepositoryModel>(this._mapperConfiguration)
                    .ToListAsync(cToken);
                return OperationResult.Success(forms);
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }

        public async Task<OperationResult<IEnumerable<ConditionalFormatOutputRepositoryModel>>>
            CreateOrUpdateAsync(int dashboardItemId, IEnumerable<ConditionalFormatInputRepositoryModel> models, CancellationToken cToken = default)
        {
            try
            {
                // Rules are included so the key comparisons and rule edits below act on tracked
                // rule entities.
                var existingItems = await _db.DashboardItemConditionalFormats
                    .Where(x => x.DashboardItemId == dashboardItemId)
                    .Include(x => x.Rules)
                    .ToListAsync(cToken);
                List<DashboardItemConditionalFormat> formatsToRemove = new();
                var rulesToRemove = new Dictionary<int, List<DashboardItemConditionalFormattingRule>>();
                // The inputs are materialized once because they are searched for every stored
                // format and again in the insert pass.
                var formats = models.ToArray();

                foreach (var format in existingItems)
                {
                    // A stored format matches an input when they share the same TargetFieldId, an
                    // ordinally equal GraphConfigKey and the same sorted list of rule
                    // SourceFieldIds. For example, [7,3] and [3,7] both sort to [3,7] and match,
                    // while [3,3,7] does not match [3,7]. If several inputs match, the first one
                    // is used.
                    var controlForm = formats.FirstOrDefault(cf =>
                        cf.TargetFieldId == format.TargetFieldId
                        && cf.Rules.Select(cfr => cfr.SourceFieldId)
                            .ToList().OrderBy(id => id).ToList()
                            .SequenceEqual(
                                format.Rules.Select(x => x.SourceFieldId)
                                .ToList().OrderBy(x => x).ToList())
                        && string.Equals(cf.GraphConfigKey, format.GraphConfigKey, StringComparison.Ordinal)
                        );
                    // A stored format with no matching input is marked for deletion. It is also
                    // recorded so it can be dropped from existingItems below.
                    if (controlForm == null)
                    {
                        _db.Remove(format);
                        formatsToRemove.Add(format);
                        continue;
                    }

                    format.Target = controlForm.Target;
                    foreach (var rule in controlForm.Rules)
                    {
                        // Rules are paired by ordinal Key. An input rule whose key is absent is
                        // mapped to a new entity and appended, and the loop that follows then
                        // finds its key and copies SortOrder and Then again.
                        if (null == format.Rules.FirstOrDefault(x => string.Equals(x.Key, rule.Key, StringComparison.Ordinal)))
                        {
                            format.Rules.Add(_mapper.Map<DashboardItemConditionalFormattingRule>(rule));
                        }
                    }

                    foreach(var rule in format.Rules)
                    {
                        var controlRule = controlForm.Rules.FirstOrDefault(x =>
                            string.Equals(x.Key, rule.Key, StringComparison.Ordinal));

                        // Rules whose key no input rule has are deleted from the context. They
                        // cannot be removed from format.Rules while that collection is being
                        // enumerated, so they are collected per format Id and removed afterwards.
                        if(controlRule == null)
                        {
                            if (!rulesToRemove.TryGetValue(format.Id, out var removedRules))
                            {
                                removedRules = new List<DashboardItemConditionalFormattingRule>();
                                rulesToRemove.Add(format.Id, removedRules);
                            }
                            removedRules.Add(rule);
                            _db.Remove(rule);
                        }
                        else
                        {
                            rule.SortOrder = controlRule.SortOrder;
                            rule.Then = controlRule.Then;
                        }
                    }

                }
                // Once enumeration is done, deleted formats are dropped from the list and deleted
                // rules are stripped from the surviving formats' rule collections.
                existingItems = existingItems.Except(formatsToRemove).ToList();
                existingItems.ForEach(format => {
                    if (rulesToRemove.TryGetValue(format.Id, out var rules))
                    {
                        foreach (var rule in rules)
                        {
                            format.Rules?.Remove(rule);
                        }
                    }
                });

                // Insert pass: any input that no surviving stored format matches by the same key
                // becomes a new format. The comparison uses the rule collections as they stand
                // after the edits above.
                foreach (var format in formats)
                {
                    if (existingItems.Find(cf => cf.TargetFieldId == format.TargetFieldId
                        && cf.Rules.Select(cfrm => cfrm.SourceFieldId)
                        .ToList().OrderBy(id => id).ToList()
                        .SequenceEqual(
                                format.Rules.Select(x => x.SourceFieldId)
                                .ToList().OrderBy(id => id).ToList())
                        && string.Equals(cf.GraphConfigKey, format.GraphConfigKey, StringComparison.Ordinal)) == null)
                    {
                        var repoModel = _mapper.Map<DashboardItemConditionalFormat>(format);
                        // The item id comes from the parameter, not from the input model.
                        repoModel.DashboardItemId = dashboardItemId;
                        _db.Add(repoModel);
                    }
                }

                // A single SaveChangesAsync commits all deletes, updates and inserts together.
                await _db.SaveChangesAsync(cToken);
                // The data is re-read from the database, so the result shows the saved state,
                // including new ids and the field keys resolved from the stored ids.
                var result = await GetAllWhereAsync(new DashboardItemConditionalFormatRepositoryFilter
                {
                    DashboardItemId = new()
                    {
                        Equal = dashboardItemId
                    }
                }, cToken);

                // If the re-read fails, its exception is passed on as this method's error.
                if (result.Status != StatusOperation.Success)
                    return OperationResult.Error(result.Exception);

                return OperationResult.Success((IEnumerable<ConditionalFormatOutputRepositoryModel>)result.Result);
            }
            catch (Exception ex)
            {
                return OperationResult.Error(ex);
            }
        }
    }
}
