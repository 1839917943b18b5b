/*
 * Names API operations, mostly one read, create or update action each; values count up from zero
 * in declaration order, so inserting a member shifts every later value.
 */
namespace ZaldeTec.Core.Enums
{
    public enum ApiMethod
    {
        /// <summary>
        /// Being zero, UnSupported is also the default value of an uninitialized ApiMethod.
        /// </summary>
        UnSupported,
        GetDataConfigsQueryResult,
        GetFilterOptions,
        GetModelTablePreview,
        GetJoinablePreview,
        GetDataSetSchemas,
        CheckTransformations,
        PostModelRelationship,
        PutModelRelationship,
        GetModelRelationshipCompatibility,
        GetModelInvalidRelationships,
        GetModelInfo,
        PostCalendar,
        PutCalendar,
        GetFilterOptionsEtl,
        PostExport,
        PostVariable,
        PutVariable,
        PostFormula,
        PutFormula,
        GetDataSetMetaData,
        GetApplicationDataSetsMetaData
    }
}
