/*
 * Converts between database entities, DTOs, export views and view models for applications and
 * their related settings, data sets, filters, relationships and expressions, mostly as extension
 * methods. Each object mapper rejects a null source with ArgumentNullException and then copies
 * fields one to one. Navigation references that may not be loaded fall back to Guid.Empty or null
 * instead of failing. Nested parts such as filters, expressions and view settings are handed to
 * their own mappers. The two enum converters translate relationship types in both directions and
 * throw for any value outside the three shared kinds. One method returns an expression tree
 * instead of an object, so a query provider can translate the projection.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Database.Entities.DataConfigsAdditional.Filters;
using ZaldeTec.Database.Entities.ETL;
using ZaldeTec.Database.Entities.GraphConfigs;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.DTOs.ApplicationDTOs;
using ZaldeTec.DTOs.ModelDTOs.RelationshipsDTOs;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Application.AdminPageViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;
using System;
using System.Collections.Generic;
using System.Linq;
using ApplicationFilter = ZaldeTec.Database.Entities.DataConfigsAdditional.Filters.ApplicationFilter;

namespace ZaldeTec.Infrastructure.Mappers
{
    /// <summary>
    /// The methods keep no state and do not depend on each other's results, so they can be called
    /// in any order.
    /// </summary>
    public static class ApplicationMapper
    {
        /// <summary>
        /// Отображает экземпляр класса <see cref="ApplicationViewSettingsExportView"/> в экземпляр класса <see cref="ApplicationViewSettings"/>.
        /// </summary>
        /// <param name="source">Источник.</param>
        /// <returns>Экземпляр класса <see cref="ApplicationViewSettings"/>.</returns>
        public static ApplicationViewSettings MapToApplicationViewSettings(this ApplicationViewSettingsExportView source)
        {
            // Only SelectedThemeId is restored. The application link and any other members keep
            // their defaults, so the caller must attach the result to an application itself.
            ArgumentNullException.ThrowIfNull(source, nameof(source));
            
            return new ApplicationViewSettings
            {
                SelectedThemeId = source.SelectedThemeId,
            };
        }

        /// <summary>
        /// Отображает экземпляр класса <see cref="ApplicationViewSettings"/> в экземпляр класса <see cref="ApplicationViewSettingsExportView"/>.
        /// </summary>
        /// <param name="source">Источник.</param>
        /// <returns>Экземпляр класса <see cref="ApplicationViewSettingsExportView"/>.</returns>
        public static ApplicationViewSettingsExportView MapToApplicationViewSettingsExportView(this ApplicationViewSettings source)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            // When the Application navigation is not loaded, ApplicationId becomes Guid.Empty
            // instead of throwing, so the export then carries an empty id.
            return new ApplicationViewSettingsExportView
            {
                ApplicationId = source.Application?.ExternalId ?? Guid.Empty,
                SelectedThemeId = source.SelectedThemeId,
            };
        }

        /// <summary>
        /// Отображает экземпляр класса <see cref="ApplicationDataSet"/> в экземпляр класса <see cref="ApplicationDataSetExportView"/>.
        /// </summary>
        /// <param name="source">Источник.</param>
        /// <returns>Экземпляр класса <see cref="ApplicationDataSetExportView"/>.</returns>
        public static ApplicationDataSetExportView MapToApplicationDataSetExportView(this ApplicationDataSet source)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            // Position and size are copied unchanged. DataSetId stays the internal key, while
            // ApplicationId uses the application's ExternalId, or Guid.Empty when the application
            // is not loaded.
            return new ApplicationDataSetExportView
            {
                ApplicationId = source.Application?.ExternalId ?? Guid.Empty,
                DataSetId = source.DataSetId,
                X = source.X,
                Y = source.Y,
                Width = source.Width,
                Height = source.Height,
            };
        }

        /// <summary>
        /// Отображает экземпляр класса <see cref="ApplicationFilter"/> в экземпляр класса <see cref="ApplicationFilterExportView"/>.
        /// </summary>
        /// <param name="source">Источник.</param>
        /// <returns>Экземпляр класса <see cref="ApplicationFilterExportView"/>.</returns>
        public static ApplicationFilterExportView MapToApplicationFilterExportView(this ApplicationFilter source)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            // Filter is mapped through MapToDimensionFilterExportView only when the navigation is
            // loaded; otherwise it is null, while FilterId still carries the key.
            return new ApplicationFilterExportView
            {
                Id = source.Id,
                ApplicationId = source.Application?.ExternalId ?? Guid.Empty,
                FilterId = source.FilterId,
                Filter = source.Filter?.MapToDimensionFilterExportView(),
            };
        }

        /// <summary>
        /// Отображает значение <see cref="Core.Enums.ModelRelationshipType"/> в значение <see cref="DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType"/>.
        /// </summary>
        /// <param name="source">Источник.</param>
        /// <returns>Значение <see cref="DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType"/>.</returns>
        public static DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType MapToModelRelationshipType(this Core.Enums.ModelRelationshipType source)
        {
            // Translation is by matching member name. Any other value, including an undefined cast
            // integer, throws NotSupportedException instead of being passed through silently.
            return source switch
            {
                Core.Enums.ModelRelationshipType.OneToOne => DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType.OneToOne,
                Core.Enums.ModelRelationshipType.ManyToOne => DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType.ManyToOne,
                Core.Enums.ModelRelationshipType.OneToMany => DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType.OneToMany,
                _ => throw new NotSupportedException(
                    $"The value {source} is not map to the type {typeof(DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType).FullName}.")
            };
        }

        /// <summary>
        /// Отображает значение <see cref="DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType"/> в значение <see cref="Core.Enums.ModelRelationshipType"/>.
        /// </summary>
        /// <param name="source">Источник.</param>
        /// <returns>Значение <see cref="Core.Enums.ModelRelationshipType"/>.</returns>
        public static Core.Enums.ModelRelationshipType MapToModelRelationshipRawType(this DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType source)
        {
            // The DTO enum also has a None member, the default that
            // BaseMapToModelRelationshipExportView gives to non-raw relationships. None is not
            // listed here, so it throws NotSupportedException, and such an exported relationship
            // cannot be converted back with this method.
            return source switch
            {
                DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType.OneToOne => Core.Enums.ModelRelationshipType.OneToOne,
                DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType.ManyToOne => Core.Enums.ModelRelationshipType.ManyToOne,
                DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType.OneToMany => Core.Enums.ModelRelationshipType.OneToMany,
                _ => throw new NotSupportedException(
                    $"The value {source} is not map to the type {typeof(Core.Enums.ModelRelationshipType).FullName}.")
            };
        }

        /// <summary>
        /// Отображает экземпляр класса <see cref="ModelRelationshipBase"/> в экземпляр класса <see cref="ModelRelationshipExportView"/>.
        /// </summary>
        /// <param name="source">Источник.</param>
        /// <returns>Экземпляр класса <see cref="ModelRelationshipExportView"/>.</returns>
        public static ModelRelationshipExportView BaseMapToModelRelationshipExportView(this ModelRelationshipBase source)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            // Only ModelRelationshipRaw carries a relationship type. Any other subclass of
            // ModelRelationshipBase is exported with None.
            var type = DTOs.ModelDTOs.RelationshipsDTOs.ModelRelationshipType.None;
            if (source is ModelRelationshipRaw model)
            {
                // This throws NotSupportedException if the stored type is not OneToOne, ManyToOne
                // or OneToMany.
                type = model.ModelRelationshipType.MapToModelRelationshipType();
            }

            return new ModelRelationshipExportView
            {
                ApplicationId = source.Application?.ExternalId ?? Guid.Empty,
                LeftFieldId = source.LeftFieldId,
                RightFieldId = source.RightFieldId,
                ModelRelationshipType = type,
            };
        }

        /// <summary>
        /// Отображает <see cref="AdminPageApplicationDto"/> в <see cref="AdminPageApplicationViewModel"/>.
        /// </summary>
        /// <param name="source">Источник.</param>
        /// <returns>Экземпляр <see cref="AdminPageApplicationViewModel"/>.</returns>
        public static IEnumerable<AdminPageApplicationViewModel> MapToAdminPageApplicationViewModels(IEnumerable<AdminPageApplicationDto> source)
        {
            // Select is deferred. The per-item mapping and its null check run only when the result
            // is enumerated, and they run again on every enumeration, so a null element throws at
            // that point and not here.
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            return source.Select(dto => dto.MapToAdminPageApplicationViewModel());
        }

        /// <summary>
        /// Отображает <see cref="AdminPageApplicationDto"/> в <see cref="AdminPageApplicationViewModel"/>.
        /// </summary>
        /// <param name="source">Источник.</param>
        /// <returns>Экземпляр <see cref="AdminPageApplicationViewModel"/>.</returns>
        public static AdminPageApplicationViewModel MapToAdminPageApplicationViewModel(this AdminPageApplicationDto source)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            // The directory display name, personal flag and owner names arrive already computed in
            // the DTO, in the form ExpressionMapToAdminPageApplicationDto produces them, so they
            // are copied without change.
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

        /// <summary>
        /// Мапит в <see cref="AdminPageApplicationDto"/>.
        /// </summary>
        /// <param name="personalDirName">Название личной директории.</param>
        /// <returns>Проекция <see cref="Application"/> на <see cref="AdminPageApplicationDto"/>.</returns>
        public static System.Linq.Expressions.Expression<Func<Application, AdminPageApplicationDto>> ExpressionMapToAdminPageApplicationDto(string personalDirName)
        {
            // The projection is returned as an expression tree so that a LINQ provider can
            // translate it into a query instead of running it in memory. The ! on Directory only
            // silences the compiler, and Directory is assumed to be present. The explicit Owner !=
            // null checks keep missing owners as null names. Example: a personal directory owned
            // by "admin", with personalDirName "Personal", gives DirectoryName "admin (Personal)".
            // Evaluated in memory with no owner, null + string gives " (Personal)". A non-personal
            // directory uses its own Name.
            return (source) => new AdminPageApplicationDto
            {
                ExternalId = source.ExternalId,
                Name = source.Name,
                Description = source.Description,
                IsDirectoryPersonal = source.Directory!.DirectoryType == ZaldeTec.Database.Models.Enums.DirectoryType.Personal,
                DirectoryId = source.DirectoryId,
                DirectoryName = (source.Directory.DirectoryType == ZaldeTec.Database.Models.Enums.DirectoryType.Personal ?
                                (source.Directory.Owner != null ? source.Directory.Owner.UserName : null) + $" ({personalDirName})"
                                : source.Directory.Name),
                OwnerId = source.OwnerId,
                DirectoryOwnerName = source.Directory.Owner != null ? source.Directory.Owner.UserName : null,
                DirectoryOwnerId = source.Directory.OwnerId,
                OwnerName = source.Owner != null ? source.Owner.UserName : null,
                DateCreated = source.DateCreated,
                DateModified = source.DateModified,
                DatePublished = source.DatePublished,
                UsedNewQueryBuilder = source.UsedNewQueryBuilder
            };
        }

        /// <summary>
        /// Отображает сущность Application в модель ApplicationDto.
        /// </summary>
        /// <param name="source">Cущность Application.</param>
        /// <returns>Модель ApplicationDto.</returns>
        public static ApplicationDto MapToApplicationDto(this Application source)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            // Id is the internal key, and OriginalId takes OriginalExternalId. The icon bytes
            // become a Base64 string, and a null icon stays null instead of becoming an empty
            // string. Example: the bytes {1, 2, 3} give "AQID".
            return new ApplicationDto
            {
                Id = source.Id,
                OriginalId = source.OriginalExternalId,
                Name = source.Name,
                Description = source.Description,
                Icon = source.Icon == null ? null :Convert.ToBase64String(source.Icon),
                OwnerId = source.OwnerId,
                DateCreated = source.DateCreated,
                DateModified = source.DateModified,
                UsedNewQueryBuilder = source.UsedNewQueryBuilder,
            };
        }

        /// <summary>
        /// Отображает модель ApplicationDto в модель ApplicationWIthModifiersViewModel.
        /// </summary>
        /// <param name="source">Модель ApplicationDto.</param>
        /// <returns>Модель ApplicationWIthModifiersViewModel.</returns>
        public static ApplicationWIthModifiersViewModel MapToApplicationWIthModifiersViewModel(this ApplicationDto source)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            // The DTO's internal Id is dropped here. Compare
            // MapToApplicationWithModifiersWithOldIdViewModel, which keeps it as OldId.
            return new ApplicationWIthModifiersViewModel()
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

        /// <summary>
        /// Отображает модель ApplicationDto в модель ApplicationWithModifiersWithOldIdViewModel.
        /// </summary>
        /// <param name="source">Модель ApplicationDto.</param>
        /// <returns>Модель ApplicationWithModifiersWithOldIdViewModel.</returns>
        public static ApplicationWithModifiersWithOldIdViewModel MapToApplicationWithModifiersWithOldIdViewModel(this ApplicationDto source)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            // OldId keeps the internal database Id next to OriginalId, so the caller can relate
            // the new record to the source key.
            return new ApplicationWithModifiersWithOldIdViewModel()
            {
                OriginalId = source.OriginalId,
                OldId = source.Id,
                Name = source.Name,
                Description = source.Description,
                Icon = source.Icon,
                OwnerId = source.OwnerId,
                DateCreated = source.DateCreated,
                DateModified = source.DateModified,
                UsedNewQueryBuilder = source.UsedNewQueryBuilder
            };
        }

        /// <summary>
        /// Отображает <see cref="ExpressionApplicationReference"/> в <see cref="ExpressionApplicationReferenceExportView"/>.
        /// </summary>
        /// <param name="source">Источник.</param>
        /// <returns>Экземпляр <see cref="ExpressionApplicationReferenceExportView"/>.</returns>
        public static ExpressionApplicationReferenceExportView MapToExpressionApplicationReferenceExportView(this ExpressionApplicationReference source)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            // Expression is exported through MapToExpressionExportView only when loaded, while
            // ExpressionId is always kept, even when the navigation is null.
            return new ExpressionApplicationReferenceExportView()
            {
                ExpressionId = source.ExpressionId,
                Expression = source.Expression?.MapToExpressionExportView(),
                IsVariable = source.IsVariable,
            };
        }

        /// <summary>
        /// Отображает <see cref="Application"/> в <see cref="ApplicationExportView"/>.
        /// </summary>
        /// <param name="source">Источник.</param>
        /// <returns>Экземпляр <see cref="ApplicationExportView"/>.</returns>
        public static ApplicationExportView MapToApplicationExportView(this Application source)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            // ToList materialises the references once, so the export holds a fixed list instead of
            // a deferred query over the entity collection. A null collection gives null here and
            // is replaced below.
            var expressionApplicationReferences = source.ExpressionApplicationReferences?
                .Select(r => r.MapToExpressionApplicationReferenceExportView())
                .ToList();
            if (expressionApplicationReferences is null)
            {
                // This ensures that the export always carries a list, which is empty when the
                // entity had no collection.
                expressionApplicationReferences = [];
            }

            // Id is the ExternalId, not the database key. Icon stays as raw bytes here, unlike in
            // MapToApplicationDto, which Base64-encodes it. FlatGraphConfigs is assigned directly
            // without any mapping.
            return new ApplicationExportView()
            {
                Id = source.ExternalId,
                Name = source.Name,
                Description = source.Description,
                Icon = source.Icon,
                FlatGraphConfigs = source.FlatGraphConfigs,
                ExpressionApplicationReferences = expressionApplicationReferences,
                ViewSettings = source.ViewSettings?.MapToApplicationViewSettingsExportView(),
                UsedNewQueryBuilder = source.UsedNewQueryBuilder
            };
        }

        /// <summary>
        /// Отображает <see cref="AdminApplicationRelatedDto"/> в <see cref="AdminApplicationRelatedViewModel"/>.
        /// </summary>
        /// <param name="source">Источник.</param>
        /// <returns>Экземпляр <see cref="AdminApplicationRelatedViewModel"/>.</returns>
        public static AdminApplicationRelatedViewModel MapToAdminApplicationRelatedViewModel(this AdminApplicationRelatedDto source)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            // Id receives the DTO's ExternalId, not an internal key.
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

        /// <summary>
        /// Отображает экземпляр класса <see cref="ModelRelationshipBase"/> в экземпляр класса <see cref="InvalidModelRelationship"/>.
        /// </summary>
        /// <param name="source">Отношение на модели данных.</param>
        /// <returns>Экземпляр <see cref="InvalidModelRelationship"/>.</returns>
        public static InvalidModelRelationship MapToInvalidModelRelationship(this ModelRelationshipBase source)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            // Only identifiers are kept: the relationship Id and both field ids. The relationship
            // type and the application are not carried over.
            return new InvalidModelRelationship(
                source.Id,
                source.LeftFieldId,
                source.RightFieldId);
        }

        /// <summary>
        /// Отображает экземпляр класса <see cref="DataSetField"/> в экземпляр класса <see cref="ModelRelationshipField"/>.
        /// </summary>
        /// <param name="source">Поле таблицы.</param>
        /// <returns>Экземпляр <see cref="ModelRelationshipField"/>.</returns>
        public static ModelRelationshipField MapToModelRelationshipField(this DataSetField source)
        {
            ArgumentNullException.ThrowIfNull(source, nameof(source));

            // Only the field Id and its EtlTableId are kept. All other field data is dropped.
            return new ModelRelationshipField(
                source.Id,
                source.EtlTableId);
        }
    }
}
