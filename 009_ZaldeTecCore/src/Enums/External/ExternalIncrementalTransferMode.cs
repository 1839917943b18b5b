/*
 * Three incremental transfer modes numbered from 1; zero has no named member.
 */
namespace ZaldeTec.Core.Enums.External
{
    public enum ExternalIncrementalTransferMode
    {
        Simple = 1,
        ByField = 2,
        ByFieldAndOffset = 3,
    }
}
