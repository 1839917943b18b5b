/*
 * Stores and reads the layout settings of dashboard items: a shared base row holds size, position
 * and explorations, and a second row keyed to it holds the extra settings for container, pivot
 * table, geo map, image, variable control and button items. GetAllWhereAsync loads the filtered
 * base rows, fetches each kind of extra row in its own query by base id, and joins them in memory
 * into the matching repository model, falling back to the plain base model when no extra row is
 * found. CreateAsync and UpdateAsync go the other way, choosing a branch from the runtime type of
 * the incoming model. A private AutoMapper instance built in the constructor does part of the
 * field copying, and the rest is copied by hand. Each public method catches exceptions and returns
 * them as OperationResult.Error instead of throwing.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.DatabaseContext;
using ZaldeTec.Models.DataConfigsAdditional.ViewSettings;
using ZaldeTec.Models.Enums;
using ZaldeTec.Repositories.Interfaces.Dashboard;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Database.Models.DashboardItem.Geo;
using ZaldeTec.SerializationTypes.DashboardItem;
using System.Text.Json;

namespace ZaldeTec.Repositories.Implementation.Dashboard
{
    /// <summary>
    /// Every write in this class goes through a single SaveChangesAsync call on the injected
    /// context, so anything else already staged on that same context is written in the same call.
    /// </summary>
    public sealed class DashboardItemViewSettingsRepository : IDashboardItemViewSettingsRepository
    {
        /// <summary>
        /// Context used by all three public methods; the repository never disposes it.
        /// </summary>
        private readonly ZaldeTecDatabaseContext _db;
        /// <summary>
        /// Built once per repository instance from the configuration in the constructor, so its
        /// maps are independent of any other AutoMapper setup in the program.
        /// </summary>
        private readonly IMapper _localMapper;

        public DashboardItemViewSettingsRepository(ZaldeTecDatabaseContext db)
        {
            _db = db;
            // The three subtype maps below go only from repository model to entity: each takes the
            // model's Id as the foreign key to the base row and ignores the entity's own Id so the
            // database keeps or assigns it. The pivot map flattens the nested DataDrill and
            // MeasuresPosition objects into plain columns, and the variable map writes VariableId
            // into ExpressionId.
            _localMapper = new MapperConfiguration(cfg => 
            {
                // ReverseMap adds the model-to-entity direction that CreateAsync and UpdateAsync
                // use for the base row; the singular Exploration on the model pairs with the
                // plural Explorations on the entity.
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

                // Container Specific
                cfg.CreateMap<ContainerViewSettingsRepositoryModel, DashboardItemContainerViewSetting>()
                    .ForMember(dest => dest.SelectedTabIndex, opt => opt.MapFrom(src => src.SelectedTabIndex))
                    .ForMember(dest => dest.SortOrder, opt => opt.MapFrom(src => src.SortOrder))
                    .ForMember(dest => dest.DashboardItemBaseViewSettingsId, opt => opt.MapFrom(src => src.Id))
                    .ForMember(dest => dest.Id, opt => opt.Ignore());

                // Pivot Specific
                cfg.CreateMap<PivotViewSettingsRepositoryModel, DashboardItemPivotViewSettings>()
                    .ForMember(dest => dest.OpenColumns, opt => opt.MapFrom(src => src.DataDrill.VisibleColumns))
                    .ForMember(dest => dest.OpenRows, opt => opt.MapFrom(src => src.DataDrill.VisibleRowKeys))
                    .ForMember(dest => dest.MaxDrillLevelColumns, opt => opt.MapFrom(src => src.DataDrill.CurrentMaxDrillLevel.Columns))
                    .ForMember(dest => dest.MaxDrillLevelRows, opt => opt.MapFrom(src => src.DataDrill.CurrentMaxDrillLevel.Rows))
                    .ForMember(dest => dest.Index, opt => opt.MapFrom(src => src.MeasuresPosition.Index))
                    .ForMember(dest => dest.MeasuresInRows, opt => opt.MapFrom(src => src.MeasuresPosition.MeasuresInRows))
                    .ForMember(dest => dest.DashboardItemBaseViewSettingsId, opt => opt.MapFrom(src => src.Id))
                    .ForMember(dest => dest.Id, opt => opt.Ignore());

                // Variable Control Specific
                cfg.CreateMap<VariableControlViewSettingsRepositoryModel, DashboardItemVariableControlViewSettings>()
                    .ForMember(dest => dest.ExpressionId, opt => opt.MapFrom(src => src.VariableId))
                    .ForMember(dest => dest.DashboardItemBaseViewSettingsId, opt => opt.MapFrom(src => src.Id))
                    .ForMember(dest => dest.Id, opt => opt.Ignore());
            }).CreateMapper();
        }


        /// <summary>
        /// Builds one entry per base row matched by the filter, so the list length equals the
        /// number of matched base rows. Subtype rows are fetched in six extra queries, one per
        /// supported GraphType, and joined to the base rows in memory afterwards.
        /// </summary>
        public async Task<OperationResult<List<BaseViewSettingsRepositoryModel>>> GetAllWhereAsync(DashboardItemViewSettingsRepositoryFilter filter, CancellationToken cToken = default)
        {
            try
            {
                // Filled in the same order the base rows are returned by the first query.
                List<BaseViewSettingsRepositoryModel> result = new();

                // Load base setting
                var allBaseSettings = await _db.DashboardItemBaseViewSettings.AsNoTracking()
                    .Include(i => i.DashboardItem)
                    .ApplyFilter(filter)
                    .ToListAsync(cToken);


                // That contains the above base settings
                var pivotSettingIds = allBaseSettings.Where(w => w.DashboardItem.GraphType == GraphType.pivot_table).Select(s => s.Id);
                // Only base rows whose item is a pivot table contribute ids. EF Core sends the
                // in-memory id list as an IN condition, so only rows belonging to the filtered
                // base rows come back; with no pivot items the list is empty and so is the result.
                var pivotSettings = await _db.DashboardItemPivotViewSettings.AsNoTracking()
                                    .Where(w => pivotSettingIds.Contains(w.DashboardItemBaseViewSettingsId))
                                    .ToListAsync(cToken);


                // That contains the above base settings
                var containerSettingIds = allBaseSettings.Where(w => w.DashboardItem.GraphType == GraphType.container).Select(s => s.Id);
                // Same pattern for containers: ids come only from base rows whose item GraphType
                // is container.
                var containerSettings = await _db.DashboardItemContainerViewSettings.AsNoTracking()
                                        .Where(w => containerSettingIds.Contains(w.DashboardItemBaseViewSettingsId))
                                        .ToListAsync(cToken);


                // That contains the above base settings
                var geoSettingIds = allBaseSettings.Where(w => w.DashboardItem.GraphType == GraphType.geomap).Select(s => s.Id);
                // Geo rows hold their layers as a JSON document, which is deserialized later per
                // row in the loop.
                var geoSettings = await _db.DashboardItemGeoAnalViewSettings.AsNoTracking()
                                  .Where(w => geoSettingIds.Contains(w.DashboardItemBaseViewSettingsId))
                                  .ToListAsync(cToken); 
                
                
                // That contains the above base settings
                var imageIds = allBaseSettings.Where(w => w.DashboardItem.GraphType == GraphType.image).Select(s => s.Id);
                // Image rows store at most one upload as a single string, which the loop turns
                // back into an array.
                var imageSettings = await _db.DashboardItemImageViewSettings.AsNoTracking()
                                    .Where(w => imageIds.Contains(w.DashboardItemBaseViewSettingsId))
                                    .ToListAsync(cToken);


                // That contains the above base settings
                var variableIds = allBaseSettings.Where(w => w.DashboardItem.GraphType == GraphType.variableControl).Select(s => s.Id);
                var variableSettings = await _db.DashboardItemVariableControlViewSettings.AsNoTracking()
                                        .Where(w => variableIds.Contains(w.DashboardItemBaseViewSettingsId))
                                        .ToListAsync(cToken);

                // That contains the above base settings
                var buttonIds = allBaseSettings.Where(w => w.DashboardItem.GraphType == GraphType.button).Select(s => s.Id);
                // This query uses AsTracking, so the fetched button rows stay attached to the
                // context after the method returns, unlike the other lookups.
                var buttonSettings = await _db.DashboardItemButtonViewSettings.AsTracking()
                                        .Where(w => buttonIds.Contains(w.DashboardItemBaseViewSettingsId))
                                        .ToListAsync(cToken);


                // Each lookup below scans the fetched subtype list, so with n base rows and m
                // subtype rows of one kind the join costs about n times m comparisons.
                foreach (var baseSettings in allBaseSettings)
                {
                    // The branch is chosen from the item's GraphType, not from which table holds a
                    // row; a subtype row whose item has another GraphType is never used.
                    switch (baseSettings.DashboardItem.GraphType)
                    {
                        case GraphType.container:
                            // The container model is filled with size, position, sort order and
                            // selected tab from the two rows.
                            var containerSetting = containerSettings.FirstOrDefault(f => f.DashboardItemBaseViewSettingsId == baseSettings.Id);
                            // When the item is a container but has no container row yet, the plain
                            // base model is returned so the item still appears in the result.
                            if (containerSetting is not null)
                                result.Add(new ContainerViewSettingsRepositoryModel
                                {
                                    DashboardItemId = baseSettings.DashboardItemId,
                                    Height = baseSettings.Height,
                                    Width = baseSettings.Width,
                                    X = baseSettings.X,
                                    Y = baseSettings.Y,
                                    SortOrder = containerSetting.SortOrder,
                                    SelectedTabIndex = containerSetting.SelectedTabIndex
                                });
                            else result.Add(MapToBaseViewSettingsRepositoryModel(baseSettings));
                            break;
                        case GraphType.pivot_table:
                            var pivotSetting = pivotSettings.FirstOrDefault(f => f.DashboardItemBaseViewSettingsId == baseSettings.Id);
                            // The flat pivot columns are rebuilt into the nested DrillState and
                            // MeasuresPosition objects, the inverse of the pivot map in the
                            // constructor.
                            if (pivotSetting is not null)
                                result.Add(new PivotViewSettingsRepositoryModel
                                {
                                    DashboardItemId = baseSettings.DashboardItemId,
                                    Height = baseSettings.Height,
                                    Width = baseSettings.Width,
                                    X = baseSettings.X,
                                    Y = baseSettings.Y,
                                    Exploration = baseSettings.Explorations,
                                    DataDrill = new DrillState()
                                    {
                                        VisibleColumns = pivotSetting.OpenColumns,
                                        VisibleRowKeys = pivotSetting.OpenRows,
                                        CurrentMaxDrillLevel = new DrillLevel()
                                        {
                                            Columns = pivotSetting.MaxDrillLevelColumns,
                                            Rows = pivotSetting.MaxDrillLevelRows
                                        }
                                    },
                                    MeasuresPosition = new MeasuresPosition()
                                    {
                                        Index = pivotSetting.Index,
                                        MeasuresInRows = pivotSetting.MeasuresInRows
                                    }
                                });
                            else result.Add(MapToBaseViewSettingsRepositoryModel(baseSettings));
                            break;
                        case GraphType.geomap:
                            var geoSetting = geoSettings.FirstOrDefault(f => f.DashboardItemBaseViewSettingsId == baseSettings.Id);
                            // The stored JSON document is deserialized into the list of layer
                            // items; a document that does not match that shape makes the
                            // deserializer throw, which ends in OperationResult.Error.
                            if (geoSetting is not null)
                                result.Add(new GeoViewSettingsRepositoryModel
                                {
                                    DashboardItemId = baseSettings.DashboardItemId,
                                    Height = baseSettings.Height,
                                    Width = baseSettings.Width,
                                    X = baseSettings.X,
                                    Y = baseSettings.Y,
                                    Exploration = baseSettings.Explorations,
                                    GeoLayers = JsonSerializer.Deserialize<List<GeoMapVisualizationStructureItem>>(geoSetting.GeoLayers)
                                });
                            else result.Add(MapToBaseViewSettingsRepositoryModel(baseSettings));
                            break;
                        case GraphType.image:
                            var imageSetting = imageSettings.FirstOrDefault(f => f.DashboardItemBaseViewSettingsId == baseSettings.Id);
                            if (imageSetting is not null)
                            {
                                // ImageViewSettingsId carries the key of the image row, separate
                                // from the base row key.
                                ImageViewSettingsRepositoryModel imageRepoModel = new()
                                {
                                    DashboardItemId = baseSettings.DashboardItemId,
                                    Height = baseSettings.Height,
                                    Width = baseSettings.Width,
                                    X = baseSettings.X,
                                    Y = baseSettings.Y,
                                    Exploration = baseSettings.Explorations,
                                    ImageViewSettingsId = imageSetting.Id
                                };


                                // A null or empty stored value leaves Uploads at the model's
                                // default; any other value becomes a one-element array, for
                                // example a stored value x gives Uploads = [x].
                                if (!string.IsNullOrEmpty(imageSetting.Uploads))
                                {
                                    imageRepoModel.Uploads = new[] { imageSetting.Uploads };
                                }
                                result.Add(imageRepoModel);
                            }
                            else result.Add(MapToBaseViewSettingsRepositoryModel(baseSettings));
                            break;
                        case GraphType.variableControl:
                            var variableSetting = variableSettings.FirstOrDefault(f => f.DashboardItemBaseViewSettingsId == baseSettings.Id);
                            // ExpressionId on the stored row is handed back as VariableId,
                            // reversing the mapping used on writes.
                            if (variableSetting is not null)
                                result.Add(new VariableControlViewSettingsRepositoryModel
                                {
                                    DashboardItemId = baseSettings.DashboardItemId,
                                    Height = baseSettings.Height,
                                    Width = baseSettings.Width,
                                    X = baseSettings.X,
                                    Y = baseSettings.Y,
                                    Exploration = baseSettings.Explorations,
                                    VariableId = variableSetting.ExpressionId
                                });
                            else result.Add(MapToBaseViewSettingsRepositoryModel(baseSettings));
                            break;
                        case GraphType.button:
                            var buttonSetting = buttonSettings.FirstOrDefault(f => f.DashboardItemBaseViewSettingsId == baseSettings.Id);
                            // Button rows contribute only their own key here; everything else
                            // comes from the base row.
                            if (buttonSetting is not null)
                                result.Add(new ButtonViewSettingsRepositoryModel
                                {
                                    DashboardItemId = baseSettings.DashboardItemId,
                                    Height = baseSettings.Height,
                                    Width = baseSettings.Width,
                                    X = baseSettings.X,
                                    Y = baseSettings.Y,
                                    Exploration = baseSettings.Explorations,
                                    ButtonViewSettingsId = buttonSetting.Id
                                });
                            else result.Add(MapToBaseViewSettingsRepositoryModel(baseSettings));
                            break;
                        // GraphTypes with no subtype table, and base rows that fell through above,
                        // are returned as the plain base model via the mapper.
                        default: // Not mapped view settings
                            result.Add(MapToBaseViewSettingsRepositoryModel(baseSettings));
                            break;
                    }
                }

                // An empty filter match gives NotFound rather than a successful empty list.
                return result.Count == 0 ? OperationResult.NotFound() : OperationResult.Success(result);

            }
            catch (Exception e) { return OperationResult.Error(e); }

        }



        /// <summary>
        /// Adds the base row and, for the known model subtypes, one linked subtype row, then writes
        /// both in one SaveChangesAsync call. The returned copy carries the subtype row's key in Id
        /// when a subtype branch runs, and the base row's key otherwise.
        /// </summary>
        public async Task<OperationResult<BaseViewSettingsRepositoryModel>> CreateAsync(BaseViewSettingsRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
                // Map the common base settings first
                var baseSettings = _localMapper.Map<DashboardItemBaseViewSettings>(entity);
                // Only staged here; nothing is written until one of the SaveChangesAsync calls
                // below.
                _db.DashboardItemBaseViewSettings.Add(baseSettings);

                // Handle specific types
                switch (entity)
                {
                    case ContainerViewSettingsRepositoryModel container:
                        var containerSetting = _localMapper.Map<DashboardItemContainerViewSetting>(container);
                        // Linking through the navigation property lets EF Core fill the foreign
                        // key from the base row's key, which is generated during the same save.
                        containerSetting.DashboardItemBaseViewSettings = baseSettings;
                        _db.DashboardItemContainerViewSettings.Add(containerSetting);
                        await _db.SaveChangesAsync(cToken);
                        // The with expression returns a copy of the input model with only Id
                        // replaced, here by the container row's key.
                        return OperationResult.Success(entity with { Id = containerSetting.Id });

                    case GeoViewSettingsRepositoryModel geo:
                        // The layers are serialized with the Serializer helper and parsed into a
                        // JsonDocument, the same form GetAllWhereAsync deserializes.
                        var geoSetting = new DashboardItemGeoAnalViewSettings
                        {
                            DashboardItemBaseViewSettings = baseSettings,
                            // Serialize the layers list to JSON
                            GeoLayers = JsonDocument.Parse(Serializer.Serialize(geo.GeoLayers, true))
                        };
                        _db.DashboardItemGeoAnalViewSettings.Add(geoSetting);
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success(entity with { Id = geoSetting.Id });

                    case ImageViewSettingsRepositoryModel image:
                        var imageSetting = new DashboardItemImageViewSettings
                        {
                            DashboardItemBaseViewSettings = baseSettings
                        };
                        // Only an array with exactly one element is stored; a null array, an empty
                        // array or one with two entries leaves Uploads unset on the new row.
                        if(image.Uploads?.Length == 1) // Upload => 0 or 1
                        {
                            imageSetting.Uploads = image.Uploads[0];
                        }
                        _db.DashboardItemImageViewSettings.Add(imageSetting);
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success(entity with { Id = imageSetting.Id });

                    case PivotViewSettingsRepositoryModel pivot:
                        // AutoMapper handles the nested DataDrill and MeasuresPosition objects via the config
                        var pivotSetting = _localMapper.Map<DashboardItemPivotViewSettings>(pivot);
                        // Set after mapping so the navigation link, not the foreign key copied
                        // from the model's Id, decides which base row this pivot row belongs to.
                        pivotSetting.DashboardItemBaseViewSettings = baseSettings;
                        _db.DashboardItemPivotViewSettings.Add(pivotSetting);
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success(entity with { Id = pivotSetting.Id });

                    case VariableControlViewSettingsRepositoryModel variable:
                        // Mapping ExpressionId into DashboardItemVariableControlViewSettings
                        var variableSetting = _localMapper.Map<DashboardItemVariableControlViewSettings>(variable);
                        variableSetting.DashboardItemBaseViewSettings = baseSettings;
                        _db.DashboardItemVariableControlViewSettings.Add(variableSetting);
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success(entity with { Id = variableSetting.Id });

                    case ButtonViewSettingsRepositoryModel button:
                        // The button row has no fields of its own here; it only records that the
                        // base row belongs to a button.
                        var buttonSetting = new DashboardItemButtonViewSettings()
                        {DashboardItemBaseViewSettings = baseSettings };
                        _db.DashboardItemButtonViewSettings.Add(buttonSetting);
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success(entity with { Id = buttonSetting.Id });
                }

                // Reached only for models that match no case above: just the base row is inserted
                // and its generated key is returned.
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success(entity with { Id = baseSettings.Id });
            }
            catch (Exception e)
            {
                // Any failure, including cancellation through cToken, is returned as an error
                // result instead of being rethrown.
                return OperationResult.Error(e);
            }
        }





        /// <summary>
        /// The id argument only locates the base row. Subtype rows are looked up by the Id carried
        /// on the incoming model, which the reverse map copies into baseSettings; the returned Id
        /// is the subtype row's key when a subtype branch runs.
        /// </summary>
        public async Task<OperationResult<BaseViewSettingsRepositoryModel>> UpdateAsync(int id, BaseViewSettingsRepositoryModel entity, CancellationToken cToken = default)
        {
            try
            {
                // Find the existing base settings by id
                var dc = _db.DashboardItemBaseViewSettings.FirstOrDefault(f => f.Id == id);

                // An unknown id stops here before anything is changed or saved.
                if (dc == null)
                {
                    return OperationResult.NotFound(); // No existing view -> Not found
                }

                // Map the updated values back to the existing entity
                var baseSettings = _localMapper.Map<DashboardItemBaseViewSettings>(entity);
                // Copies the model's base fields onto the base row loaded above; those changes
                // reach the database only if a SaveChangesAsync call below is reached.
                _localMapper.Map(entity, dc);

                // The branch is chosen by the runtime type of the model, so a plain base model
                // falls through to the save after the switch.
                switch (entity)
                {
                    case ContainerViewSettingsRepositoryModel:
                        var containerSetting = _db.DashboardItemContainerViewSettings
                            .FirstOrDefault(c => c.DashboardItemBaseViewSettingsId == baseSettings.Id);
                        // Returning NotFound here skips SaveChangesAsync, so the base-row changes
                        // made above are not written either.
                        if (containerSetting == null) return OperationResult.NotFound();
                        // Copies sort order and selected tab onto the found row; its Id is ignored
                        // by the map, so the row keeps its key.
                        _localMapper.Map(entity, containerSetting);
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success(entity with { Id = containerSetting.Id });

                    case GeoViewSettingsRepositoryModel geo:
                        var geoSetting = _db.DashboardItemGeoAnalViewSettings
                            .FirstOrDefault(g => g.DashboardItemBaseViewSettingsId == baseSettings.Id);
                        if (geoSetting == null) return OperationResult.NotFound();
                        // The whole stored layer document is replaced with the newly serialized
                        // list; there is no merge with the previous layers.
                        geoSetting.GeoLayers = JsonDocument.Parse(Serializer.Serialize(geo.GeoLayers, true));
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success(entity with { Id = geoSetting.Id });

                    case ImageViewSettingsRepositoryModel image:
                        var existingImageSettings = _db.DashboardItemImageViewSettings
                            .FirstOrDefault(i => i.DashboardItemBaseViewSettingsId == baseSettings.Id);

                        // A missing image row is created instead of reported as NotFound, and the
                        // same save also writes the base-row changes.
                        if (existingImageSettings == null)
                        {
                            // If no existing image settings, create a new one
                            DashboardItemImageViewSettings newImageSettings = new()
                            {
                                DashboardItemBaseViewSettingsId = baseSettings.Id,
                                Uploads = image.Uploads?.Length == 1 ? image.Uploads[0] : null
                            };
                            _db.DashboardItemImageViewSettings.Add(newImageSettings);
                            await _db.SaveChangesAsync(cToken);
                            return OperationResult.Success(entity with { Id = newImageSettings.Id });
                        }
                        else
                        {
                            // Exactly one upload replaces the stored value; a null array, an empty
                            // one or one with two entries sets it to null, which clears a
                            // previously stored upload.
                            existingImageSettings.Uploads = image.Uploads?.Length == 1 ? image.Uploads[0] : null;
                        }
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success(entity with { Id = existingImageSettings.Id });

                    case PivotViewSettingsRepositoryModel pivot:
                        var pivotSetting = _db.DashboardItemPivotViewSettings
                            .FirstOrDefault(p => p.DashboardItemBaseViewSettingsId == baseSettings.Id);
                        if (pivotSetting is null) return OperationResult.NotFound();
                        // The pivot map flattens DataDrill and MeasuresPosition onto the existing
                        // row and leaves its Id untouched.
                        _localMapper.Map(entity, pivotSetting);
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success(entity with { Id = pivotSetting.Id });

                    case VariableControlViewSettingsRepositoryModel variable:
                        var variableSetting = _db.DashboardItemVariableControlViewSettings
                            .FirstOrDefault(v => v.DashboardItemBaseViewSettingsId == baseSettings.Id);
                        // Copies VariableId into ExpressionId on the found row.
                        _localMapper.Map(entity, variableSetting);
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success(entity with { Id = variableSetting.Id });

                    case ButtonViewSettingsRepositoryModel button:
                        var existingButtonSettings = _db.DashboardItemButtonViewSettings
                            .FirstOrDefault(b => b.DashboardItemBaseViewSettingsId == baseSettings.Id);

                        // A missing button row is created, as with images, so a button item
                        // without one gains it on its first update.
                        if (existingButtonSettings == null)
                        {
                            DashboardItemButtonViewSettings newButtonSettings = new()
                            {
                                DashboardItemBaseViewSettingsId = baseSettings.Id
                            };
                            _db.DashboardItemButtonViewSettings.Add(newButtonSettings);
                            await _db.SaveChangesAsync(cToken);
                            return OperationResult.Success(entity with { Id = newButtonSettings.Id });
                        }
                        // An existing button row has no fields to change, so this save only writes
                        // the base-row changes.
                        await _db.SaveChangesAsync(cToken);
                        return OperationResult.Success(entity with { Id = existingButtonSettings.Id });
                }

                // Models that match no case update only the base row and return the Id carried on
                // the model.
                await _db.SaveChangesAsync(cToken);
                return OperationResult.Success(entity with { Id = baseSettings.Id });

            }
            catch (Exception e)
            {
                // Failures, including cancellation, come back as an error result; nothing is
                // rethrown.
                return OperationResult.Error(e);
            }
        }



        #region Mapping Helpers
        // Helper to map back when no specific settings record exists yet
        private BaseViewSettingsRepositoryModel MapToBaseViewSettingsRepositoryModel(DashboardItemBaseViewSettings baseSettings)
        {
            // Uses the entity-to-model direction of the base map, so the result carries only base
            // fields and no subtype data.
            return _localMapper.Map<BaseViewSettingsRepositoryModel>(baseSettings);
        }
        #endregion

    }
}
