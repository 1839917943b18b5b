/*
 * Converts application-level entities, DTOs and enums into export views, DTOs and admin view
 * models, with some conversions running the other way. Each method is a stateless extension that
 * checks its source for null and then copies fields into a new object. Nested parts are handed to
 * BasicCommonMapper: filters go through MapToDimensionFilterExportView and expressions through
 * MapToExpressionExportView. Relationship export builds a base view and then overwrites its type
 * with the result of the enum conversion. Where the Application navigation is absent, an exported
 * ApplicationId falls back to the default of its type instead of throwing.
 */
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Models.GraphConfigs;
using ZaldeTec.Models.ModelRelationships;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using AdminPageApplicationDto = ZaldeTec.DTOs.ApplicationDTOs.AdminPageApplicationDto;

namespace ZaldeTec.Infrastructure.Mappers;

public static class BasicApplicationMapper
{
    /// <summary>
    /// Only the selected theme is carried over. The export view's application id is not read, so
    /// the new settings have no application attached.
    /// </summary>
    public static ApplicationViewSettings MapToApplicationViewSettings(this ApplicationViewSettingsExportView source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        return new ApplicationViewSettings
        {
            SelectedThemeId = source.SelectedThemeId,
        };
    }

    public static ApplicationViewSettingsExportView MapToApplicationViewSettingsExportView(this ApplicationViewSettings source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // ApplicationId comes from the loaded Application navigation. If that navigation is null,
        // the export gets the default value of the id type rather than an error.
        return new ApplicationViewSettingsExportView
        {
            ApplicationId = source.Application?.ExternalId ?? default,
            SelectedThemeId = source.SelectedThemeId,
        };
    }

    public static ApplicationDataSetExportView MapToApplicationDataSetExportView(this ApplicationDataSet source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // X, Y, Width and Height are copied unchanged, so the export keeps the data set's exact
        // position and size.
        return new ApplicationDataSetExportView
        {
            ApplicationId = source.Application?.ExternalId ?? default,
            DataSetId = source.DataSetId,
            X = source.X, 
            Y = source.Y, 
            Width = source.Width, 
            Height = source.Height, 
        };
    }

    public static ApplicationFilterExportView MapToApplicationFilterExportView(this ApplicationFilter source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // The nested Filter is exported only when it is loaded. A null Filter leaves Filter null
        // while FilterId is still copied.
        return new ApplicationFilterExportView
        {
            Id = source.Id,
            ApplicationId = source.Application?.ExternalId ?? default,
            FilterId = source.FilterId,
            Filter = source.Filter?.MapToDimensionFilterExportView(),
        };
    }

    public static ModelRelationshipExportView MapToModelRelationshipExportView(this ModelRelationshipRaw source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // The base mapping fills in the ids and sets the type to None. The next line replaces
        // None, so these two steps must stay in this order.
        var view = source.BaseMapToModelRelationshipExportView();

        // Throws NotSupportedException when the raw type is outside the three mapped values.
        view.ModelRelationshipType = source.ModelRelationshipType.MapToModelRelationshipType();
        return view;
    }

    /// <summary>
    /// Maps by name across the two enums: OneToOne, ManyToOne and OneToMany each match their
    /// counterpart. Any other value, for example an undefined integer cast to the enum, throws
    /// NotSupportedException.
    /// </summary>
    public static ModelRelationshipType MapToModelRelationshipType(this ZaldeTec.Core.Enums.ModelRelationshipType source)
    {
        return source switch
        {
            ZaldeTec.Core.Enums.ModelRelationshipType.OneToOne => ModelRelationshipType.OneToOne,
            ZaldeTec.Core.Enums.ModelRelationshipType.ManyToOne => ModelRelationshipType.ManyToOne,
            ZaldeTec.Core.Enums.ModelRelationshipType.OneToMany => ModelRelationshipType.OneToMany,
            _ => throw new NotSupportedException($"The value {source} is not map to the type {typeof(ModelRelationshipType).FullName}."),
        };
    }

    /// <summary>
    /// This is the inverse of MapToModelRelationshipType. The view enum's None has no arm, so a
    /// view left at None by BaseMapToModelRelationshipExportView throws here.
    /// </summary>
    public static ZaldeTec.Core.Enums.ModelRelationshipType MapToModelRelationshipRawType(this ModelRelationshipType source)
        => source switch
        {
            ModelRelationshipType.OneToOne => ZaldeTec.Core.Enums.ModelRelationshipType.OneToOne,
            ModelRelationshipType.ManyToOne => ZaldeTec.Core.Enums.ModelRelationshipType.ManyToOne,
            ModelRelationshipType.OneToMany => ZaldeTec.Core.Enums.ModelRelationshipType.OneToMany,
            _ => throw new NotSupportedException($"The value {source} is not map to the type {typeof(ZaldeTec.Core.Enums.ModelRelationshipType).FullName}."),
        };

    /// <summary>
    /// Accepts any ModelRelationshipBase. The result carries None as its type until a caller sets
    /// it, as MapToModelRelationshipExportView does.
    /// </summary>
    public static ModelRelationshipExportView BaseMapToModelRelationshipExportView(this ModelRelationshipBase source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        return new ModelRelationshipExportView
        {
            ApplicationId = source.Application?.ExternalId ?? default,
            LeftFieldId = source.LeftFieldId,
            RightFieldId = source.RightFieldId,
            ModelRelationshipType = ModelRelationshipType.None,
        };
    }

    /// <summary>
    /// Map the collection <see cref="AdminPageApplicationDto"/> to the collection of type <see cref="AdminPageApplicationViewModel"/>.
    /// </summary>
    /// <param name="source">The collection of type <see cref="AdminPageApplicationDto"/>.</param>
    /// <exception cref="ArgumentNullException">Throws when the <paramref name="source" /> is <see langword="null"/>.</exception>
    public static IEnumerable<AdminPageApplicationViewModel> MapToAdminPageApplicationViewModels(IEnumerable<AdminPageApplicationDto> source)
    {
        // The null check runs at call time because this method is not an iterator. The per-item
        // mapping in Select is deferred until the result is enumerated, and a null element throws
        // at that point.
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        return source.Select(dto => dto.MapToAdminPageApplicationViewModel());
    }

    /// <summary>
    /// Map the <see cref="AdminPageApplicationDto"/> to the type <see cref="AdminPageApplicationViewModel"/>.
    /// </summary>
    /// <param name="source">The <see cref="AdminPageApplicationDto"/> instance.</param>
    /// <exception cref="ArgumentNullException">Throws when the <paramref name="source" /> is <see langword="null"/>.</exception>
    public static AdminPageApplicationViewModel MapToAdminPageApplicationViewModel(this AdminPageApplicationDto source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // A field-for-field copy with nothing derived, so a new property on either side has to be
        // added here by hand.
        return new AdminPageApplicationViewModel
        {
            ExternalId = source.ExternalId,
            Name = source.Name,
            Description = source.Description,
            IsDirectoryPersonal = source.IsDirectoryPersonal,
            DirectoryId = source.DirectoryId,
            DirectoryName = source.DirectoryName,
            OwnerId = source.OwnerId,
            DirectoryOwnerName = source.DirectoryOwnerName,
            DirectoryOwnerId = source.DirectoryOwnerId,
            OwnerName = source.OwnerName,
            DateCreated = source.DateCreated,
            DateModified = source.DateModified,
            DatePublished = source.DatePublished,
            UsedNewQueryBuilder = source.UsedNewQueryBuilder,
        };
    }

    public static ApplicationDto MapToApplicationDto(this ZaldeTec.Models.Application source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // Id is the internal Id, while OriginalId takes OriginalExternalId. The Icon bytes become
        // a Base64 string, so bytes 1, 2, 3 become "AQID". A null icon stays null rather than
        // becoming an empty string.
        return new ApplicationDto
        {
            Id = source.Id,
            OriginalId = source.OriginalExternalId,
            Name = source.Name,
            Description = source.Description,
            Icon = source.Icon == null ? null : Convert.ToBase64String(source.Icon),
            OwnerId = source.OwnerId,
            DateCreated = source.DateCreated,
            DateModified = source.DateModified,
            UsedNewQueryBuilder = source.UsedNewQueryBuilder,
        };
    }

    public static ApplicationWIthModifiersViewModel MapToApplicationWIthModifiersViewModel(this ApplicationDto source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // Id is not copied, so OriginalId is the view model's only identifier. Icon arrives
        // already Base64-encoded from the DTO.
        return new ApplicationWIthModifiersViewModel
        {
            OriginalId = source.OriginalId,
            Name = source.Name,
            Description = source.Description,
            Icon = source.Icon,
            OwnerId = source.OwnerId,
            DateCreated = source.DateCreated,
            DateModified = source.DateModified,
            UsedNewQueryBuilder = source.UsedNewQueryBuilder,
        };
    }

    public static ExpressionApplicationReferenceExportView MapToExpressionApplicationReferenceExportView(this ExpressionApplicationReference source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // The expression is exported only when it is loaded; ExpressionId is copied either way.
        return new ExpressionApplicationReferenceExportView
        {
            ExpressionId = source.ExpressionId,
            Expression = source.Expression?.MapToExpressionExportView(),
            IsVariable = source.IsVariable,
        };
    }

    public static ApplicationExportView MapToApplicationExportView(this ZaldeTec.Models.Application source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // The null-conditional makes expressions null when ExpressionApplicationReferences is
        // null. Otherwise each reference, together with its nested expression, is mapped into a
        // list.
        var expressions = source
            .ExpressionApplicationReferences?
            .Select(r => r
                .MapToExpressionApplicationReferenceExportView())
            .ToList();

        // Guarantees the export holds a list, empty when there were no references.
        // MapToExpressionExportView, by contrast, leaves a null FieldReferences as null.
        expressions ??= [];

        // Id is the ExternalId. Icon and FlatGraphConfigs are passed as they are, with no Base64
        // step as in MapToApplicationDto.
        return new ApplicationExportView
        {
            Id = source.ExternalId,
            Name = source.Name,
            Description = source.Description,
            Icon = source.Icon,
            FlatGraphConfigs = source.FlatGraphConfigs,
            ExpressionApplicationReferences = expressions,
            ViewSettings = source.ViewSettings?.MapToApplicationViewSettingsExportView(),
            UsedNewQueryBuilder = source.UsedNewQueryBuilder,
        };
    }

    public static AdminApplicationRelatedViewModel MapToAdminApplicationRelatedViewModel(this AdminApplicationRelatedDto source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // Id takes the DTO's ExternalId, not an internal key.
        return new AdminApplicationRelatedViewModel
        {
            Id = source.ExternalId,
            Name = source.Name,
            Description = source.Description,
            DirectoryId = source.DirectoryId,
            OwnerId = source.OwnerId,
            OwnerName = source.OwnerName,
            DateCreated = source.DateCreated,
            DateModified = source.DateModified,
            DatePublished = source.DatePublished,
        };
    }

    public static InvalidModelRelationship MapToInvalidModelRelationship(this ModelRelationshipBase source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // Keeps only the relationship id and its two field ids; the type and the application are
        // dropped.
        return new InvalidModelRelationship(source.Id, source.LeftFieldId, source.RightFieldId);
    }

    public static ModelRelationshipField MapToModelRelationshipField(this DataSetField source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // Pairs the field id with its EtlTableId.
        return new ModelRelationshipField(source.Id, source.EtlTableId);
    }
}
