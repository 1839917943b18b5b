/*
 * Manages e-mail report definitions and sends them. Create, update and delete save the report
 * through the repository, schedule or remove a background job, and write an audit record for the
 * outcome. The background job calls SendMessageAsync, which renders the report's application or
 * dashboard as a PDF, mails it to the users matched by the report's filter and always saves an
 * EmailReportLog. Scheduling and removal both build the job key as "email_report_" plus the report
 * id, so a job registered on create or update is the one that delete or expiry removes.
 */
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Localization;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using ZaldeTec.Audit.Services.Interfaces;
using ZaldeTec.Core;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Interfaces.Messages;
using ZaldeTec.Core.Interfaces.Services;
using ZaldeTec.Core.Operations;
using ZaldeTec.Core.Query;
using ZaldeTec.Core.SerializationTypes;
using ZaldeTec.Database.Entities;
using ZaldeTec.Database.Entities.Identity;
using ZaldeTec.Database.Entities.Reports.Mail;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Database.Models.Reports.Mail;
using ZaldeTec.DTOs.ExportsDTOs;
using ZaldeTec.Infrastructure.Converters.Interfaces;
using ZaldeTec.Mails.Messages;
using ZaldeTec.Mails.Requests;
using ZaldeTec.Repositories.Interfaces.Applications;
using ZaldeTec.Repositories.Interfaces.EmailReports;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.Users;
using ZaldeTec.ViewModels.EmailReport;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Mime;

namespace ZaldeTec.Services;

public sealed class EmailReportsService : IEmailReportsService
{
    private readonly IStringLocalizer<SharedResource> _localizer;
    private readonly IUsersService _usersService;
    private readonly IBackgroundProcessing _backgroundProcessing;
    private readonly IMapper _mapper;
    /// <summary>
    /// Mail transport whose requests carry attachments as MemoryStreams, matching the PDF stream
    /// that SendMessageAsync attaches.
    /// </summary>
    private readonly IMessageService<string, IMailMessageRequest<MemoryStream>> _messageService;
    private readonly IPdfService _pdfService;
    private readonly ISettingsService _settingsService;
    private readonly IResourceService _resourceService;
    private readonly IEmailReportLogRepository _emailReportLogRepository;
    private readonly IAuditService _auditService;
    /// <summary>
    /// Read only when a job is scheduled, to capture the caller's scheme, host and culture for a
    /// job that later runs outside any request.
    /// </summary>
    private readonly IHttpContextAccessor _httpContext;
    private readonly ILogger<EmailReportsService> _logger;
    private readonly IEmailReportsRepository _emailReportsRepository;
    private readonly IApplicationRepository _applicationRepository;
    private readonly ICommonConverter _commonConverter;

    public EmailReportsService(
        IStringLocalizer<SharedResource> localizer,
        IUsersService usersService,
        IBackgroundProcessing backgroundProcessing,
        IMapper mapper,
        IMessageService<string, IMailMessageRequest<MemoryStream>> messageService,
        IPdfService pdfService,
        ISettingsService settingsService,
        IResourceService resourceService,
        IAuditService auditService,
        IHttpContextAccessor httpContext,
        ILogger<EmailReportsService> logger,
        IEmailReportsRepository emailReportsRepository,
        IApplicationRepository applicationRepository,
        IEmailReportLogRepository emailReportLogRepository,
        ICommonConverter commonConverter)
    {
        _localizer = localizer;
        _usersService = usersService;
        _backgroundProcessing = backgroundProcessing;
        _mapper = mapper;
        _messageService = messageService;
        _pdfService = pdfService;
        _settingsService = settingsService;
        _resourceService = resourceService;
        _auditService = auditService;
        _httpContext = httpContext;
        _logger = logger;
        _emailReportsRepository = emailReportsRepository;
        _applicationRepository = applicationRepository;
        _emailReportLogRepository = emailReportLogRepository;
        _commonConverter = commonConverter;
    }

    public async Task<IOperationResult<EmailReport>> GetAsync(int id, CancellationToken cToken = default)
    {
        return await _emailReportsRepository.GetByIdAsync(id, cToken);
    }

    public Task<OperationResult<IQueryable<EmailReport>>> GetAllAsync(CancellationToken cToken = default)
    {
        // Returns the repository's queryable unexecuted, so callers can still add filtering,
        // ordering and paging that run in one query.
        return Task.FromResult(_emailReportsRepository.GetAllQueryable());
    }

    public async Task<IOperationResult<PagedList<EmailReportResponse>>> GetEmailReportsPageAsync(EmailReportPageRequest request, CancellationToken cToken = default)
    {
        try
        {
            var result = await GetAllAsync(cToken);

            if (result.Status != StatusOperation.Success)
                return OperationResult.Error<PagedList<EmailReportResponse>>(result.Exception!);

            // Ordering newest-first comes before the request's search, ordering and filter steps,
            // so an ordering from the request can take its place while unordered requests still
            // get newest reports first.
            var pagedList = await result.Result
                .OrderByDescending(x => x.DateCreated)
                .ApplySearchFilter(request)
                .ApplyOrdering(request)
                .ApplyFilter(request)
                .ToPagedListAsync(request, cToken);

            // Only the current page's entities are converted to responses, while TotalCount keeps
            // the count across the whole filtered set for the pager.
            var response = await _commonConverter.ConvertToEmailReportResponseArrayAsync(pagedList.Data, cToken);

            return OperationResult.Success(new PagedList<EmailReportResponse>
            {
                TotalCount = pagedList.TotalCount,
                Data = response.ToList()
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is kept apart from other exceptions and reported as an aborted result,
            // not an error.
            return OperationResult.Abort<PagedList<EmailReportResponse>>()!;
        }
        catch (Exception e)
        {
            return OperationResult.Error<PagedList<EmailReportResponse>>(e);
        }
    }

    public async Task<IOperationResult<EmailReport>> CreateAsync(EmailReport entity, CancellationToken cToken = default)
    {
        try
        {
            // Runs before saving so DirectoryId, and for dashboard reports ApplicationId, come
            // from the referenced resources and not from the caller.
            await TrySetRelationsAsync(entity, cToken);
            entity.DateCreated = DateTime.UtcNow;
            entity.OwnerId = await _usersService.GetCurrentUserIdAsync();
            var result = await _emailReportsRepository.CreateAsync(entity, cToken);

            // Scheduled after the save, since the job key and the job's arguments use entity.Id as
            // it stands once saved; NeedSend also queues an immediate send.
            await AddOrUpdateBackgroundJobAsync(entity, triggerNow: entity.NeedSend, cToken);

            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                "emailReport",
                entity.Name,
                entity.Id,
                "Success",
                "A new e-mail report for application/dashboard was created");
            
            return result;
        }
        catch (Exception ex)
        {
            // A failure at any step, including scheduling after a successful save, is audited as a
            // failed create and returned as an error instead of thrown.
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create,
                "emailReport",
                entity.Name,
                entity.Id,
                "Failed",
                ex.Message);

            return OperationResult.Error<EmailReport>(ex);
        }
    }

    public async Task<IOperationResult<EmailReport>> UpdateAsync(int id, EmailReport entity, CancellationToken cToken = default)
    {
        try
        {
            // Relations are resolved on the incoming entity before mapping, so the derived
            // ApplicationId and DirectoryId are copied onto the stored item with the rest of the
            // fields.
            await TrySetRelationsAsync(entity, cToken);

            var result = await _emailReportsRepository.GetByIdAsync(id, cToken);

            var item = result.Result;
            if (item is not null)
            {
                _mapper.Map(entity, item);
                item.DateModified = DateTime.UtcNow;
                item.ModifiedBy = await _usersService.GetCurrentUserIdAsync();

                // After the mapper copies the incoming fields onto the stored item, the id is set
                // back to the one from the route, and Format and Orientation are assigned
                // directly.
                item.Id = id;
                item.Format = entity.Format;
                item.Orientation = entity.Orientation;
            }

            result = await _emailReportsRepository.UpdateAsync(id, item!, cToken);

            // The job is rescheduled from the stored item, so changes to the cron expression, cron
            // flag or time zone replace the existing job under the same key.
            await AddOrUpdateBackgroundJobAsync(item!, triggerNow: entity.NeedSend, cToken);

            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Update,
                "emailReport",
                entity.Name,
                item!.Id,
                "Success",
                "E-mail report for application/dashboard was updated");

            return result;
        }
        catch (Exception ex)
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Update,
                "emailReport",
                entity.Name,
                id,
                "Failed",
                ex.Message);

            return OperationResult.Error<EmailReport>(ex);
        }
    }

    public async Task<IOperationResult<EmailReport>> DeleteAsync(int id, CancellationToken cToken = default)
    {
        try
        {
            var result = await _emailReportsRepository.DeleteByIdAsync(id, cToken);
            // The report's scheduled job is removed along with the report so it does not keep
            // firing for an id that no longer exists.
            RemoveBackgroundJobIfExists(id);

            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Delete,
                "emailReport",
                result.Result!.Name,
                id,
                "Success",
                "E-mail report for application/dashboard was deleted");

            return result;
        }
        catch (Exception ex)
        {
            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Delete,
                "emailReport",
                operationObjectName: null,
                id,
                "Failed",
                ex.Message);

            return OperationResult.Error<EmailReport>(ex);
        }
    }

    /// <summary>
    /// Sending an email based on email report.
    /// </summary>
    /// <param name="emailReportId">Email report's ID.</param>
    /// <param name="userId">User's ID.</param>
    /// <param name="baseUrl">Base address.</param>
    /// <param name="culture">Current culture.</param>
    /// <param name="cToken">Cancellation token.</param>
    public async Task SendMessageAsync(
        int emailReportId,
        string userId,
        (string Scheme, string Host) baseUrl,
        CultureInfo culture,
        CancellationToken cToken = default)
    {
        // The log starts with the success status; later branches overwrite it with error, expired
        // or aborted, and the finally block saves it on every path.
        var log = new EmailReportLog
        {
            EmailReportId = emailReportId,
            Status = _localizer["EmailReport.Success"]
        };

        try
        {
            log.Sender = await _usersService.GetUserName(userId);

            var itemResult = await _emailReportsRepository.GetByIdAsync(emailReportId, cToken);
            // A repository call that was cancelled is thrown again so the
            // OperationCanceledException handler records the abort and passes it on to the
            // background processor.
            if (itemResult is { Status: StatusOperation.Aborted, Exception: OperationCanceledException })
                throw itemResult.Exception!;

            var emailReport = itemResult.Result;

            // Checking for the availability and expiration
            if (emailReport is not null && (!emailReport.IsCron || !(emailReport.EndDate < DateOnly.FromDateTime(DateTime.Today))))
            {
                var smtpData = _settingsService.GetSettingsByGroup<SMTPSettings>();

                // When SMTP is disabled nothing is sent and the log is still saved with the
                // success status it started with.
                if (smtpData.Enabled.GetValue<bool>())
                {
                    // Sender
                    var fromName = emailReport.FromName ?? smtpData.FromName.Value;
                    // Values set on the report take priority over the SMTP settings for the sender
                    // name and address.
                    var fromEmail = emailReport.FromEmail ?? smtpData.From.Value;
                    var from = new MailCorrespondent(fromName, fromEmail);

                    // Addresses
                    var to = new List<ICorrespondent> { from };
                    var userIds = await _usersService.GetUserIds(emailReport.UserFilter);

                    // Getting emails by IDs
                    var users = await _usersService.GetUsersByIdsAsync(userIds, cToken);

                    // Users without an e-mail address are dropped. The matched users go in as copy
                    // recipients, and the primary recipient is the sender address itself.
                    ICollection<ICorrespondent>? cc = users?
                        .Where(x => !string.IsNullOrEmpty(x.Email))
                        .Select(x => new MailCorrespondent(x.UserName!, x.Email!))
                        .ToList<ICorrespondent>();

                    var filteredUsersCount = users?.Count;
                    var availableForSendUsersCount = cc?.Count;

                    // Example: the filter matches 10 users and 3 have no address, so cc has 7 and
                    // 3 are logged as excluded; if users is null both counts stay null.
                    var excludedUsersCount = (filteredUsersCount.HasValue && availableForSendUsersCount.HasValue)
                        ? filteredUsersCount.Value - availableForSendUsersCount.Value
                        : (int?)null;

                    log.Details.Add(new EmailReportLogDetail(_localizer["EmailReport.UsersCount", filteredUsersCount!, excludedUsersCount!]));

                    if (cc!.Any())
                    {
                        var resource = 0;

                        // The PDF source is the report's application id or its dashboard id; for
                        // any other resource type it stays 0.
                        switch (emailReport.ResourceType)
                        {
                            case ResourceType.Application:
                                resource = emailReport.ApplicationId;
                            break;

                            case ResourceType.Dashboard:
                                resource = emailReport.DashboardId!.Value;
                                break;
                        }

                        // Times PDF generation only, and the elapsed milliseconds are written to
                        // the log details.
                        var stopWatch = Stopwatch.StartNew();

                        // Creating memory stream
                        await using var ms = await _pdfService.GeneratePdfAsync(
                            new PdfGenerationRequest(
                                emailReport.ResourceType,
                                resource,
                                baseUrl,
                                userId,
                                new PdfExportOptionsDto(Orientation: emailReport.Orientation, Format: emailReport.Format, CultureInfo: culture)
                            ),
                            cToken);

                        stopWatch.Stop();

                        log.Details.Add(new EmailReportLogDetail(_localizer["EmailReport.PdfCreated", stopWatch.ElapsedMilliseconds]));

                        // Every report uses this fixed attachment file name whatever the resource
                        // or culture.
                        const string chartFileName = "Отчет.pdf";
                        var chart = new MemoryStreamAttachment(chartFileName, MediaTypeNames.Application.Pdf, ms);

                        var attachments = new List<IAttachment<MemoryStream>>
                        {
                            chart
                        };

                        // The generated stream is attached directly, and the await using above
                        // disposes it only after SendMailAsync has finished with it.
                        var mailMessageData = new MailMessageRequest(
                            emailReport.MessageSubject,
                            emailReport.MessageBody,
                            Senders: new List<ICorrespondent>(),
                            Recipients: to,
                            CopyRecipients: cc,
                            Attachments: attachments,
                            IsMessageBodyHtml: true);

                        var sendingResult = await _messageService.SendMailAsync(mailMessageData, cToken);

                        // Example: a failed send yields the localized sending-status label, the
                        // status, then the localized error label and the exception text, and the
                        // log status becomes error.
                        var responseStatus = $"{_localizer["EmailReport.SendingStatus"]}: {sendingResult.Status}";

                        if (sendingResult is { Status: StatusOperation.Aborted, Exception: OperationCanceledException })
                            throw sendingResult.Exception!;

                        if (sendingResult.Status != StatusOperation.Success)
                        {
                            log.Status = _localizer["EmailReport.Error"];
                            responseStatus += $", {_localizer["EmailReport.Error"]}: {sendingResult.Exception}";
                        }

                        log.Details.Add(new EmailReportLogDetail(responseStatus));

                        if (sendingResult.Status == StatusOperation.Success)
                        {
                            // The count here is the number of copy recipients, not counting the
                            // sender in To.
                            log.Details.Add(new EmailReportLogDetail($"{_localizer["EmailReport.SendInfo", cc!.Count]}"));
                        }
                    }
                    else
                    {
                        // No user matched the filter with an address, so no PDF is generated and
                        // the log records zero recipients.
                        log.Details.Add(new EmailReportLogDetail($"{_localizer["EmailReport.SendInfo", 0]}"));
                    }
                }
            }
            else
            {
                RemoveBackgroundJobIfExists(emailReportId);
                log.Status = _localizer["EmailReport.Expired"];
            }
        }
        catch (OperationCanceledException)
        {
            // Records the cancellation on the log and then throws again, so the background
            // processor sees the job as cancelled while the finally block still stores the log.
            var information = string.Format(
                "The background processing server sent a cancel signal. Information about the background work: {0}",
                "Sending Email Message Report.");
            log.Status = _localizer["Aborted"];
            log.Details.Add(new EmailReportLogDetail($"{_localizer["Aborted"]}: {information}"));

            _logger.LogInformation("{LogInfo}", information);

            throw;
        }
        catch (Exception ex)
        {
            // Other failures are caught and logged here, so the background job finishes normally
            // and the error is visible in the report log instead.
            log.Status = _localizer["EmailReport.Error"];
            log.Details.Add(new EmailReportLogDetail($"{_localizer["EmailReport.Error"]}: {ex.Message}"));
            _logger.LogError(ex, "Error occurred when sending an email report.");
        }
        finally
        {
            // Runs on success, error, expiry and cancellation alike, so each send attempt leaves
            // exactly one log entry.
            await _emailReportLogRepository.CreateAsync(log, cToken);
        }
    }

    private async Task AddOrUpdateBackgroundJobAsync(EmailReport entity, bool triggerNow, CancellationToken cToken)
    {
        var jobId = $"email_report_{entity.Id}";
        // Reports not driven by cron get a fixed expression in place of a user schedule; they can
        // still be sent right away through triggerNow.
        var cron = entity.IsCron ? entity.CronExpression : "0 0 31 2 0";

        var userId = await _usersService.GetCurrentUserIdAsync(cToken);

        // Needs a live request: HttpContext is dereferenced and GetRequiredFeature throws when
        // request localization has not set the culture feature.
        var context = _httpContext.HttpContext!.Request;
        var contextTuple = (context.Scheme, context.Host.ToString());
        var cultureInfo = context.HttpContext.Features
            .GetRequiredFeature<IRequestCultureFeature>()
            .RequestCulture.Culture;

        // The job expression captures the report id, user, scheme/host pair and culture as values,
        // so each run renders links and text as of the request that scheduled it. AddOrUpdate
        // under the same key replaces any earlier schedule.
        _backgroundProcessing.AddOrUpdate(jobId, () => SendMessageAsync(entity.Id, userId, contextTuple, cultureInfo!), cron, entity.TimeZone, triggerNow);
    }

    private void RemoveBackgroundJobIfExists(int id)
    {
        // Must keep the same key format as AddOrUpdateBackgroundJobAsync, or the scheduled job
        // will not be found for removal.
        var jobId = $"email_report_{id}";
        _backgroundProcessing.RemoveIfExists(jobId);
    }

    private async Task TrySetRelationsAsync(EmailReport entity, CancellationToken cToken = default)
    {
        // A dashboard report takes its ApplicationId from the dashboard, overriding whatever the
        // caller sent, so both ids always point at the same application.
        if (entity.DashboardId is not null)
        {
            var dashboard = await _resourceService.TryGetResourceAsync<Dashboard, int>(entity.DashboardId!.Value, cToken);
            entity.ApplicationId = dashboard.ApplicationId;
        }
        else
        {
            await _resourceService.TryGetResourceAsync<Application, int>(entity.ApplicationId, cToken);
        }

        // DirectoryId is copied from the application resolved above, for dashboard and application
        // reports alike.
        var application = (await _applicationRepository.GetByIdAsync(entity.ApplicationId, cToken)).Result;
        entity.DirectoryId = application!.DirectoryId;
    }
}
