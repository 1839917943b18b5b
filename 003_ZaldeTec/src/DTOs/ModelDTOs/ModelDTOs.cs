/*
 * Immutable carriers for model work: a replacement data set description, a validity result with
 * optional state, and the arguments for listing replacement data sets of one application.
 */
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.DataSetDTOs;
using ZaldeTec.Core.Enums.AppModels;
using ZaldeTec.ViewModels.Model;

namespace ZaldeTec.DTOs.ModelDTOs;

using ModelId = int;

public sealed record DataSetForReplace(
    int Id,
    string Name,
    bool IsDirect,
    int DataSourceId,
    IEnumerable<DataSetFieldDto> Fields,
    bool IsSelectPossible
);

public sealed record ModelStateDTO(bool IsValid, ModelState? State = null);

public record struct ParamsForGettingDataSetsForReplace(
    int ApplicationId,
    IQueryPaging? Paging = null,
    IQuerySearchFilter? Search = null)
{
    /// <summary>
    /// Yields the values in declaration order for tuple-style deconstruction; Paging and Search
    /// come out as stored, null when left at their defaults.
    /// </summary>
    public readonly void Deconstruct(
        out int applicationId,
        out IQueryPaging paging,
        out IQuerySearchFilter search)
    {
        applicationId = ApplicationId;
        paging = Paging;
        search = Search;
    }
}
