/*
 * Stores and reads the conditional formats of dashboard items and their rules, converting between
 * database entities and repository models with AutoMapper. The constructor builds one mapping
 * configuration. GetAllWhereAsync uses it for query projection, and CreateOrUpdateAsync uses it
 * for in-memory mapping. CreateOrUpdateAsync makes the stored formats of one dashboard item match
 * an incoming set, saves once, then re-reads that item's formats through GetAllWhereAsync. Both
 * methods catch exceptions and return them as an error result instead of throwing.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;

using Microsoft.EntityFrameworkCore;

using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormats;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ConditionalFormattingRules;
using ZaldeTec.Repositories.Filters;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel.ConditionalFormatting;

using System.Linq.Expressions;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

/// <summary>
/// Репозиторий для <see cref="DashboardItemConditionalFormat"/>
/// </summary>
public class DashboardItemConditionalFormatRepository
  : IDashboardItemConditionalFormatRepository
{
  private readonly ZaldeTecDatabaseContext _db;
  /// <summary>
  /// Kept alongside the mapper because ProjectTo takes the configuration itself to build the query
  /// projection.
  /// </summary>
  private readonly MapperConfiguration _mapperConfiguration;
  private readonly IMapper _mapper;

  /// <summary>
  /// Создаёт репозиторий.
  /// </summary>
  /// <param name="db">Контекст базы данных ZALDETEC</param>
  public DashboardItemConditionalFormatRepository(ZaldeTecDatabaseContext db)
  {
    _db = db;
    _mapperConfiguration = new(x =>
    {
      // Output rule keys are read from the flat data key of the linked source, max and min fields,
      // so these navigation properties must be reachable in the query.
      x.CreateMap<DashboardItemConditionalFormattingRule, ConditionalFormattingRuleOutputRepositoryModel>()
        .ForMember(dest => dest.Formula, opt => opt.MapFrom(src => src.SourceField.FlatDataKey))
        .ForMember(dest => dest.MaxFlatKey, opt => opt.MapFrom(src => src.MaxField.FlatDataKey))
        .ForMember(dest => dest.MinFlatKey, opt => opt.MapFrom(src => src.MinField.FlatDataKey))
        .ReverseMap();

      // Input rules carry only foreign key ids; the navigation properties are ignored, so a mapped
      // rule references its fields by id alone.
      x.CreateMap<ConditionalFormattingRuleInputRepositoryModel, DashboardItemConditionalFormattingRule>()
        .ForMember(dest => dest.SourceField, opt => opt.Ignore())
        .ForMember(dest => dest.SourceFieldId, opt => opt.MapFrom(src => src.SourceFieldId))
        .ForMember(dest => dest.MinField, opt => opt.Ignore())
        .ForMember(dest => dest.MinFieldId, opt => opt.MapFrom(src => src.MinFieldId))
        .ForMember(dest => dest.MaxField, opt => opt.Ignore())
        .ForMember(dest => dest.MaxFieldId, opt => opt.MapFrom(src => src.MaxFieldId));

      // The target field key is likewise taken from the linked target field inside the projection.
      x.CreateMap<DashboardItemConditionalFormat, ConditionalFormatOutputRepositoryModel>()
            .ForMember(dest => dest.TargetFieldKey, opt => opt.MapFrom(src => src.TargetField.FlatDataKey));

      x.CreateMap<ConditionalFormatInputRepositoryModel, DashboardItemConditionalFormat>();
    });

    _mapper = new Mapper(_mapperConfiguration);
  }

  /// <summary>
  /// Возвращает список моделей условного форматирования, удовлетворяющих фильтру.
  /// </summary>
  /// <param name="filter">Фильтр</param>
  /// <param name="cToken">Токен для остановка асинхронной операции</param>
  public async Task<OperationResult<List<ConditionalFormatOutputRepositoryModel>>> GetAllWhereAsync(
    DashboardItemConditionalFormatRepositoryFilter filter, CancellationToken cToken = default)
  {
    try
    {
      // ProjectTo turns the mappings into a select in the query, so only output columns are read
      // and the results are model objects, not tracked entities.
      IQueryable<ConditionalFormatOutputRepositoryModel> result = _db.DashboardItemConditionalFormats
          .ApplyFilter(filter)
          .ProjectTo<ConditionalFormatOutputRepositoryModel>(_mapperConfiguration);
      return OperationResult.Success(await result.ToListAsync(cToken));
    }
    catch (Exception ex)
    {
      // Any failure, cancellation included, comes back as an error result rather than an
      // exception.
      return OperationResult.Error(ex);
    }
  }

  /// <summary>
  /// Создаёт новые и изменяет имеющиеся модели условных форматов.
  /// </summary>
  /// <param name="dashboardItemId">Id элемента дашборда</param>
  /// <param name="models">Модели условного форматов</param>
  /// <param name="cToken">Токен для остановка асинхронной операции</param>
  public async Task<OperationResult<IEnumerable<ConditionalFormatOutputRepositoryModel>>> CreateOrUpdateAsync(
    int dashboardItemId,
    IEnumerable<ConditionalFormatInputRepositoryModel> models, CancellationToken cToken = default)
  {
    try
    {
      // Rules are included because the matching and rule changes below read them; the loaded
      // entities are tracked, so edits to them are persisted by SaveChangesAsync.
      List<DashboardItemConditionalFormat> validFormats = await _db.DashboardItemConditionalFormats
        .Include(x => x.Rules)
        .Where(x => x.DashboardItemId == dashboardItemId).ToListAsync(cToken);

      // Removals are collected here and applied after the loops, since format.Rules cannot be
      // changed while it is being enumerated.
      var formatsToRemove = new List<DashboardItemConditionalFormat>();
      var rulesToRemove = new Dictionary<int, List<DashboardItemConditionalFormattingRule>>();

      // Materialised once so the incoming sequence is not re-enumerated by every search below.
      var modelsArray = models.ToArray();

      foreach (DashboardItemConditionalFormat format in validFormats)
      {
        // A stored format matches an incoming model when the target field, the sorted rule source
        // field ids and the graph config key are all equal; stored sources [5, 3] match incoming
        // [3, 5], but [3] does not match [3, 3].
        ConditionalFormatInputRepositoryModel? newModel = modelsArray.FirstOrDefault(cf =>
          cf.TargetFieldId == format.TargetFieldId &&
          cf.Rules.Select(cfr => cfr.SourceFieldId).OrderBy(id => id).ToList()
            .SequenceEqual(format.Rules.Select(x => x.SourceFieldId).OrderBy(x => x).ToList()) &&
          string.Equals(cf.GraphConfigKey, format.GraphConfigKey));

        // A stored format with no matching incoming model is deleted.
        if (newModel is null)
        {
          _db.Remove(format);
          formatsToRemove.Add(format);
          continue;
        }

        format.Target = newModel.Target;

        // Добавляем новые правила
        foreach (ConditionalFormattingRuleRepositoryModel rule in newModel.Rules)
        {
          // Within a matched format, rules are paired by Key; an incoming rule whose key is absent
          // becomes a new entity.
          if (format.Rules.FirstOrDefault(x => string.Equals(x.Key, rule.Key)) is null)
          {
            format.Rules.Add(_mapper.Map<DashboardItemConditionalFormattingRule>(rule));
          }
        }

        // Поищем в правилах, что их нет и удалим
        foreach (DashboardItemConditionalFormattingRule rule in format.Rules)
        {
          // Rules just added are enumerated too; they find their own key and only get SortOrder
          // and Then set.
          ConditionalFormattingRuleInputRepositoryModel? newRule =
            newModel.Rules.FirstOrDefault(x => string.Equals(x.Key, rule.Key));

          if (newRule is null)
          {
            // Rules to drop are grouped by format id so each list can later be removed from the
            // right collection.
            if (!rulesToRemove.TryGetValue(format.Id, out List<DashboardItemConditionalFormattingRule>? formatRules))
            {
              formatRules = new List<DashboardItemConditionalFormattingRule>();
              rulesToRemove[format.Id] = formatRules;
            }

            formatRules.Add(rule);
            _db.Remove(rule);
            continue;
          }

          // Нашли-обновляем какие поля могли заполнится
          rule.SortOrder = newRule.SortOrder;
          // Only SortOrder and Then are copied onto a kept rule; its field ids stay as stored.
          rule.Then = newRule.Then;
        }
      }

      // устанавливаем в целевую коллекцию изменённые сущности
      validFormats = validFormats.Except(formatsToRemove).ToList();
      // Applies the deferred rule removals to the formats that remain.
      validFormats.ForEach(format =>
      {
        if (rulesToRemove.TryGetValue(format.Id, out List<DashboardItemConditionalFormattingRule>? rules))
        {
          foreach (DashboardItemConditionalFormattingRule rule in rules)
          {
            format.Rules?.Remove(rule);
          }
        }
      });

      // Свериваем коллекции пришедших и известных моделей
      foreach (var format in modelsArray)
      {
        // Applies the same match again, this time against the formats that remain. An incoming
        // model that matches none of them is inserted as a new format, so an empty input deletes
        // everything and adds nothing.
        if (validFormats.Find(cf => cf.TargetFieldId == format.TargetFieldId
                                 && cf.Rules.Select(cfrm => cfrm.SourceFieldId).OrderBy(id => id).ToList()
                                       .SequenceEqual(format.Rules.Select(cfrm => cfrm.SourceFieldId).OrderBy(id => id)
                                         .ToList())
                                 && string.Equals(cf.GraphConfigKey, format.GraphConfigKey)) is null)
        {
          DashboardItemConditionalFormat newFormat = _mapper
            .Map<ConditionalFormatInputRepositoryModel, DashboardItemConditionalFormat>(format);

          // The item id comes from the argument, so each new format belongs to the item being
          // synchronised regardless of the model.
          newFormat.DashboardItemId = dashboardItemId;
          _db.Add(newFormat);
        }
      }

      // All deletions, updates and inserts are written in this single call.
      await _db.SaveChangesAsync(cToken);

      // Re-reads through the projection so the result reflects the saved state, including field
      // keys resolved from linked fields.
      OperationResult<List<ConditionalFormatOutputRepositoryModel>> result =
        await GetAllWhereAsync(new DashboardItemConditionalFormatRepositoryFilter
        {
          DashboardItemId = new PropertyFilter<int> { Equal = dashboardItemId },
        }, cToken);

      // If the re-read fails, an error is returned even though the changes are already saved.
      return result.Status is not StatusOperation.Success
        ? OperationResult.Error(result.Exception)
        : OperationResult.Success<IEnumerable<ConditionalFormatOutputRepositoryModel>>(result.Result);
    }
    catch (Exception ex)
    {
      return OperationResult.Error(ex);
    }
  }
}
