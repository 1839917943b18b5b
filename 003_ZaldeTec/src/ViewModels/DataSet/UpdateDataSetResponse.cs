using ZaldeTec.Core.Responses;

namespace ZaldeTec.ViewModels.DataSet;

/// <summary>
/// Adds to the success response a flag telling the client whether the dataset can be loaded after
/// the update.
/// </summary>
public class UpdateDataSetResponse : SuccessResponse
{

    /// <summary>
    /// Response on dataset update
    /// </summary>
    /// <param name="success">message returned on success</param>
    /// <param name="id">dataset id</param>
    /// <param name="canLoad">whether dataset can be loaded after update success</param>
    public UpdateDataSetResponse(string success, int id, bool canLoad) : base(success, id)
    {
        CanLoad = canLoad;
    }
    
    public bool CanLoad { get; }
}
