/*
 * Produces a section access query as a string from a BuildAccessQueryDto.
 */
using ZaldeTec.DTOs.AccessTableDTOs;

namespace ZaldeTec.QueryBuilders.Interfaces;

public interface ISectionAccessQueryBuilder
{
    string Build(BuildAccessQueryDto buildQueryDto);
}
