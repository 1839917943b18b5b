/*
 * Business error for a dataset that is not linked to a model. It carries two numbers: the dataset
 * id, which is passed to the identifiable base and read back through Id, and the application id,
 * which is kept here.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

/// <summary>
/// Исключение, выбрасываемое, когда датасет не связан с моделью.
/// </summary>
public sealed class DataSetIsNotLinkedToModelException : IdentifiableBusinessEntityException<int>, ILocalizable
{
    /// <summary>
    /// Each of the three constructors sets ApplicationId itself, because the base receives only the
    /// dataset id and an optional message and inner exception.
    /// </summary>
    public DataSetIsNotLinkedToModelException(
        int dataSetId,
        int appId)
        : base(dataSetId)
    {
        ApplicationId = appId;
    }

    public DataSetIsNotLinkedToModelException(
        string message,
        int dataSetId,
        int appId
    )
        : base(message, dataSetId)
    {
        ApplicationId = appId;
    }

    public DataSetIsNotLinkedToModelException(
        string message,
        Exception inner,
        int dataSetId,
        int appId
    )
        : base(message, inner, dataSetId)
    {
        ApplicationId = appId;
    }

    /// <inheritdoc />
    public string LocalizationKey => "DataSetIsNotLinkedToModel";

    /// <inheritdoc />
    public override int Id => base.Id;

    /// <summary>
    /// Id господствующего приложения.
    /// </summary>
    public int ApplicationId { get; }
}
