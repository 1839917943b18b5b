namespace ZaldeTec
{
    /// <summary>
    /// Tables whose indexes the recurring jobs of Startup rebuild: the member name is the table name
    /// passed to <c>IndexesDatabaseService.RebuildIndexesTableAsync</c> (REINDEX TABLE) and the last
    /// part of the job id, e.g. "IndexesDatabaseService.RebuildIndexesTable.EvvivioUserTokens".
    /// </summary>
    public enum IndexName
    {
        AdminAccessRelationships,
        EvvivioUserTokens
    }
}
