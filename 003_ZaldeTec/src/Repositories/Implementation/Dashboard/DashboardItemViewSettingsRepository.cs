/*
 * Reads, creates and updates the layout settings of dashboard items. Each item has one shared base
 * row and, for some graph types, a row in a type-specific table that points to the base row's Id.
 * The constructor builds a private AutoMapper configuration that turns base rows into the per-type
 * repository models and turns those models back into entity rows. GetAllWhereAsync loads the
 * filtered base rows, runs one query per type-specific table, and merges each match into the model
 * for the item's graph type; when no match exists it falls back to the plain base model.
 * CreateAsync and UpdateAsync pick a path from the runtime type of the incoming model, write the
 * base row together with its type-specific row, and save through the shared database context.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using System.Text.Json;
using ZaldeTec.SerializationTypes.DashboardItem;

namespace ZaldeTec.Repositories.Implementation.Dashboard;

/// <summary>
/// Its only state is the injected context, logger and mapper. Each public method wraps its work in
/// a try block and returns any caught exception as OperationResult.Error instead of rethrowing it.
/// </summary>
public sealed class DashboardItemViewSettingsRepository : IDashboardItemViewSettingsRepository
{
    #region ctor and infrastructure

    /// <summary>
    /// Shared EF Core context. Rows loaded without AsNoTracking, as in UpdateAsync, are tracked by
    /// it, so changes mapped onto them are written by the next SaveChangesAsync.
    /// </summary>
    private readonly ZaldeTecDatabaseContext _db;
    /// <summary>
    /// Built per repository instance from the configuration in the constructor. The maps defined
    /// there exist only in this mapper.
    /// </summary>
    private readonly IMapper _localMapper;
    /// <summary>
    /// Used only by GetAllWhereAsync, to open a trace scope named after the class and method.
    /// </summary>
    private readonly ITraceEventsLogger<TraceEventsLog> _traceLogger;

    public DashboardItemViewSettingsRepository(ZaldeTecDatabaseContext db,
        ITraceEventsLogger<TraceEventsLog> traceLogger)
    {
        _db = db;
        _traceLogger = traceLogger;

        // ReverseMap on the base map also supplies the model-to-entity map for
        // DashboardItemBaseViewSettings that CreateAsync and UpdateAsync rely on. The model's
        // Exploration member pairs with the entity's Explorations in both directions.
        _localMapper = new MapperConfiguration(cfg =>
            {
                // Each derived model map below reuses these member rules through IncludeBase, so
                // only the shared fields are filled. GetAllWhereAsync adds the type-specific
                // fields afterwards with a with expression. The entity maps at the end copy the
                // model Id into DashboardItemBaseViewSettingsId and ignore the entity's own Id, so
                // the database generates it. For example, a pivot model with Id 5 becomes a pivot
                // row that points to base row 5 and gets a new Id of its own.
                cfg.CreateMap<DashboardItemBaseViewSettings, BaseViewSettingsRepositoryModel>()
                    .ForMember(dest => dest.Id, opt => opt.MapFrom(src => src.Id))
                    .ForMember(dest => dest.DashboardItemId, opt => opt.MapFrom(src => src.DashboardItemId))
                    .ForMember(dest => dest.Height, opt => opt.MapFrom(src => src.Height))
                    .ForMember(dest => dest.Width, opt => opt.MapFrom(src => src.Width))
                    .ForMember(dest => dest.X, opt => opt.MapFrom(src => src.X))
                    .ForMember(dest => dest.Y, opt => opt.MapFrom(src => src.Y))
                    .ForMember(dest => dest.ZIndex, opt => opt.MapFrom(src => src.ZIndex))
                    .ForMember(dest => dest.Exploration, opt => opt.MapFrom(src => src.Explorations))
                    .ReverseMap();

                // Container View Settings (Type 18 - Container)
                cfg.CreateMap<DashboardItemBaseViewSettings, ContainerViewSettingsRepositoryModel>()
                    .IncludeBase<DashboardItemBaseViewSettings, BaseViewSettingsRepositoryModel>();

                // Pivot View Settings (Type 7 - Pivot)
                cfg.CreateMap<DashboardItemBaseViewSettings, PivotViewSettingsRepositoryModel>()
                    .IncludeBase<DashboardItemBaseViewSettings, BaseViewSettingsRepositoryModel>();

                // Geo View Settings (Type 21 - GeoAnalysis)
                cfg.CreateMap<DashboardItemBaseViewSettings, GeoViewSettingsRepositoryModel>()
                    .IncludeBase<DashboardItemBaseViewSettings, BaseViewSettingsRepositoryModel>();

                // Image View Settings
                cfg.CreateMap<DashboardItemBaseViewSettings, ImageViewSettingsRepositoryModel>()
                    .IncludeBase<DashboardItemBaseViewSettings, BaseViewSettingsRepositoryModel>();

                // Variable Control View Settings
                cfg.CreateMap<DashboardItemBaseViewSettings, VariableControlViewSettingsRepositoryModel>()
                    .IncludeBase<DashboardItemBaseViewSettings, BaseViewSettingsRepositoryModel>();

                // Button View Settings
                cfg.CreateMap<DashboardItemBaseViewSettings, ButtonViewSettingsRepositoryModel>()
                    .IncludeBase<DashboardItemBaseViewSettings, BaseViewSettingsRepositoryModel>();

                // ========================================
                // REPOSITORY MODEL → ENTITY MAPPINGS
                // ========================================

                // Container View Settings
                cfg.CreateMap<ContainerViewSettingsRepositoryModel, DashboardItemContainerViewSettings>()
                    .ForMember(dest => dest.SelectedTabIndex, opt => opt.MapFrom(src => src.SelectedTabIndex))
                    .ForMember(dest => dest.SortOrder, opt => opt.MapFrom(src => src.SortOrder))
                    .ForMember(dest => dest.DashboardItemBaseViewSettingsId, opt => opt.MapFrom(src => src.Id))
                    .ForMember(dest => dest.Id, opt => opt.Ignore());

                // Pivot View Settings
                cfg.CreateMap<PivotViewSettingsRepositoryModel, DashboardItemPivotViewSettings>()
                    .ForMember(dest => dest.OpenColumns, opt => opt.MapFrom(src => src.DataDrill.VisibleColumns))
                    .ForMember(dest => dest.OpenRows, opt => opt.MapFrom(src => src.DataDrill.VisibleRowKeys))
                    .ForMember(dest => dest.MaxDrillLevelColumns, opt => opt.MapFrom(src => src.DataDrill.CurrentMaxDrillLevel.Columns))
                    .ForMember(dest => dest.MaxDrillLevelRows, opt => opt.MapFrom(src => src.DataDrill.CurrentMaxDrillLevel.Rows))
                    .ForMember(dest => dest.Index, opt => opt.MapFrom(src => src.MeasuresPosition.Index))
                    .ForMember(dest => dest.MeasuresInRows, opt => opt.MapFrom(src => src.MeasuresPosition.MeasuresInRows))
                    .ForMember(dest => dest.DashboardItemBaseViewSettingsId, opt => opt.MapFrom(src => src.Id))
                    .ForMember(dest => dest.Id, opt => opt.Ignore());

                // Variable Control View Settings
                cfg.CreateMap<VariableControlViewSettingsRepositoryModel, DashboardItemVariableControlViewSettings>()
                    .ForMember(dest => dest.ExpressionId, opt => opt.MapFrom(src => src.VariableId))
                    .ForMember(dest => dest.DashboardItemBaseViewSettingsId, opt => opt.MapFrom(src => src.Id))
                    .ForMember(dest => dest.Id, opt => opt.Ignore());
            }
        ).CreateMapper();
    }

    #endregion ctor and infrastructure

    #region Get Dashboard Item Settings

    /// <summary>
    /// Returns NotFound rather than an empty list when no base row matches the filter. Otherwise it
    /// returns exactly one entry per base row, in the order the base query returned them.
    /// </summary>
    public async Task<OperationResult<List<BaseViewSettingsRepositoryModel>>> GetAllWhereAsync(
        DashboardItemViewSettingsRepositoryFilter filter, CancellationToken cToken = default)
    {
        // The using declaration disposes the scope when the method returns, on the success path
        // and the error path alike.
        using var dbLog = _traceLogger.DeriveTraceEventsLogScope(
            $"{nameof(DashboardItemViewSettingsRepository)}.{nameof(GetAllWhereAsync)}");
        try
        {
            // One entry is added per base row, so the result can mix the base model with derived
            // models.
            var result = new List<BaseViewSettingsRepositoryModel>();

            // Get all base view settings
            var allBaseSettings = await _db.DashboardItemBaseViewSettings.AsNoTracking()
                .Include(i => i.DashboardItem)
                .ApplyFilter(filter)
                .ToListAsync(cToken);
            
            // Pivot View Settings (Type 7 - Pivot)
            var pivotSettingIds = allBaseSettings.Where(w => w.DashboardItem.GraphType == GraphType.pivot_table)
                .Select(s => s.Id);
            // Each Id sequence is a deferred query over the in-memory base list. EF Core sends its
            // values as the Contains list, so with the base query the method makes seven queries
            // in all, one per type table plus one for the base rows.
            var pivotSettings = await _db.DashboardItemPivotViewSettings.AsNoTracking()
                .Where(w => pivotSettingIds.Contains(w.DashboardItemBaseViewSettingsId))
                .ToListAsync(cToken);

            // Container View Settings (Type 18 - Container)
            var containerSettingIds = allBaseSettings.Where(w => w.DashboardItem.GraphType == GraphType.container)
                .Select(s => s.Id);
            var containerSettings = await _db.DashboardItemContainerViewSettings.AsNoTracking()
                .Where(w => containerSettingIds.Contains(w.DashboardItemBaseViewSettingsId))
                .ToListAsync(cToken);

            // Geo View Settings (Type 21 - GeoAnalysis)
            var geoSettingIds = allBaseSettings.Where(w => w.DashboardItem.GraphType == GraphType.geomap)
                .Select(s => s.Id);
            // The geo row keeps its layers as a JSON document. They are deserialized only in the
            // mapping loop below.
            var geoSettings = await _db.DashboardItemGeoAnalViewSettings.AsNoTracking()
                .Where(w => geoSettingIds.Contains(w.DashboardItemBaseViewSettingsId))
                .ToListAsync(cToken);

            // Image View Settings (Type 12 - Image)
            var imageIds = allBaseSettings.Where(w => w.DashboardItem.GraphType == GraphType.image)
                .Select(s => s.Id);
            var imageSettings = await _db.DashboardItemImageViewSettings.AsNoTracking()
                .Where(w => imageIds.Contains(w.DashboardItemBaseViewSettingsId))
                .ToListAsync(cToken);

            // Variable Control View Settings (Type 29 - VariableControl)
            var variableIds = allBaseSettings.Where(w => w.DashboardItem.GraphType == GraphType.variableControl)
                .Select(s => s.Id);
            var variableSettings = await _db.DashboardItemVariableControlViewSettings.AsNoTracking()
                .Where(w => variableIds.Contains(w.DashboardItemBaseViewSettingsId))
                .ToListAsync(cToken);

            // Button View Settings (Type 17 - Button)
            var buttonIds = allBaseSettings.Where(w => w.DashboardItem.GraphType == GraphType.button)
                .Select(s => s.Id);
            // Button rows are loaded with AsTracking, unlike the other type tables. Only their Id
            // is read below.
            var buttonSettings = await _db.DashboardItemButtonViewSettings.AsTracking()
                .Where(w => buttonIds.Contains(w.DashboardItemBaseViewSettingsId))
                .ToListAsync(cToken);

            // Map each base setting to appropriate type
            foreach (var baseSettings in allBaseSettings)
            {
                // GraphType comes from the DashboardItem loaded by the Include above. Whenever the
                // type-specific row is missing, the entry is a plain
                // BaseViewSettingsRepositoryModel, so callers must test the runtime type of each
                // entry before using type-specific fields.
                switch (baseSettings.DashboardItem.GraphType)
                {
                    case GraphType.container:
                        // This is a linear search per base row. If several container rows point to
                        // the same base row, the first one in the loaded list is used.
                        var containerSetting = containerSettings.FirstOrDefault(f =>
                            f.DashboardItemBaseViewSettingsId == baseSettings.Id);
                        if (containerSetting != null)
                        {
                            // Map fills the shared fields. The with expression then returns a copy
                            // of the record with the two container fields added.
                            result.Add(_localMapper.Map<ContainerViewSettingsRepositoryModel>(baseSettings) with
                            {
                                SelectedTabIndex = containerSetting.SelectedTabIndex,
                                SortOrder = containerSetting.SortOrder
                            });
                        }
                        else
                        {
                            // Fallback to base settings if container settings not found
                            result.Add(_localMapper.Map<BaseViewSettingsRepositoryModel>(baseSettings));
                        }

                        break;

                    case GraphType.pivot_table:
                        var pivotSetting = pivotSettings.FirstOrDefault(f =>
                            f.DashboardItemBaseViewSettingsId == baseSettings.Id);
                        if (pivotSetting != null)
                        {
                            // The flat pivot columns are regrouped here. OpenColumns and OpenRows
                            // become DataDrill's visible columns and row keys,
                            // MaxDrillLevelColumns and MaxDrillLevelRows become
                            // CurrentMaxDrillLevel, and Index with MeasuresInRows become
                            // MeasuresPosition. The constructor's pivot entity map performs the
                            // reverse flattening when writing.
                            result.Add(_localMapper.Map<PivotViewSettingsRepositoryModel>(baseSettings) with
                            {
                                DataDrill = new DrillState
                                {
                                    VisibleColumns = pivotSetting.OpenColumns,
                                    VisibleRowKeys = pivotSetting.OpenRows,
                                    CurrentMaxDrillLevel = new DrillLevel
                                    {
                                        Columns = pivotSetting.MaxDrillLevelColumns,
                                        Rows = pivotSetting.MaxDrillLevelRows
                                    },
                                },
                                MeasuresPosition = new MeasuresPosition
                                {
                                    Index = pivotSetting.Index,
                                    MeasuresInRows = pivotSetting.MeasuresInRows,
                                },
                            });
                        }
                        else
                        {
                            // Fallback to base settings if pivot settings not found
                            result.Add(_localMapper.Map<BaseViewSettingsRepositoryModel>(baseSettings));
                        }

                        break;

                    case GraphType.geomap:
                        var geoSetting = geoSettings.FirstOrDefault(f =>
                            f.DashboardItemBaseViewSettingsId == baseSettings.Id);
                        if (geoSetting != null)
                        {
                            // The stored JSON is deserialized into the list of layer items. A JSON
                            // null yields a null list.
                            result.Add(_localMapper.Map<GeoViewSettingsRepositoryModel>(baseSettings) with
                            {
                                GeoLayers =
                                    JsonSerializer.Deserialize<List<GeoMapVisualizationStructureItem>>(
                                        geoSetting.GeoLayers),
                            });
                        }
                        else
                        {
                            // Fallback to base settings if geo settings not found
                            result.Add(_localMapper.Map<BaseViewSettingsRepositoryModel>(baseSettings));
                        }

                        break;

                    case GraphType.image:
                        var imageSetting =
                            imageSettings.FirstOrDefault(f => f.DashboardItemBaseViewSettingsId == baseSettings.Id);
                        if (imageSetting != null)
                        {
                            // ImageViewSettingsId carries the image row's own Id, while Id keeps
                            // the base row's Id.
                            var map = _localMapper.Map<ImageViewSettingsRepositoryModel>(baseSettings) with { ImageViewSettingsId = imageSetting.Id };
                            // The table keeps a single upload string. A non-empty value becomes a
                            // one-element array; null or empty leaves Uploads at the model's
                            // default.
                            if (!string.IsNullOrEmpty(imageSetting.Uploads))
                            {
                                map.Uploads = new[]{ imageSetting.Uploads };
                            }
                            result.Add(map);
                        }
                        else
                        {
                            // Fallback to base settings if image settings not found
                            result.Add(
                                _localMapper.Map<BaseViewSettingsRepositoryModel>(baseSettings));
                        }

                        break;

                    case GraphType.variableControl:
                    {
                        var variableSetting = variableSettings.FirstOrDefault(f =>
                            f.DashboardItemBaseViewSettingsId == baseSettings.Id);
                        if (variableSetting != null)
                        {
                            // The model's VariableId is the table's ExpressionId; the
                            // constructor's entity map reverses this when writing.
                            var map = _localMapper.Map<VariableControlViewSettingsRepositoryModel>(baseSettings) with
                            {
                                VariableId = variableSetting.ExpressionId
                            };
                            
                            result.Add(map);
                        }
                        else
                        {
                            // Fallback to base settings if variable settings not found
                            result.Add(
                                _localMapper.Map<BaseViewSettingsRepositoryModel>(baseSettings));
                        }

                        break;
                    }

                    case GraphType.button:
                    {
                        var buttonSetting = buttonSettings.FirstOrDefault(f =>
                            f.DashboardItemBaseViewSettingsId == baseSettings.Id);
                        if (buttonSetting != null)
                        {
                            // Only the button row's Id is added. No other button columns are read
                            // here.
                            var map = _localMapper.Map<ButtonViewSettingsRepositoryModel>(baseSettings) with
                            {
                                ButtonViewSettingsId = buttonSetting.Id,
                            };
                            result.Add(map);
                        }
                        else
                        {
                            // Fallback to base settings if button settings not found
                            result.Add(_localMapper.Map<BaseViewSettingsRepositoryModel>(baseSettings));
                        }

                        break;
                    }

                    // Graph types without a specific table, and any unlisted enum value, map to
                    // the base model.
                    default:
                        // Fallback for any other graph types
                        result.Add(_localMapper.Map<BaseViewSettingsRepositoryModel>(baseSettings));
                        break;
                }
            }

            // Any exception thrown above skips this point, so the caller never receives a partial
            // list.
            return result.Count == 0
                ? OperationResult.NotFound()
                : OperationResult.Success(result);
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    #endregion Get Dashboard Item Setting

    #region Create and Update Dashboard Item Settings

    /// <summary>
    /// Adds the base row and, depending on the model's runtime type, one type-specific row, then
    /// saves both with one SaveChangesAsync. The returned copy's Id is the generated Id of the
    /// type-specific row, not of the base row, except for models that reach the default case.
    /// </summary>
    public async Task<OperationResult<BaseViewSettingsRepositoryModel>> CreateAsync(
        BaseViewSettingsRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            // Create base view settings entity
            var baseSettings = _localMapper.Map<DashboardItemBaseViewSettings>(entity);
            // Add only starts tracking the row. Its Id is assigned when SaveChangesAsync runs,
            // which is why every case saves before reading an Id.
            _db.DashboardItemBaseViewSettings.Add(baseSettings);

            // Handle specific view settings types
            switch (entity)
            {
                case ContainerViewSettingsRepositoryModel containerEntity:
                    // Container Settings
                    var containerSetting = _localMapper.Map<DashboardItemContainerViewSettings>(containerEntity);
                    // Setting the navigation lets EF Core fill the foreign key from the new base
                    // row on save. The mapped DashboardItemBaseViewSettingsId would otherwise hold
                    // whatever Id the incoming model carried.
                    containerSetting.DashboardItemBaseViewSettings = baseSettings;
                    _db.DashboardItemContainerViewSettings.Add(containerSetting);
                    await _db.SaveChangesAsync(cToken);
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                    {
                        Id = containerSetting.Id
                    });

                // Geo rows have no AutoMapper map. The layers are serialized to text and then
                // parsed into a JsonDocument for the column.
                case GeoViewSettingsRepositoryModel geoEntity:
                    // Geo Analysis Settings
                    var geo = new DashboardItemGeoAnalViewSettings
                    {
                        DashboardItemBaseViewSettings = baseSettings,
                        GeoLayers =
                            JsonDocument.Parse(Serializer.Serialize(geoEntity.GeoLayers, true)),
                    };
                    _db.DashboardItemGeoAnalViewSettings.Add(geo);
                    await _db.SaveChangesAsync(cToken);
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                    {
                        Id = geo.Id
                    });

                case ImageViewSettingsRepositoryModel imageEntity:
                    // Image Settings
                    var imageSettings = new DashboardItemImageViewSettings
                    {
                        DashboardItemBaseViewSettings = baseSettings
                    };
                    
                    // The list pattern matches exactly one element, so a single upload is stored.
                    // A null, empty or multi-element array leaves Uploads unset.
                    if (imageEntity.Uploads is [var upload])
                    {
                        imageSettings.Uploads = imageEntity.Uploads[0];
                    }
                    _db.DashboardItemImageViewSettings.Add(imageSettings);
                    await _db.SaveChangesAsync(cToken);
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                    {
                        Id = imageSettings.Id
                    });

                case PivotViewSettingsRepositoryModel pivotEntity:
                    // Pivot View Settings
                    var pivotSettings = _localMapper.Map<DashboardItemPivotViewSettings>(pivotEntity);
                    // The pivot map set the foreign key from the model Id; the navigation set here
                    // links the row to the new base row instead.
                    pivotSettings.DashboardItemBaseViewSettings = baseSettings;
                    _db.DashboardItemPivotViewSettings.Add(pivotSettings);
                    await _db.SaveChangesAsync(cToken);
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                    {
                        Id = pivotSettings.Id
                    });

                case VariableControlViewSettingsRepositoryModel variableEntity:
                    // VariableControl View Settings
                    var variableSetting = _localMapper.Map<DashboardItemVariableControlViewSettings>(variableEntity);
                    // Same linking as the pivot case. The mapper has already copied VariableId
                    // into ExpressionId.
                    variableSetting.DashboardItemBaseViewSettings = baseSettings;
                    _db.DashboardItemVariableControlViewSettings.Add(variableSetting);
                    await _db.SaveChangesAsync(cToken);
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                    {
                        Id = variableSetting.Id
                    });

                // Button rows take no values from the model here. They only link to the base row.
                case ButtonViewSettingsRepositoryModel:
                    // Button Settings
                    var buttonSettings = new DashboardItemButtonViewSettings
                    {
                        DashboardItemBaseViewSettings = baseSettings
                    };
                    _db.DashboardItemButtonViewSettings.Add(buttonSettings);
                    await _db.SaveChangesAsync(cToken);
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                    {
                        Id = buttonSettings.Id
                    });

                // A model of the base type itself, or of any type not listed above, stores only
                // the base row and returns the base row's Id.
                default:
                    await _db.SaveChangesAsync(cToken);
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                    {
                        Id = baseSettings.Id
                    });
            }
        }
        catch (Exception e)
        {
            return OperationResult.Error(e);
        }
    }

    /// <summary>
    /// Looks up the base row by id and overwrites it from the model. It then updates the
    /// type-specific row, or for image and button creates it when missing. One SaveChangesAsync per
    /// path commits both rows.
    /// </summary>
    public async Task<OperationResult<BaseViewSettingsRepositoryModel>> UpdateAsync(int id,
        BaseViewSettingsRepositoryModel entity, CancellationToken cToken = default)
    {
        try
        {
            // Find existing base view settings
            var existingBaseSettings = _db.DashboardItemBaseViewSettings
                .FirstOrDefault(f => f.Id == id);

            // The lookup is synchronous and tracked, so the field changes mapped onto this row are
            // written by a later SaveChangesAsync.
            if (existingBaseSettings == null)
            {
                return OperationResult.NotFound();
            }

            // Update base settings
            var baseSettings = _localMapper.Map<DashboardItemBaseViewSettings>(entity);
            // baseSettings above is a detached copy used only for its Id. The type-specific
            // lookups below match on that Id, which comes from the model and not from the id
            // parameter. This call then copies the model's fields onto the tracked base row.
            _localMapper.Map(entity, existingBaseSettings);

            // Update specific view settings based on type
            switch (entity)
            {
                case ContainerViewSettingsRepositoryModel containerEntity:
                    // Container Settings
                    var containerSetting = _db.DashboardItemContainerViewSettings
                        .FirstOrDefault(c => c.DashboardItemBaseViewSettingsId == baseSettings.Id);
                    // A missing container row ends the call with NotFound before any save. The
                    // base fields already mapped onto the tracked row are therefore not written by
                    // this call.
                    if (containerSetting == null)
                    {
                        return OperationResult.NotFound();
                    }

                    // Maps onto the tracked container row in place, so the save below writes both
                    // the base row and the container row.
                    _localMapper.Map(entity, containerSetting);
                    await _db.SaveChangesAsync(cToken);
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                    {
                        Id = containerSetting.Id
                    });

                case GeoViewSettingsRepositoryModel geoEntity:
                    var geoSetting = _db.DashboardItemGeoAnalViewSettings
                        .FirstOrDefault(g => g.DashboardItemBaseViewSettingsId == baseSettings.Id);
                    if (geoSetting == null)
                    {
                        return OperationResult.NotFound();
                    }

                    // The layers are replaced as a whole, not merged with the stored ones.
                    geoSetting.GeoLayers =
                        JsonDocument.Parse(Serializer.Serialize(geoEntity.GeoLayers, true));
                    await _db.SaveChangesAsync(cToken);
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                    {
                        Id = geoSetting.Id
                    });

                case ImageViewSettingsRepositoryModel imageEntity:
                    var existingImageSettings = _db.DashboardItemImageViewSettings
                        .FirstOrDefault(i => i.DashboardItemBaseViewSettingsId == baseSettings.Id);
                    // Unlike the container, geo and pivot cases, a missing image row is created
                    // here. It is linked by foreign-key value rather than by navigation, because
                    // the base row already exists.
                    if (existingImageSettings == null)
                    {
                        var newImageSettings = new DashboardItemImageViewSettings
                        {
                            DashboardItemBaseViewSettingsId = baseSettings.Id,
                            Uploads = imageEntity.Uploads is [var uploadNew] ? imageEntity.Uploads[0] : null,
                        };
                        _db.DashboardItemImageViewSettings.Add(newImageSettings);
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                        {
                            Id = newImageSettings.Id
                        });
                    }

                    // Uploads is set to null unless exactly one upload is sent. For example,
                    // sending an empty array removes a stored upload.
                    existingImageSettings.Uploads =
                        imageEntity.Uploads is [var uploadExist] ? imageEntity.Uploads[0] : null;
                    await _db.SaveChangesAsync(cToken);
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                    {
                        Id = existingImageSettings.Id
                    });


                case PivotViewSettingsRepositoryModel pivotEntity:
                    // Pivot View Settings
                    var pivotSettings = _db.DashboardItemPivotViewSettings
                        .FirstOrDefault(p => p.DashboardItemBaseViewSettingsId == baseSettings.Id);
                    if (pivotSettings == null)
                    {
                        return OperationResult.NotFound();
                    }

                    // Same in-place pattern as the container case. The drill and measures fields
                    // are flattened by the constructor's pivot map.
                    _localMapper.Map(entity, pivotSettings);
                    await _db.SaveChangesAsync(cToken);
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                    {
                        Id = pivotSettings.Id
                    });

                case VariableControlViewSettingsRepositoryModel variableEntity:
                    // VariableControl View Settings
                    var variableSetting = _db.DashboardItemVariableControlViewSettings
                        .FirstOrDefault(v => v.DashboardItemBaseViewSettingsId == baseSettings.Id);
                    // The constructor's map writes VariableId into ExpressionId on the tracked
                    // row.
                    _localMapper.Map(entity, variableSetting);
                    await _db.SaveChangesAsync(cToken); 
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                    {
                        Id = variableSetting.Id
                    });
                
                case ButtonViewSettingsRepositoryModel:
                    var buttonSetting = _db.DashboardItemButtonViewSettings
                        .FirstOrDefault(b => b.DashboardItemBaseViewSettingsId == baseSettings.Id);
                    // As in the image case, a missing button row is created and linked by
                    // foreign-key value.
                    if (buttonSetting == null)
                    {
                        var newButtonSettings = new DashboardItemButtonViewSettings
                        {
                            DashboardItemBaseViewSettingsId = baseSettings.Id,
                        };
                        _db.DashboardItemButtonViewSettings.Add(newButtonSettings);
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                        {
                            Id = newButtonSettings.Id
                        });
                    }

                    // An existing button row has no fields to change, so this save commits only
                    // the base-row update.
                    await _db.SaveChangesAsync(cToken);
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                        {
                            Id = buttonSetting.Id
                        });

                default:
                    // Only the base-row update is saved, and the base row's Id is returned.
                    await _db.SaveChangesAsync(cToken);
                    return OperationResult.Success<BaseViewSettingsRepositoryModel>(entity with
                    {
                        Id = baseSettings.Id
                    });
            }
        }
        catch (Exception e)
        {
            // Exceptions from the lookups, the mapping, the JSON handling or the save all return
            // here as Error.
            return OperationResult.Error(e);
        }
    }

    #endregion Create and Update Dashboard Item Settings
}
