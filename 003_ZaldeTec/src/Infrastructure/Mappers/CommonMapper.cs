/*
 * Static extension methods that convert between request and view models, database entities, and
 * repository or export models for dashboards, shared resources, expressions, email reports and
 * filters. Each public method first rejects a null source with ArgumentNullException, then either
 * builds a new object or fills a given one field by field. The create and edit paths for shared
 * resources both go through one private method, which either allocates a new entity or overwrites
 * an existing one, so the two paths set the same fields. Some mappings also normalise values on
 * the way: dates are switched between UTC and local time, and the cron and enabled values are
 * derived from other fields.
 */
using Microsoft.AspNetCore.Http;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Reports.Mail;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.Services.ServiceModel;
using ZaldeTec.ViewModels;
using ZaldeTec.ViewModels.Application.AppExportModels;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.EmailReport;
using ZaldeTec.ViewModels.SharedResource;
using ZaldeTec.ViewModels.UserConnectors;
using ZaldeTec.Core.Extensions;
using LogLevel = NLog.LogLevel;

namespace ZaldeTec.Infrastructure.Mappers;

// The key class ZaldeTec.SharedResource (localisation) would hide the entity here.
using SharedResource = ZaldeTec.Database.Entities.SharedResource;

public static class CommonMapper
{
    /// <summary>
    /// Маппинг сущности фильтра измерения в вью модель для экспорта
    /// </summary>
    public static DimensionFilterExportView MapToDimensionFilterExportView(this Database.Entities.DataConfigsAdditional.Filters.DimensionFilter source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return new DimensionFilterExportView()
        {
            DataSetFieldId = source.DataSetFieldId,
            Type = source.Type,
            Values = source.Values
        };
    }

    /// <summary>
    /// Маппинг сущности формы создания дешборда в сущность дешборда
    /// </summary>
    public static Dashboard MapToDashboard(this CreateOrChangeDashboardViewModel source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Element may be null; then Name and Icon become null, Description becomes an empty string
        // and IsPublic becomes false. The nested Application is a new object holding only the
        // request's flat graph configs, and its other properties keep their defaults.
        return new Dashboard
        {
            Name = source.Element?.Name,
            Description = source.Element?.Description ?? string.Empty, // Dashboards.Description is NOT NULL
            Icon = source.Element?.Icon,
            IsPublic = source.Element?.IsPublic ?? false,
            Application = new Database.Entities.Application
            {
                FlatGraphConfigs = source.ApplicationFlatGraphConfig
            }
        };
    }

    /// <summary>
    /// Маппинг моделей репы дешборда в модельку вьюхи
    /// </summary>
    public static DashboardViewModel MapToDashboardViewModel(this DashboardRepositoryModel source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return new DashboardViewModel
        {
            Id = source.Id,
            Name = source.Name,
            Description = source.Description,
            Icon = source.Icon,
            IsPublic = source.IsPublic
        };
    }

    #region SharedResource

    /// <summary>
    /// Маппинг запроса на модификацию шаред ресурса в сущность шаред ресурса для создания
    /// </summary>
    /// <param name="source">Модель запроса</param>
    /// <returns>Сущность шаред ресурса для создания</returns>
    public static SharedResource MapToSharedResource(this ModifySharedResourceRequestViewModel source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // Passing null makes the private helper allocate a fresh entity, so creating and editing
        // share one list of field assignments.
        return MapToSharedResource(source, null);
    }

    /// <summary>
    /// Маппинг запроса на модификацию шаред ресурса в сущность шаред ресурса для редактирования
    /// </summary>
    /// <param name="source">Модель запроса</param>
    /// <param name="destination">Сущность шаред ресурса для редактирования</param>
    /// <returns>Отредактированная сущность шаред ресурса</returns>
    public static SharedResource Map(this ModifySharedResourceRequestViewModel source, SharedResource destination)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);

        // The given entity is overwritten in place, and that same instance is returned.
        return MapToSharedResource(source, destination);
    }

    /// <summary>
    /// Writes the request fields onto destination, or onto a new entity when destination is null,
    /// and returns that object. Id, OwnerId, DirectoryId and Ticket are not assigned here, so on
    /// edit they keep their stored values and on create they keep their defaults.
    /// </summary>
    private static SharedResource MapToSharedResource(this ModifySharedResourceRequestViewModel source, SharedResource? destination)
    {
        var result = destination ?? new SharedResource();

        result.Name = source.Name;
        result.Description = source.Description;
        result.IsAuthNeeded = source.IsAuthNeeded;
        result.IsDateLimited = source.IsDateLimited;
        // The limit is stored in UTC, which MapToSharedResourceViewModel relies on when it
        // compares it with DateTime.UtcNow and converts it back with ToLocalTime. A null limit
        // stays null.
        result.DateLimit = source.DateLimit?.ToUniversalTime();
        result.IsEnabled = source.IsEnabled;
        // The resource type is inferred rather than taken from the request: a null DashboardId
        // makes it a DashboardItem (a chart), any value makes it a Dashboard. DashboardItemId is
        // copied either way.
        result.ResourceType = source.DashboardId == null ? ResourceType.DashboardItem : ResourceType.Dashboard;
        result.DashboardId = source.DashboardId;
        result.DashboardItemId = source.DashboardItemId;

        return result;
    }

    /// <summary>
    /// Маппинг шаред ресурса в его вью модель
    /// </summary>
    /// <param name="source">Сущность шаред ресурса</param>
    /// <returns>Вью модель шаред ресурса</returns>
    public static SharedResourceViewModel MapToSharedResourceViewModel(this SharedResource source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // IsEnabled in the result is the effective state, not just the stored flag. When
        // IsDateLimited is false, the stored IsEnabled is used. Otherwise the resource counts as
        // enabled only while DateLimit is set and not earlier than now, and the stored flag is
        // ignored. For example, with IsDateLimited true and IsEnabled false, a limit one day ahead
        // gives true, a limit an hour ago gives false, and a null limit gives false.
        // DashboardItemName and GraphType are null when DashboardItem is null.
        var result = new SharedResourceViewModel
        {
            Id = source.Id,
            OwnerId = source.OwnerId,
            DirectoryId = source.DirectoryId,
            DashboardId = source.DashboardId,
            DashboardItemId = source.DashboardItemId,
            DashboardItemName = source.DashboardItem?.Title,
            GraphType = source.DashboardItem?.GraphType,
            IsAuthNeeded = source.IsAuthNeeded,
            IsDateLimited = source.IsDateLimited,
            DateLimit = source.DateLimit?.ToLocalTime(),
            IsEnabled = source.IsDateLimited is false ? source.IsEnabled : source.DateLimit != null && source.DateLimit >= DateTime.UtcNow,
            Ticket = source.Ticket,
            Name = source.Name,
            DashboardItem = source.DashboardItem
        };

        return result;
    }
    #endregion

    /// <summary>
    /// Mapping expression field reference to export view
    /// </summary>
    public static ExpressionFieldReferenceExportView MapToExpressionFieldReferenceExportView(this Database.Entities.DataConfigs.ExpressionFieldReference source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var result = new ExpressionFieldReferenceExportView
        {
            ExpressionId = source.ExpressionId,
            DataSetFieldId = source.DataSetFieldId
        };

        return result;
    }

    /// <summary>
    /// Mapping expression to export view
    /// </summary>
    public static ExpressionExportView MapToExpressionExportView(this Database.Entities.DataConfigs.Expression source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // A null FieldReferences yields null in the export view rather than an empty list. Each
        // reference is converted with MapToExpressionFieldReferenceExportView.
        var fieldReferences = source.FieldReferences?
            .Select(r => r.MapToExpressionFieldReferenceExportView())
            .ToList();

        var result = new ExpressionExportView
        {
            Id = source.Id,
            Title = source.Title,
            FormulaText = source.FormulaText,
            FieldReferences = fieldReferences,
            IsSqlMode = source.IsSqlMode
        };

        return result;
    }

    /// <summary>
    /// Маппинг запроса в сущность отчета
    /// </summary>
    public static EmailReport MapToEmailReport(this EmailReportRequest source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // CronSettings is read without a null check, so the request must carry it. IsCron and
        // TimeZone are always copied, but the expression is kept only when the schedule is
        // enabled. For example, IsEnabled false with an expression of any value stores IsCron
        // false and CronExpression null.
        var report = new EmailReport
        {
            Name = source.Name,
            Description = source.Description,
            FromEmail = source.FromEmail,
            FromName = source.FromName,
            ResourceType = source.ResourceType,
            DashboardId = source.DashboardId,
            UserFilter = source.UserFilter,
            EndDate = source.EndDate,
            MessageBody = source.MessageBody,
            MessageSubject = source.MessageSubject,
            NeedSend = source.NeedSend,
            Format = source.Format,
            Orientation = source.Orientation,
            IsCron = source.CronSettings.IsEnabled,
            TimeZone = source.CronSettings.TimeZone,
            CronExpression = source.CronSettings.IsEnabled ? source.CronSettings.Expression : null //Если указано проигнорировать
        };

        return report;
    }

    /// <summary>
    /// Rebuilds the request-shaped CronSettingsRequest from the flat IsCron, TimeZone and
    /// CronExpression values, so a disabled report created through MapToEmailReport comes back with
    /// a null expression. DirectoryId, OwnerId and the dates are not set by MapToEmailReport; they
    /// come from the stored entity. Format is sent as its ToString text and Orientation as
    /// ToFrontendString.
    /// </summary>
    public static EmailReportResponse MapToEmailReportResponse(this EmailReport source)
    {
        ArgumentNullException.ThrowIfNull(source);

        var response = new EmailReportResponse
        {
            Id = source.Id,
            Name = source.Name,
            Description = source.Description,
            FromEmail = source.FromEmail,
            FromName = source.FromName,
            ResourceType = source.ResourceType,
            DashboardId = source.DashboardId,
            UserFilter = source.UserFilter,
            EndDate = source.EndDate,
            MessageBody = source.MessageBody,
            MessageSubject = source.MessageSubject,
            NeedSend = source.NeedSend,
            CronSettings = new CronSettingsRequest
            {
                Expression = source.CronExpression,
                IsEnabled = source.IsCron,
                TimeZone = source.TimeZone
            },
            DirectoryId = source.DirectoryId,
            OwnerId = source.OwnerId,
            DateCreated = source.DateCreated,
            DateModified = source.DateModified,
            Format = source.Format.ToString(),
            Orientation = source.Orientation.ToFrontendString()
        };

        return response;
    }

    public static EmailReportLogResponse MapToEmailReportLogResponse(this EmailReportLog source)
    {
        ArgumentNullException.ThrowIfNull(source);

        // HasDetails only reports whether at least one detail entry exists; the details themselves
        // are not returned. Details is read directly, so it must be non-null.
        var response = new EmailReportLogResponse
        {
            Id = source.Id,
            EmailReportId = source.EmailReportId,
            Date = source.Date,
            Sender = source.Sender,
            Status = source.Status,
            HasDetails = source.Details.Count > 0
        };

        return response;
    }

    /// <summary>
    /// Mapping FilterServiceModel
    /// </summary>
    public static FilterServiceModel MapToFilterServiceModel(this FilterServiceModel filterModel)
    {
        ArgumentNullException.ThrowIfNull(filterModel);
        
        // DimensionFilter is read without a null check, so it must be set. Its five fields go into
        // a new DimensionFilterRepositoryModel.
        var dimensionFilter = new FilterServiceModel(
            new DimensionFilterRepositoryModel
            {
                Values = filterModel.DimensionFilter.Values,
                FilterType = filterModel.DimensionFilter.FilterType,
                DataSetFieldId = filterModel.DimensionFilter.DataSetFieldId,
                IsDeleted = filterModel.DimensionFilter.IsDeleted,
                FilterTitle = filterModel.DimensionFilter.FilterTitle
            },
            Core.Enums.JoinType.FirstElement)
        {
            // The object initializer runs after the constructor, so JoinType ends up as the
            // source's value and replaces whatever the constructor set from FirstElement.
            JoinType = filterModel.JoinType
        };

        return dimensionFilter;
    }
}
