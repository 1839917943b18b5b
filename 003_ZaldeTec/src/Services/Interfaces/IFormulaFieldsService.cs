namespace ZaldeTec.Services.Interfaces
{
    /// <summary>
    /// Defines methods for processing formula fields and converting formulas between different representations.
    /// </summary>
    public interface IFormulaFieldsService
    {
        /// <summary>
        /// Extracts and returns the display aliases of fields referenced in a formula for a given application context.
        /// </summary>
        /// <param name="inputFormula">The formula string containing field references in the format [ModelName.FieldName].</param>
        /// <param name="appId">The application ID used to resolve field references.</param>
        /// <returns>The formula string with field references replaced by their display aliases.</returns>
        string GetFormulaWithAlias(string inputFormula, int appId);

        /// <summary>
        /// Converts a formula containing field references to one containing field IDs.
        /// </summary>
        /// <param name="inputFormula">The input formula that may contain field references</param>
        /// <param name="appId">The application/dataset ID</param>
        /// <returns>A formula string with field IDs instead of field names</returns>
        string GetFormulaWithIds(string inputFormula, int appId, bool isSqlMode = false, bool recursive = false);

        /// <summary>
        /// Extracts database field IDs from a formula that uses encoded field representations.
        /// </summary>
        /// <param name="inputFormula">The formula expression containing encoded field references (e.g., "[fieldDomain-123]")</param>
        /// <param name="appId">The application ID used to create FieldResolver instances</param>
        /// <returns>An array of distinct integer field IDs corresponding to TaggedFields, or empty array if no valid field references are found</returns>
        int[] GetFieldIdsFromFormula(string inputFormula, int appId);

        /// <summary>
        /// Extracts integer field IDs from a formula string that uses the [TYPE-ID] pattern.
        /// Only fields with valid numeric IDs are returned, excluding variables and parameters.
        /// </summary>
        /// <param name="inputFormula">The formula string to parse (e.g., "[TF-123] + [F-456] * [V-789]")</param>
        /// <param name="appId">The application ID context for resolving field references</param>
        /// <returns>An array of unique integer field IDs extracted from TaggedField references in the formula</returns>
        int[] GetFieldIdsFromFormulaSql(string inputFormula, int appId);

        /// <summary>
        /// Extracts field IDs from a formula that uses the new field format where only TaggedFields ([tafId]) 
        /// are included in the formula text, while EncodedFields and Variables are stored in Formula metadata.
        /// </summary>
        /// <param name="inputFormula">The formula string containing TaggedField references in [taIdX] format</param>
        /// <param name="appId">The application ID</param>
        /// <returns>Array of unique field IDs found in the formula</returns>
        int[] GetAggregationFieldIdsFromFormula(string inputFormula, int appId);
    }
}
