/*
 * Names the API operations. UnSupported is 0, so the default value of the enum is that member.
 */
namespace ZaldeTec.Core.Enums;

public enum ApiMethod
{
    UnSupported = 0,

    /// <summary>
    /// The remaining members are numbered implicitly from 1 in declaration order, so inserting a
    /// member shifts every later value.
    /// </summary>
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

    GetApplicationDataSetsMetaData,

    GetDataSourceSchemas,

    GetDataSourceTables,

    GetDwhDataSourceTables
}
