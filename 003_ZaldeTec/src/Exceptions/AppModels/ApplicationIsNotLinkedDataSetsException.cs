using ZaldeTec.Core.Exceptions;
using ZaldeTec.Core.Interfaces.Localizers;

namespace ZaldeTec.Exceptions.AppModels;

/// <summary>
/// Исключение, выбрасываемое, когда добавление датасетов в приложение разрешено только через DHW. 
/// </summary>
public sealed class ApplicationIsNotLinkedDataSetsException : IdentifiableBusinessEntityException<int>, ILocalizable
{
    /// <summary>
    /// id is handed to IdentifiableBusinessEntityException&lt;int&gt; and exposed through its Id.
    /// Every constructor requires it, so no overload lacks an identifier.
    /// </summary>
    public ApplicationIsNotLinkedDataSetsException(int id) : base(id) { }

    public ApplicationIsNotLinkedDataSetsException(string message, int id) : base(message, id) { }

    public ApplicationIsNotLinkedDataSetsException(string message, Exception inner, int id) : base(message, inner, id) { }

    /// <inheritdoc />
    public string LocalizationKey => "ApplicationIsNotLinkedDataSets";
}
