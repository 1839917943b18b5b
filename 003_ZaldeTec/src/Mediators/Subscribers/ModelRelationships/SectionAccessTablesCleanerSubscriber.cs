/*
 * Runs a cleanup of unused section access tables whenever model removal finishes. HandleAsync
 * dispatches each message by type to one of two overloads, and any other message completes at once
 * with no work. The single and bulk removal overloads apply the same check and make the same call
 * to the injected cleaner, which is the class's only state.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;
using ZaldeTec.Services.Interfaces;

namespace ZaldeTec.Mediators.Subscribers.ModelRelationships;

/// <summary>
/// Cleans unused SectionAccessTables after model deletion.
/// </summary>
public sealed class SectionAccessTablesCleanerSubscriber(
    ISectionAccessTablesCleanable sectionAccessTablesCleaner
) :
    ISubscriber,
    ISpecificHandler<ResourceRemovingMessage>,
    ISpecificHandler<BulkResourcesRemovingMessage>
{
    #region Fields

    /// <summary>
    /// Gets section access table cleaner.
    /// </summary>
    private readonly ISectionAccessTablesCleanable _sectionAccessTablesCleaner = sectionAccessTablesCleaner;

    #endregion Fields

    #region Methods

    /// <inheritdoc />
    public Task HandleAsync(IMessage message, CancellationToken cToken = default) =>
        message switch
        {
            ResourceRemovingMessage resourceRemovingMessage =>
                HandleSpecificMessageAsync(resourceRemovingMessage, cToken),
            BulkResourcesRemovingMessage bulkResourcesRemovingMessage =>
                HandleSpecificMessageAsync(bulkResourcesRemovingMessage, cToken),
            _ => Task.CompletedTask
        };

    /// <inheritdoc />
    public async Task HandleSpecificMessageAsync(
        ResourceRemovingMessage message,
        CancellationToken cToken = default
    )
    {
        // Only Model removals at the Completed stage go on; any other resource type or stage
        // returns without calling the cleaner.
        if (message.ResourceType != ResourceType.Model || message.DeletingStage != EventStage.Completed)
            return;

        // No resource ids are passed, so the cleaner itself decides which tables count as unused.
        await _sectionAccessTablesCleaner.DeleteUnusedSectionAccessTablesAsync(cToken);
    }

    /// <inheritdoc />
    public async Task HandleSpecificMessageAsync(
        BulkResourcesRemovingMessage message,
        CancellationToken cToken = default
    )
    {
        // This check matches the single-resource overload, so a bulk removal of any size triggers
        // one cleanup call, not one per resource.
        if (message.ResourceType != ResourceType.Model || message.DeletingStage != EventStage.Completed)
            return;

        await _sectionAccessTablesCleaner.DeleteUnusedSectionAccessTablesAsync(cToken);
    }

    #endregion Methods
}
