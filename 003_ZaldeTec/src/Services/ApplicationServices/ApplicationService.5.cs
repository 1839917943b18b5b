/*
 * Deletes a batch of applications by external Guid and creates one application in an existing
 * directory. Deletion runs inside a transaction from BeginTransactionIfNotExistsAsync. It maps
 * Guids to internal ids and sends a publisher, which carries a shadow-table cleaning subscriber, a
 * PreModelRemove message, then a PostModelRemove message, then a Subscribing message after the
 * commit. Between those messages it removes calendars, entities and related rows. Creation checks
 * the directory and access, applies a default theme, saves, notifies the resource mediator, and
 * writes an audit record for success and for each failure.
 */
using System.Data;
using AutoMapper;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using ZaldeTec.Core.Enums.LoggableActions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Operations;
using ZaldeTec.Data.Interfaces;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Mediators.Subscribers.ModelRelationships;
using ZaldeTec.Models;
using ZaldeTec.Models.Enums;
using ZaldeTec.Models.GraphConfigs;
using ZaldeTec.Schedules.Entities;
using ZaldeTec.Schedules.Services.Interfaces;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Application;

namespace ZaldeTec.Services.ApplicationServices
{
    /// <summary>
    /// Сервис для управления приложением на портале.
    /// </summary>
    public sealed partial class ApplicationService : IApplicationService
    {
        /// <summary>
        /// Удаление приложений
        /// </summary>
        /// <param name="applicationIds">Идентификаторы удаляемых приложений</param>
        /// <returns>Результат операции</returns>
        public async Task<IOperationResult> DeleteApplications(IList<Guid> applicationIds, CancellationToken cToken)
        {
            // An empty list returns success at once, with no publisher, transaction or
            // notifications.
            if (!applicationIds.Any())
                return OperationResult.Success();

            var publisher = _publisherFactory.CreatePublisher();

            publisher.AddSubscriber(new ShadowTablesCleanerSubscriber(_db, _dataHandlersService.GetDefaultStorableHandler(), _logger));

            // Declared outside the using block so the Subscribing message sent after the
            // transaction can reuse the internal ids.
            IEnumerable<int> applicationIds_int = Enumerable.Empty<int>();
            await using (var transaction = await _transactionManager.BeginTransactionIfNotExistsAsync(cToken))
            {
                // Unknown Guids are simply missing from the result, which is what the count check
                // below relies on.
                var applications = await _db.Applications.Where(a => applicationIds.Contains(a.ExternalId)).ToListAsync();

                var applicationIds_list = new List<int>();
                applicationIds_list.AddRange(applications.Select(x => x.Id));
                applicationIds_int = applicationIds_list.AsReadOnly();

                // Sent before the not-found check, so subscribers get PreModelRemove even when the
                // method then returns NotFound.
                await publisher.NotifySubscribersAsync(new BulkResourcesRemovingMessage(ResourceType.Application, applicationIds_int, EventStage.PreModelRemove));

                // Duplicates are collapsed first, so passing the same Guid twice is not treated as
                // missing. For example, three distinct Guids matching two rows gives 3 > 2, so the
                // method returns NotFound without saving or committing.
                if (applicationIds.Distinct().Count() > applications.Count)
                    return OperationResult.NotFound();

                // Calendars are deleted by internal id before the entities are marked for removal.
                // A non-success result is returned as is, leaving the pending changes unsaved.
                var deleteAccessResult = await _appDeleter.DeleteCalendarsAsync(
                    applications.Select(x => x.Id).ToArray());

                if (deleteAccessResult.Status != StatusOperation.Success)
                    return deleteAccessResult;
                
                // RemoveRange only marks the entities; nothing reaches the database until
                // SaveChangesAsync below.
                _db.Applications.RemoveRange(applications);

                foreach (var app in applications)
                {
                    // The mediator notification and audit record are issued before the save, so
                    // they have already happened if a later step returns a failure.
                    await _resourceMediator.Notify(app, ChangeType.Deleted);
                    await _auditService.AddEventAuditRecordAsync(
                        LoggableAction.Delete, "application", app.Name, app.ExternalId, "Success", $"Application was deleted");
                }

                foreach (var app in applications)
                {
                    // Related rows are removed per application with a default token rather than
                    // cToken. The first failure returns at once, skipping the PostModelRemove
                    // message, the save and the commit.
                    var deleteRelationsResult =
                        await DeleteRelatedDbEntitiesAsync(app.Id, default);
                    if (deleteRelationsResult.Status != StatusOperation.Success)
                        return deleteRelationsResult;
                }

                await publisher.NotifySubscribersAsync(new BulkResourcesRemovingMessage(ResourceType.Application, applicationIds_int, EventStage.PostModelRemove));

                // Saving comes before the commit so all pending removals are part of it.
                await _db.SaveChangesAsync();
                await transaction.CommitIfNotNullAsync(cToken);
            }

            // Reached only after the save and commit succeeded, unlike the two earlier stages.
            await publisher.NotifySubscribersAsync(new BulkResourcesRemovingMessage(ResourceType.Application, applicationIds_int, EventStage.Subscribing));


            return OperationResult.Success();
        }

        /// <summary>
        /// Создание приложения
        /// </summary>
        /// <param name="applicationModel">Параметры приложения</param>
        /// <param name="userId">Пользователь</param>
        /// <returns>Результат операции или объект приложения при успешном выполнении</returns>
        public async Task<IOperationResult<Application>> CreateApplicationAsync(ApplicationViewModel applicationModel, string userId, string createdBy)
        {
            var directoryResult = await _db.Directories
                .Include(d => d.Applications)
                .SingleOrDefaultAsync(a => a.Id == applicationModel.DirectoryId);

            // A missing directory is audited with id 0, since no application exists yet, and
            // returns NotFound.
            if (directoryResult == null)
            {
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Create, "application", applicationModel.Name, 0, "Failed", $"Directory is not found");
                return OperationResult.NotFound<Application>();
            }

            // An empty or null Icon string leaves Icon null. Any other value must be valid Base64,
            // or Convert.FromBase64String throws.
            var application = new Application
            {
                DirectoryId = applicationModel.DirectoryId,
                Name = applicationModel.Name,
                Description = applicationModel.Description,
                Icon = string.IsNullOrEmpty(applicationModel.Icon)
                    ? null
                    : Convert.FromBase64String(applicationModel.Icon),
                OwnerId = userId,
                ApplicationGroups = new List<ApplicationGroup>(),
                DateCreated = DateTime.UtcNow,
                CreatedBy = createdBy,
                ViewSettings = new ApplicationViewSettings()
            };
            // Access is checked against the unsaved entity, so a denial leaves nothing added to
            // the context.
            var hasAccess = await _accessCheckerFacade.CheckAsync(AllowOperationType.Create, application, userId);
            if (!hasAccess)
            {
                await _auditService.AddEventAuditRecordAsync(
                    LoggableAction.Create, "application", applicationModel.Name, 0, "Failed", $"AccessDenied");
                return OperationResult.AccessDenied<Application>();
            }

            // The theme is set before Add so it is saved together with the application.
            await SetDefaultThemeInNewApplicationAsync(application);

            _db.Applications.Add(application);
            await _db.SaveChangesAsync();

            // The mediator and the success audit run only after SaveChangesAsync has stored the
            // application.
            await _resourceMediator.Notify(application, ChangeType.Created);

            await _auditService.AddEventAuditRecordAsync(
                LoggableAction.Create, "application", application.Name, application.ExternalId, "Success", $"Application was created");
            return OperationResult.Success(application);
        }
    }
}
