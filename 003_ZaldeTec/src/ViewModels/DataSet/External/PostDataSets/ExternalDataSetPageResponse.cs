using System.Collections.Generic;
using ZaldeTec.ViewModels.DataSet.External.PostDataSets.ResponseModels;

namespace ZaldeTec.ViewModels.DataSet.External.PostDataSets;

/// <summary>
/// Response data set page
/// </summary>
public sealed record ExternalDataSetPageResponse(int TotalCount, List<ExternalDataSetResponse> Data);
