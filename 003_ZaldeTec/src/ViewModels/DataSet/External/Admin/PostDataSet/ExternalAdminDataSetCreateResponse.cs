using ZaldeTec.ViewModels.Common.External;

namespace ZaldeTec.ViewModels.DataSet.External.Admin.PostDataSet;

///<summary>
/// Создание набора данных администратором
///</summary>
public sealed record ExternalAdminDataSetCreateResponse : BaseExternalSuccessResponse;
