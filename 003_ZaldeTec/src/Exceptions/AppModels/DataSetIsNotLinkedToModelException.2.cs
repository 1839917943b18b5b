/*
 * Localizable business exception whose base Id holds the data set id while ApplicationId holds the
 * application id; each constructor passes the data set id to the base and stores the application
 * id itself.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

public sealed class DataSetIsNotLinkedToModelException : IdentifiableBusinessEntityException<int>, ILocalizable
{
    public string LocalizationKey => "DataSetIsNotLinkedToModel";

    /// <summary>
    /// Id of the data set
    /// </summary>
    public override int Id => base.Id;

    /// <summary>
    /// Application identifier
    /// </summary>
    public int ApplicationId { get; }

    /// <summary>
    /// Both ids are int, so swapping the data set and application arguments compiles without error.
    /// </summary>
    public DataSetIsNotLinkedToModelException(int dataSetId, int appId)
        : base(dataSetId)
    {
        ApplicationId = appId;
    }

    public DataSetIsNotLinkedToModelException(string message, int dataSetId, int appId)
        : base(message, dataSetId)
    {
        ApplicationId = appId;
    }

    public DataSetIsNotLinkedToModelException(string message, Exception inner, int dataSetId, int appId)
        : base(message, inner, dataSetId)
    {
        ApplicationId = appId;
    }
}
