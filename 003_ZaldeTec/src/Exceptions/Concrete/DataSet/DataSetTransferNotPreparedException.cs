using System;
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.DataSet;

/// <summary>
/// Исключение, вызываемое, если задание по загрузке набора уже запущено, но в журнале логов еще нет записи о начале выполнения трансфера.
/// </summary>
public class DataSetTransferNotPreparedException : BusinessException
{
	private static string CreateMessage(int id, string name)
	{
		return $"The task of loading the set with id = {id} ('{name}') has already been started, but " +
		       $"there is no record of the start of the transfer in the log table yet";
	}

	public DataSetTransferNotPreparedException()
	{
	}

	/// <summary>
	/// Builds the message from the set's id and name; the other constructors take a ready message
	/// or none at all.
	/// </summary>
	public DataSetTransferNotPreparedException(int dataSetId, string dataSetName)
		: base(CreateMessage(dataSetId, dataSetName))
	{
	}

	public DataSetTransferNotPreparedException(string message)
		: base(message)
	{
	}

	public DataSetTransferNotPreparedException(string message, Exception inner)
		: base(message, inner)
	{
	}
}
