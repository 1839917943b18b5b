/*
 * Translates between request view models, stored models and response or export views for
 * dashboards, shared resources, expressions, email reports and dimension filters. Most methods are
 * stateless extensions that check for null and build a new object. Shared resources have two
 * public entry points, one creating a new object and one updating an existing one, and both funnel
 * into a private method that does the field copy. Some values are derived rather than copied: a
 * shared resource's type from whether it has a dashboard, its shown enabled state from its date
 * limit, and an email report's cron expression from whether cron is enabled.
 */
using ZaldeTec.Models;
using ZaldeTec.Database.Entities.DataConfigs;
using ZaldeTec.Models.DataConfigsAdditional.Filters;
using ZaldeTec.Repositories.RepositoryModel;
using ZaldeTec.ViewModels.Application;
using ZaldeTec.ViewModels.Dashboard;
using ZaldeTec.ViewModels.EmailReport;
using ZaldeTec.ViewModels.SharedResource;
using System;
using System.Linq;
using Dashboard = ZaldeTec.Models.Dashboard;
using ApplicationFilter = ZaldeTec.Models.DataConfigsAdditional.Filters.ApplicationFilter;
using SharedResource = ZaldeTec.Models.SharedResource;
using ExpressionFieldReferenceExportView = ZaldeTec.ViewModels.Application.ExpressionFieldReferenceExportView;
using ExpressionFieldReference = ZaldeTec.Database.Entities.DataConfigs.ExpressionFieldReference;
using ExpressionExportView = ZaldeTec.ViewModels.Application.ExpressionExportView;
using Expression = ZaldeTec.Database.Entities.DataConfigs.Expression;
using ZaldeTec.ViewModels.UserConnectors;
using EmailReport = ZaldeTec.Models.Reports.Mail.EmailReport;
using EmailReportLog = ZaldeTec.Models.Reports.Mail.EmailReportLog;

namespace ZaldeTec.Infrastructure.Mappers;

public static class BasicCommonMapper
{
    /// <summary>
    /// Map the <see cref="DimensionFilter"/> to the type <see cref="DimensionFilterExportView"/>.
    /// </summary>
    /// <param name="source">The <see cref="DimensionFilter"/> instance.</param>
    /// <exception cref="ArgumentNullException">Throws when the <paramref name="source" /> is <see langword="null"/>.</exception>
    public static DimensionFilterExportView MapToDimensionFilterExportView(this DimensionFilter source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        return new DimensionFilterExportView
        {
            DataSetFieldId = source.DataSetFieldId,
            Type = source.Type,
            Values = source.Values,
        };
    }

    public static Dashboard MapToDashboard(this CreateOrChangeDashboardViewModel source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // When Element is null, Name, Description and Icon end up null and IsPublic falls back to
        // false. The Application is a new object holding only the flat graph config. The
        // null-forgiving operator adds no runtime check, so a null config is stored as null.
        return new Dashboard
        {
            Name = source.Element?.Name,
            Description = source.Element?.Description,
            Icon = source.Element?.Icon,
            IsPublic = source.Element?.IsPublic ?? false,
            Application = new Models.Application
            {
                FlatGraphConfigs = source.ApplicationFlatGraphConfig!
            }
        };
    }

    /// <summary>
    /// Copies only the five summary fields; nothing else on the repository model reaches the view.
    /// </summary>
    public static DashboardViewModel MapToDashboardViewModel(this DashboardRepositoryModel source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        return new DashboardViewModel
        {
            Id = source.Id,
            Name = source.Name,
            Description = source.Description,
            Icon = source.Icon,
            IsPublic = source.IsPublic
        };
    }

    public static SharedResource MapToSharedResource(this ModifySharedResourceRequestViewModel source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // Passing null as the destination makes the private overload create a new SharedResource.
        return MapToSharedResource(source, null);
    }

    /// <summary>
    /// Updates an existing SharedResource in place and returns that same instance. Fields the
    /// private overload does not set, such as Id, OwnerId and Ticket, keep their current values.
    /// </summary>
    public static SharedResource Map(this ModifySharedResourceRequestViewModel source, SharedResource destination)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));
        ArgumentNullException.ThrowIfNull(destination, nameof(destination));

        return MapToSharedResource(source, destination);
    }

    /// <summary>
    /// Has no null check of its own because both public callers validate source first.
    /// </summary>
    private static SharedResource MapToSharedResource(this ModifySharedResourceRequestViewModel source, SharedResource? destination)
    {
        // Reuses the destination when one is given and otherwise starts from a new instance, which
        // lets create and update share one copy routine.
        var sharedResource = destination ?? new SharedResource();

        sharedResource.Name = source.Name;
        sharedResource.Description = source.Description;
        sharedResource.IsAuthNeeded = source.IsAuthNeeded;
        sharedResource.IsDateLimited = source.IsDateLimited;
        // The date limit is stored in UTC. MapToSharedResourceViewModel converts it back with
        // ToLocalTime, and its enabled check compares the stored value with DateTime.UtcNow.
        sharedResource.DateLimit = source.DateLimit?.ToUniversalTime();
        sharedResource.IsEnabled = source.IsEnabled;
        // The type is derived, not sent. A null DashboardId means Workbook and any DashboardId
        // means DashboardItem, so DashboardId 5 gives DashboardItem even when DashboardItemId is
        // null.
        sharedResource.ResourceType = source.DashboardId == null ? Models.Enums.ResourceType.Workbook : Models.Enums.ResourceType.DashboardItem;
        sharedResource.DashboardId = source.DashboardId;
        sharedResource.DashboardItemId = source.DashboardItemId;

        return sharedResource;
    }

    /// <summary>
    /// For date-limited resources the stored IsEnabled flag is ignored. The view reports enabled
    /// only when DateLimit is set and not earlier than the current UTC time, so a limit of
    /// yesterday shows disabled even if IsEnabled is true. Resources without a date limit report
    /// the stored flag.
    /// </summary>
    public static SharedResourceViewModel MapToSharedResourceViewModel(this SharedResource source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // DashboardItemName and GraphType come from the loaded DashboardItem and are null when it
        // is not loaded.
        var sharedResourceViewModel = new SharedResourceViewModel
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
            IsEnabled = source.IsDateLimited ? (source.DateLimit is not null && source.DateLimit >= DateTime.UtcNow) : source.IsEnabled,
            Ticket = source.Ticket,
            Name = source.Name,
            DashboardItem = source.DashboardItem
        };

        return sharedResourceViewModel;
    }

    public static ExpressionFieldReferenceExportView MapToExpressionFieldReferenceExportView(this ExpressionFieldReference source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        return new ExpressionFieldReferenceExportView
        {
            ExpressionId = source.ExpressionId,
            DataSetFieldId = source.DataSetFieldId,
        };
    }

    /// <summary>
    /// Each field reference is mapped through MapToExpressionFieldReferenceExportView. The
    /// application mapper calls this method for every expression it exports.
    /// </summary>
    public static ExpressionExportView MapToExpressionExportView(this Expression source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // A null FieldReferences stays null in the export rather than becoming an empty list.
        var fieldReferences = source
            .FieldReferences?
            .Select(r => r.MapToExpressionFieldReferenceExportView())
            .ToList();

        return new ExpressionExportView
        {
            Id = source.Id,
            Title = source.Title,
            FormulaText = source.FormulaText,
            FieldReferences = fieldReferences,
            IsSqlMode = source.IsSqlMode,
        };
    }

    /// <summary>
    /// Map the <see cref="EmailReportRequest"/> to an instance of <see cref="EmailReport"/>.
    /// </summary>
    /// <param name="source">The <see cref="EmailReportRequest"/> instance.</param>
    /// <exception cref="ArgumentNullException">Throws when the <paramref name="source" /> is <see langword="null"/>.</exception>
    public static EmailReport MapToEmailReport(this EmailReportRequest source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // IsCron and TimeZone are read through CronSettings directly, so CronSettings must be set.
        // The cron expression is kept only when cron is enabled and is stored as null otherwise.
        return new EmailReport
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
            IsCron = source.CronSettings.IsEnabled,
            TimeZone = source.CronSettings.TimeZone,
            CronExpression = source.CronSettings.IsEnabled ? source.CronSettings.Expression : null
        };
    }

    /// <summary>
    /// Map the <see cref="EmailReport"/> to an instance of <see cref="EmailReportResponse"/>.
    /// </summary>
    /// <param name="source">The <see cref="EmailReport"/> instance.</param>
    /// <exception cref="ArgumentNullException">Throws when the <paramref name="source" /> is <see langword="null"/>.</exception>
    public static EmailReportResponse MapToEmailReportResponse(this EmailReport source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // CronSettings is rebuilt from the stored flat fields, so a report saved with cron
        // disabled comes back with a null Expression.
        return new EmailReportResponse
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
        };
    }

    /// <summary>
    /// Map the <see cref="EmailReportLog"/> to an instance of <see cref="EmailReportLogResponse"/>.
    /// </summary>
    /// <param name="source">An instance of <see cref="EmailReportLog"/>.</param>
    /// <exception cref="ArgumentNullException">Throws when the <paramref name="source"/> is <see langword="null"/>.</exception>
    public static EmailReportLogResponse MapToEmailReportLogResponse(this EmailReportLog source)
    {
        ArgumentNullException.ThrowIfNull(source, nameof(source));

        // HasDetails is true when there is at least one detail entry. The details themselves are
        // not included, and Details is read directly, so it must be non-null.
        return new EmailReportLogResponse
        {
            Id = source.Id,
            EmailReportId = source.EmailReportId,
            Date = source.Date,
            Sender = source.Sender,
            Status = source.Status,
            HasDetails = source.Details.Count > 0,
        };
    }
}
