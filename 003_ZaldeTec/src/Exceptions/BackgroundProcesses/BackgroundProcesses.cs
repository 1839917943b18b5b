using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundProcesses;

/// <summary>
/// Исключение сигнализирующее что задачу не получается запустить
/// </summary>
public class UnableStartJobException : BusinessException
{
    /// <summary>
    /// These job exceptions live in ZaldeTec.Exceptions.BackgroundProcesses. The process-result
    /// exceptions use the singular BackgroundProcess namespace, so the using directive must match
    /// the type.
    /// </summary>
    public UnableStartJobException()
    {
    }

    /// <summary>
    /// No type here implements ILocalizable, so no localization key is attached and only the
    /// message text is carried.
    /// </summary>
    public UnableStartJobException(string message)
        : base(message)
    {
    }

    public UnableStartJobException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Исключение сигнализирующее что задача в неподходящем статусе
/// </summary>
public class UnsuitableStatusJobException : BusinessException
{
    /// <summary>
    /// No status value is stored on the exception, so the actual or expected status has to travel
    /// in the message.
    /// </summary>
    public UnsuitableStatusJobException()
    {
    }

    public UnsuitableStatusJobException(string message)
        : base(message)
    {
    }

    public UnsuitableStatusJobException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Исключение при некорректном обновлении статуса процесса 
/// </summary>
public class UpdateOperationException : BusinessException
{
    public UpdateOperationException()
    {
    }

    public UpdateOperationException(string message)
        : base(message)
    {
    }

    public UpdateOperationException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Исключение если попытались отменить job которая не нужно отменять
/// </summary>
public class RejectOperationException : BusinessException
{
    /// <summary>
    /// Like the other job exceptions, it holds no job identifier, so include the identifier in the
    /// message when it is known.
    /// </summary>
    public RejectOperationException()
    {
    }

    public RejectOperationException(string message)
        : base(message)
    {
    }

    public RejectOperationException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Исключение если job не является задачей от artefacts
/// </summary>
public class TiedJobException : BusinessException
{
    public TiedJobException()
    {
    }

    public TiedJobException(string message)
        : base(message)
    {
    }

    public TiedJobException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Исключение при запросе несуществующей информации о Artefact
/// </summary>
public class NotExistArtefactInfoException : BusinessException
{
    public NotExistArtefactInfoException()
    {
    }

    public NotExistArtefactInfoException(string message)
        : base(message)
    {
    }

    public NotExistArtefactInfoException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Исключение сигнализирующее что работа не находится в состоянии неуспешного выполнения (в статусе Failed)
/// </summary>
public class JobIsNotFailedException : BusinessException
{
    public JobIsNotFailedException()
    {
    }

    public JobIsNotFailedException(string message)
        : base(message)
    {
    }

    public JobIsNotFailedException(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Исключение сигнализирующее, что была получена неизвестная операция фонового процесса
/// </summary>
public class UnknownBackgroundProcessOperation : BusinessException
{
    /// <summary>
    /// This type has no Exception suffix in its name, so searches by that suffix miss it.
    /// </summary>
    public UnknownBackgroundProcessOperation()
    {
    }

    public UnknownBackgroundProcessOperation(string message)
        : base(message)
    {
    }

    public UnknownBackgroundProcessOperation(string message, Exception inner)
        : base(message, inner)
    {
    }
}

/// <summary>
/// Исключение сигнализирующее, что был получен неизвестный тип процесса
/// </summary>
public class UnknownProcessTypeException : BusinessException
{
    public UnknownProcessTypeException()
    {
    }

    public UnknownProcessTypeException(string message)
        : base(message)
    {
    }

    public UnknownProcessTypeException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
