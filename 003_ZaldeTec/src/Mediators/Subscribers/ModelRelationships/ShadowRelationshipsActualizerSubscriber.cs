/*
 * Keeps the relationship rows of application models in step with whether the data sets on both
 * sides of each relationship are loaded. A relationship is either a ModelRelationshipShadow row
 * with a ShadowTableInfo built by _storable, or a ModelRelationshipShadowPreview row without one.
 * Each handler loads the relationships touching a data set or an application together with their
 * fields, then rebuilds shadow tables, promotes previews whose two sides are loaded, or demotes
 * shadow rows whose data set is not loaded. Rows are only marked for change on _db and reach the
 * database when SaveChangesAsync runs. The temp-load handler records its data set id in
 * _processedDataSetsLoadedInTemp, and the load-completed handler removes that id and skips its own
 * pass when it was there, so the temp message must come first.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.DataHandlers;
using ZaldeTec.DataHandlers.POCO.ShadowTable;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Entities.ModelRelationships;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Mediators.Interfaces;
using ZaldeTec.Mediators.Messages;
using ZaldeTec.Mediators.Messages.Enums;

namespace ZaldeTec.Mediators.Subscribers.ModelRelationships;

/// <summary>
/// Holds one handler per message type, and HandleAsync routes a plain IMessage to the matching
/// overload by its runtime type.
/// </summary>
public sealed class ShadowRelationshipsActualizerSubscriber :
    ISubscriber,
    ISpecificHandler<DataSetReplacingInModelMessage>,
    ISpecificHandler<DataSetLoadingMessage>,
    ISpecificHandler<DataSetLoadedInTempMessage>,
    ISpecificHandler<DuplicatedApplicationMessage>,
    ISpecificHandler<ImportedApplicationMessage>
{
    private readonly ZaldeTecDatabaseContext   _db;
    private readonly IStorable              _storable;
    private readonly ILogger                _logger;
    /// <summary>
    /// Ids of data sets already handled by the temp-load handler. It is kept for the lifetime of
    /// this instance, and each id is cleared by the next load-completed message for the same data
    /// set.
    /// </summary>
    private readonly HashSet<int>           _processedDataSetsLoadedInTemp = new HashSet<int>();

    public ShadowRelationshipsActualizerSubscriber(
        ZaldeTecDatabaseContext dbContext,
        IStorable storable,
        ILogger logger
    )
    {
        this._db        = dbContext;
        this._storable  = storable;
        this._logger    = logger;

    }

    /// <summary>
    /// Pattern matching routes each message to its typed overload. A message whose type matches no
    /// case gets an already completed task and nothing is changed.
    /// </summary>
    public Task HandleAsync( IMessage message, CancellationToken cToken = default )
    {
        switch ( message )
        {
            case DataSetReplacingInModelMessage specificMessage:
                return HandleSpecificMessageAsync( specificMessage, cToken );
            case DataSetLoadingMessage specificMessage:
                return HandleSpecificMessageAsync( specificMessage, cToken );
            case DuplicatedApplicationMessage specificMessage:
                return HandleSpecificMessageAsync( specificMessage, cToken );
            case ImportedApplicationMessage specificMessage:
                return HandleSpecificMessageAsync( specificMessage, cToken );
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Acts only once the replacement has reached the Fixed stage. It works on the relationships of
    /// that application that touch the new data set. If that data set is loaded, the existing
    /// shadow rows get new tables and previews whose other side is also loaded are promoted. If it
    /// is not loaded, every matching shadow row is turned back into a preview.
    /// </summary>
    public async Task HandleSpecificMessageAsync( DataSetReplacingInModelMessage message, CancellationToken cToken = default )
    {
        if ( message.ReplacingStage == EventStage.Fixed )
        {
            string messageOfReason  = $"data set {message.FromDataSetId} replaced by {message.ToDataSetId} in application model {message.ApplicationId}";
            int         toDataSetId     = message.ToDataSetId;
            
            // Both fields are included because the filter, _storable and GetOtherDataSetId read
            // them. ShadowTable is included so that its replacement below is tracked against the
            // existing row.
            List<ModelRelationshipShadow>        relationshipsShadow     = await _db.ModelRelationshipsShadow
                .Include( x => x.LeftField )
                .Include( x => x.RightField )
                .Include( x => x.ShadowTable )
                .Where( x => x.ApplicationId == message.ApplicationId && ( x.LeftField.EtlTableId == toDataSetId || x.RightField.EtlTableId == toDataSetId ) ).ToListAsync( cToken );
            List<ModelRelationshipShadowPreview> relationshipsPreview    = await _db.ModelRelationshipsShadowPreview
                .Include( x => x.LeftField )
                .Include( x => x.RightField )
                .Where( x => x.ApplicationId == message.ApplicationId && ( x.LeftField.EtlTableId == toDataSetId || x.RightField.EtlTableId == toDataSetId ) ).ToListAsync( cToken );
            
            // Nothing is checked or changed unless at least one shadow or preview row touches the
            // new data set.
            if ( ( relationshipsShadow != null && relationshipsShadow.Count > 0 ) || ( relationshipsPreview != null && relationshipsPreview.Count > 0 ) )
            {
                bool dataSetLoaded = await this._storable.CheckDataSetLoadedAsync( toDataSetId, false, false, cToken );

                if ( dataSetLoaded )
                {
                    // At this point the new data set is known to be loaded, so shadow rows are
                    // rebuilt without checking their other side.
                    await this.RecreateShadowTablesAsync( relationshipsShadow, messageOfReason, cToken );
                    
                    IEnumerable<ModelRelationshipShadowPreview>  relationshipsPreviewToConvert   = await this.GetRelationshipsPreviewToConvertAsync( relationshipsPreview, toDataSetId, cToken );
                
                    await this.ConvertToShadowAsync( relationshipsPreviewToConvert, messageOfReason, cToken );
                }

                else
                {
                    this.ConvertToPreview( relationshipsShadow );
                }
            }
        }
    }

    /// <summary>
    /// Rebuilds the shadow table of each tracked row in place. It asks _storable for a new
    /// ShadowTableInfo from the row's two fields and application, assigns it, logs it and marks the
    /// row as updated. The rows must have LeftField and RightField loaded.
    /// </summary>
    private async Task RecreateShadowTablesAsync( IEnumerable<ModelRelationshipShadow> relationshipsShadow, string reasonForRecreation, CancellationToken cToken = default )
    {
        foreach ( var relationshipShadow in relationshipsShadow )
        {
            ModelRelationshipShadow     relationshipShadowToUpdate  = relationshipShadow;
            ShadowTableInfo                  shadowTable                 = await this._storable.CreateModelRelationshipShadowTableInfoAsync( relationshipShadow.LeftField, relationshipShadow.RightField, relationshipShadow.ApplicationId, cToken );
            relationshipShadowToUpdate.ShadowTable = shadowTable;
            // ShadowTable was reassigned on the line above, so the log names the new table.
            this.AddLogForCreatedShadowTable( relationshipShadow.ShadowTable, reasonForRecreation );
            this._db.ModelRelationshipsShadow.Update( relationshipShadow );
        }
    }

    private void AddLogForCreatedShadowTable( ShadowTableInfo shadowTable, string reasonForCreated )
    {
        this._logger.LogTrace( $"Created shadow table {shadowTable.TableName} in data base {shadowTable.DatabaseName}, because {reasonForCreated}." );
    }

    /// <summary>
    /// Keeps only the previews whose opposite side is loaded. The loaded id is passed to
    /// GetOtherDataSetId, and the id it returns is checked with _storable. For example, with
    /// loadedDataSetId 5, a preview between data sets 5 and 8 is kept only if 8 is loaded. The side
    /// with loadedDataSetId is not checked again.
    /// </summary>
    private async Task<IEnumerable<ModelRelationshipShadowPreview>> GetRelationshipsPreviewToConvertAsync( IEnumerable<ModelRelationshipShadowPreview> relationshipsPreview, int loadedDataSetId, CancellationToken cToken = default )
    {
        var relationshipsPreviewToConvert = new List<ModelRelationshipShadowPreview>();

        foreach ( var relationshipPreview in relationshipsPreview )
        {
            var otherDataSetId  = relationshipPreview.GetOtherDataSetId( loadedDataSetId );
            
            if ( await this._storable.CheckDataSetLoadedAsync( otherDataSetId, false, false, cToken ) )
            {
                relationshipsPreviewToConvert.Add( relationshipPreview );
            }
        }

        return relationshipsPreviewToConvert;
    }

    /// <summary>
    /// Promotes each preview by building a shadow row with the same Id, application and field ids
    /// plus a new shadow table, then removing the preview and adding the shadow row. The
    /// relationship keeps its Id across the two sets, and both the removal and the addition stay
    /// pending until changes are saved.
    /// </summary>
    private async Task ConvertToShadowAsync( IEnumerable<ModelRelationshipShadowPreview> relationshipsPreview, string reasonForConvert, CancellationToken cToken = default )
    {
        foreach ( var relationshipPreview in relationshipsPreview )
        {
            ModelRelationshipShadow     relationshipShadow  = new ModelRelationshipShadow
            {
                Id                  = relationshipPreview.Id,
                ApplicationId       = relationshipPreview.ApplicationId,
                LeftFieldId         = relationshipPreview.LeftFieldId,
                RightFieldId        = relationshipPreview.RightFieldId,
                ShadowTable         = await this._storable.CreateModelRelationshipShadowTableInfoAsync( relationshipPreview.LeftField, relationshipPreview.RightField, relationshipPreview.ApplicationId, cToken )
            };
            
            this.AddLogForCreatedShadowTable( relationshipShadow.ShadowTable, reasonForConvert );

            this._db.ModelRelationshipsShadowPreview.Remove( relationshipPreview );
            this._db.ModelRelationshipsShadow.Add( relationshipShadow );
        }
    }

    /// <summary>
    /// Reverse of ConvertToShadowAsync. It copies Id, application and field ids into a new preview,
    /// removes the shadow row and adds the preview. The shadow table is not carried over and
    /// _storable is not called, so the method is synchronous.
    /// </summary>
    private void ConvertToPreview( IEnumerable<ModelRelationshipShadow> relationshipsShadow )
    {
        foreach ( var relationshipShadow in relationshipsShadow )
        {
            var relationshipPreview = new ModelRelationshipShadowPreview
            {
                Id              = relationshipShadow.Id,
                ApplicationId   = relationshipShadow.ApplicationId,
                LeftFieldId     = relationshipShadow.LeftFieldId,
                RightFieldId    = relationshipShadow.RightFieldId
            };
            
            this._db.ModelRelationshipsShadow.Remove( relationshipShadow );
            this._db.ModelRelationshipsShadowPreview.Add( relationshipPreview );
        }
    }

    /// <summary>
    /// Acts only when loading is Completed. HashSet.Remove returns true when the id was recorded by
    /// the temp-load handler, and then this pass is skipped and the mark is cleared. For example, a
    /// temp message for data set 42 records 42, the next Completed message for 42 removes it and
    /// does nothing, and a later Completed message for 42 runs in full. Relationships are matched
    /// across all applications, and the changes are saved here.
    /// </summary>
    public async Task HandleSpecificMessageAsync( DataSetLoadingMessage message, CancellationToken cToken = default )
    {
        if ( message.LoadingStage == DataSetLoadingEventStage.Completed && !this._processedDataSetsLoadedInTemp.Remove( message.DataSetId ) )
        {
            string messageOfReason  = $"data set with id {message.DataSetId} loaded in DWH";
                
            // ThenInclude also loads each field's DataSet along with the fields themselves.
            List<ModelRelationshipShadow>        relationshipsShadow     = await this._db.ModelRelationshipsShadow
                .Include( x => x.LeftField ).ThenInclude( x => x.DataSet )
                .Include( x => x.RightField ).ThenInclude( x => x.DataSet )
                .Include( x => x.ShadowTable )
                .Where( x => x.LeftField.EtlTableId == message.DataSetId || x.RightField.EtlTableId == message.DataSetId ).ToListAsync( cToken );
            List<ModelRelationshipShadowPreview> relationshipsPreview    = await _db.ModelRelationshipsShadowPreview
                .Include( x => x.LeftField ).ThenInclude( x => x.DataSet )
                .Include( x => x.RightField ).ThenInclude( x => x.DataSet )
                .Where( x => x.LeftField.EtlTableId == message.DataSetId || x.RightField.EtlTableId == message.DataSetId ).ToListAsync( cToken );

            if ( ( relationshipsShadow != null && relationshipsShadow.Count > 0 ) || ( relationshipsPreview != null && relationshipsPreview.Count > 0 ) )
            {
                // The loaded data set is this message's, so every matching shadow row is rebuilt
                // and only previews also need their other side checked.
                await this.RecreateShadowTablesAsync( relationshipsShadow, messageOfReason, cToken );
                
                IEnumerable<ModelRelationshipShadowPreview>  relationshipsPreviewToConvert   = await this.GetRelationshipsPreviewToConvertAsync( relationshipsPreview, message.DataSetId, cToken );
                
                await this.ConvertToShadowAsync( relationshipsPreviewToConvert, messageOfReason, cToken );
                
                await _db.SaveChangesAsync( cToken );
            }
        }
    }

    /// <summary>
    /// Same reconciliation as the load-completed handler, except that the loaded data set's columns
    /// are taken from the temp table named in the message. The id is recorded even when no
    /// relationship matched, so the following Completed message for that data set is always skipped
    /// once.
    /// </summary>
    public async Task HandleSpecificMessageAsync( DataSetLoadedInTempMessage message, CancellationToken cToken = default )
    {
        string messageOfReason  = $"data set with id {message.DataSetId} loaded in temp table {message.TableName} from {message.DatabaseName}";
        
        List<ModelRelationshipShadow>        relationshipsShadow     = await this._db.ModelRelationshipsShadow
            .Include( x => x.LeftField )
            .Include( x => x.RightField )
            .Include( x => x.ShadowTable )
            .Where( x => x.LeftField.EtlTableId == message.DataSetId || x.RightField.EtlTableId == message.DataSetId ).ToListAsync( cToken );
        List<ModelRelationshipShadowPreview> relationshipsPreview    = await _db.ModelRelationshipsShadowPreview
            .Include( x => x.LeftField )
            .Include( x => x.RightField )
            .Where( x => x.LeftField.EtlTableId == message.DataSetId || x.RightField.EtlTableId == message.DataSetId ).ToListAsync( cToken );

        if ( ( relationshipsShadow != null && relationshipsShadow.Count > 0 ) || ( relationshipsPreview != null && relationshipsPreview.Count > 0 ) )
        {
            // These overloads read the loaded side's columns from message.DatabaseName and
            // message.TableName.
            await this.RecreateShadowTablesAsync( relationshipsShadow, message.DataSetId, message.DatabaseName, message.TableName, messageOfReason, cToken );
            
            IEnumerable<ModelRelationshipShadowPreview>  relationshipsPreviewToConvert   = await this.GetRelationshipsPreviewToConvertAsync( relationshipsPreview, message.DataSetId, cToken );
                
            await this.ConvertToShadowAsync( relationshipsPreviewToConvert, message.DataSetId, message.DatabaseName, message.TableName, messageOfReason, cToken );
        }
        
        this._processedDataSetsLoadedInTemp.Add( message.DataSetId );
    }

    /// <summary>
    /// Like the two-field overload, but the loaded data set's side of each relationship is
    /// described by columns in the given database and table, using
    /// GetParamsForShadowTableCreationAsync.
    /// </summary>
    private async Task RecreateShadowTablesAsync( IEnumerable<ModelRelationshipShadow> relationshipsShadow, int dataSetId, string databaseName, string tableName, string reasonForRecreation, CancellationToken cToken = default )
    {
        foreach ( var relationshipShadow in relationshipsShadow )
        {
            (ColumnInfoForShadowTable leftColumn, int leftDataSetId, ColumnInfoForShadowTable rightColumn, int  rightDataSetId)    = await this.GetParamsForShadowTableCreationAsync( relationshipShadow, dataSetId, databaseName, tableName, cToken );
            ModelRelationshipShadow relationshipShadowToUpdate                                                                      = relationshipShadow;
            ShadowTableInfo              shadowTable                                                                                = await this._storable.CreateModelRelationshipShadowTableInfoAsync( leftColumn, leftDataSetId, rightColumn, rightDataSetId, relationshipShadow.ApplicationId, cToken );
            relationshipShadowToUpdate.ShadowTable = shadowTable;
            this.AddLogForCreatedShadowTable( relationshipShadow.ShadowTable, reasonForRecreation );
            this._db.ModelRelationshipsShadow.Update( relationshipShadow );
        }
    }

    /// <summary>
    /// Decides which field belongs to dataSetId. If it is not the left field, the right one is
    /// taken without a further check. The field that matches always comes back first as leftColumn,
    /// whatever its original side. For example, with Left in data set 7, Right in data set 3 and
    /// dataSetId 3, leftColumn is built from the right field with the temp database and table,
    /// leftDataSetId is 3 and rightDataSetId is 7.
    /// </summary>
    private async Task<(ColumnInfoForShadowTable leftColumn, int leftDataSetId, ColumnInfoForShadowTable rightColumn, int rightDataSetId)> GetParamsForShadowTableCreationAsync( ModelRelationshipBase relationship, int dataSetId, string databaseName, string tableName, CancellationToken cToken = default )
    {
        ZaldeTec.Database.Entities.DataSetField     overrideField;
        ZaldeTec.Database.Entities.DataSetField     otherField;
        if ( relationship.LeftField.EtlTableId == dataSetId )
        {
            overrideField   = relationship.LeftField;
            otherField      = relationship.RightField;
        }
        else
        {
            overrideField   = relationship.RightField;
            otherField      = relationship.LeftField;
        }

        ColumnInfoForShadowTable leftColumn         = await this._storable.CreateColumnInfoByDataSetFieldAsync( overrideField, databaseName, tableName, cToken ); 
        int leftDataSetId   = overrideField.EtlTableId;
        
        
        // The other side is described without a database or table name.
        ColumnInfoForShadowTable rightColumn        = await this._storable.CreateColumnInfoByDataSetFieldAsync( otherField, null, null, cToken );
        int rightDataSetId  = otherField.EtlTableId;

        return (leftColumn, leftDataSetId, rightColumn, rightDataSetId);
    }

    /// <summary>
    /// Promotes previews in the same way as the two-field overload, but builds the shadow table
    /// from columns in the given temp table.
    /// </summary>
    private async Task ConvertToShadowAsync( IEnumerable<ModelRelationshipShadowPreview> relationshipsPreview, int dataSetId, string databaseName, string tableName, string reasonForConvert, CancellationToken cToken = default )
    {
        foreach ( var relationshipPreview in relationshipsPreview )
        {
            (ColumnInfoForShadowTable leftColumn, int leftDataSetId, ColumnInfoForShadowTable rightColumn, int  rightDataSetId)    = await this.GetParamsForShadowTableCreationAsync( relationshipPreview, dataSetId, databaseName, tableName, cToken );

            ModelRelationshipShadow relationshipShadow  = new ModelRelationshipShadow
            {
                Id                  = relationshipPreview.Id,
                ApplicationId       = relationshipPreview.ApplicationId,
                LeftFieldId         = relationshipPreview.LeftFieldId,
                RightFieldId        = relationshipPreview.RightFieldId,
                ShadowTable         = await this._storable.CreateModelRelationshipShadowTableInfoAsync( leftColumn, leftDataSetId, rightColumn, rightDataSetId, relationshipPreview.ApplicationId, cToken )
            };
            
            this.AddLogForCreatedShadowTable( relationshipShadow.ShadowTable, reasonForConvert );

            this._db.ModelRelationshipsShadowPreview.Remove( relationshipPreview );
            this._db.ModelRelationshipsShadow.Add( relationshipShadow );
        }
    }

    /// <summary>
    /// Reconciles the relationships of the copy, found by DuplicatedApplicationId, against the
    /// current load state of their data sets, then saves.
    /// </summary>
    public async Task HandleSpecificMessageAsync( DuplicatedApplicationMessage message, CancellationToken cToken = default )
    {
        string      messageOfReason         = $"duplicated application with id {message.OriginalApplicationId} to application with id {message.DuplicatedApplicationId}";
        
        List<ModelRelationshipShadow>        relationshipsShadow     = await this._db.ModelRelationshipsShadow
            .Include( x => x.LeftField )
            .Include( x => x.RightField )
            .Where( x => x.ApplicationId == message.DuplicatedApplicationId ).ToListAsync( cToken );
        List<ModelRelationshipShadowPreview> relationshipsPreview    = await _db.ModelRelationshipsShadowPreview
            .Include( x => x.LeftField )
            .Include( x => x.RightField )
            .Where( x => x.ApplicationId == message.DuplicatedApplicationId ).ToListAsync( cToken );
        
        await ActualizeRelationshipsAsync( relationshipsShadow, relationshipsPreview, messageOfReason, cToken );
        
        await _db.SaveChangesAsync( cToken );
    }

    /// <summary>
    /// Collects every data set id on either side of the given rows and checks each one's load
    /// state. Shadow rows with both sides loaded are rebuilt, the other shadow rows are demoted,
    /// and previews with both sides loaded are promoted. Previews with any side not loaded are left
    /// as they are. For example, with loaded sets {1,2}, shadow 1–2 is rebuilt, shadow 2–3 is
    /// demoted and preview 1–3 stays a preview. The fields of every row must be loaded.
    /// </summary>
    public async Task ActualizeRelationshipsAsync( IEnumerable<ModelRelationshipShadow> relationshipsShadow, IEnumerable<ModelRelationshipShadowPreview> relationshipsPreview, string reasonForActualize, CancellationToken cToken = default )
    {
        if ( relationshipsShadow.Any() || relationshipsPreview.Any() )
        {
            // Union removes repeated ids, so each data set appears once in the loop below.
            IEnumerable<int> datasetIds = relationshipsShadow.Select( x => x.LeftField.EtlTableId )
                .Union( relationshipsShadow.Select( x => x.RightField.EtlTableId ) )
                .Union( relationshipsPreview.Select( x => x.LeftField.EtlTableId ) )
                .Union( relationshipsPreview.Select( x => x.RightField.EtlTableId ) );
            
            var         loadedDataSetIds        = new List<int>();
            var         notLoadedDataSetIds     = new List<int>();
            
            foreach ( var dataSetId in datasetIds )
            {
                if ( !loadedDataSetIds.Contains( dataSetId ) || !notLoadedDataSetIds.Contains( dataSetId ) )
                {
                    if ( await this._storable.CheckDataSetLoadedAsync( dataSetId, false, false, cToken ) )
                    {
                        loadedDataSetIds.Add( dataSetId );
                    }
                    else
                    {
                        notLoadedDataSetIds.Add( dataSetId );
                    }
                }
            }

            // These queries are lazy and run only when the helpers below enumerate them, by which
            // time both id lists are complete.
            IEnumerable<ModelRelationshipShadow> relationshipsShadowToRecreate = relationshipsShadow.Where( x => loadedDataSetIds.Contains( x.LeftField.EtlTableId ) && loadedDataSetIds.Contains( x.RightField.EtlTableId ) );
            // These are the shadow rows that have at least one side not loaded.
            IEnumerable<ModelRelationshipShadow> relationshipsShadowToConvert  = relationshipsShadow.Except( relationshipsShadowToRecreate );

            IEnumerable<ModelRelationshipShadowPreview> relationshipsPreviewToConvert = relationshipsPreview.Where( x => loadedDataSetIds.Contains( x.LeftField.EtlTableId ) && loadedDataSetIds.Contains( x.RightField.EtlTableId ) );
            
            // Demotion runs before the rebuild and the promotion, and all three only stage changes
            // on _db.
            this.ConvertToPreview( relationshipsShadowToConvert );
            
            await this.RecreateShadowTablesAsync( relationshipsShadowToRecreate, reasonForActualize, cToken );
            await this.ConvertToShadowAsync( relationshipsPreviewToConvert, reasonForActualize, cToken );
        }
    }

    /// <summary>
    /// Unlike the duplicate handler, rows are matched through the application's ExternalId against
    /// ImportedApplicationId. They are reconciled the same way and then saved.
    /// </summary>
    public async Task HandleSpecificMessageAsync( ImportedApplicationMessage message, CancellationToken cToken = default )
    {
        string      messageOfReason         = $"imported application with original id {message.OriginalApplicationId} to application with id {message.ImportedApplicationId}";
        
        List<ModelRelationshipShadow>        relationshipsShadow     = await this._db.ModelRelationshipsShadow
            .Include( x => x.LeftField )
            .Include( x => x.RightField )
            .Where( x => x.Application.ExternalId == message.ImportedApplicationId ).ToListAsync( cToken );
        List<ModelRelationshipShadowPreview> relationshipsPreview    = await _db.ModelRelationshipsShadowPreview
            .Include( x => x.LeftField )
            .Include( x => x.RightField )
            .Where( x => x.Application.ExternalId == message.ImportedApplicationId ).ToListAsync( cToken );
        
        await ActualizeRelationshipsAsync( relationshipsShadow, relationshipsPreview, messageOfReason, cToken );
        
        await _db.SaveChangesAsync( cToken );
    }
}
