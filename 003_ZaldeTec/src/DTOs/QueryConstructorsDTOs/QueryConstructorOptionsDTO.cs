/*
 * Optional query-constructor switches: an SQL-code filter and a grouping flag that stays off
 * unless set.
 */
using ZaldeTec.SerializationTypes.QueryConstruction;

namespace ZaldeTec.DTOs.QueryConstructorsDTOs;

public sealed record QueryConstructorOptionsDTO
{
	public FilterBySqlCode? FilterBySqlCode { get; init; }
	public bool DisableGroupingInDimensionQuery { get; init; } = false;
}
