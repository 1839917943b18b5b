/*
 * Adds no members. As a separate record type, it never compares equal to a plain dimension model
 * holding the same values.
 */
namespace ZaldeTec.Repositories.RepositoryModel;

public sealed record DrilledDimensionRepositoryModel : DimensionRepositoryModel
{
}
