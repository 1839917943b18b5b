/*
 * Business exception for a missing background server; its empty, message-only and
 * message-plus-inner-exception constructors pass straight to BusinessException.
 */
using System;
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundServers;

public class NotContainsBackgroundServerException : BusinessException
{
	public NotContainsBackgroundServerException()
	{
	}

	public NotContainsBackgroundServerException(string message)
		: base(message)
	{
	}

	public NotContainsBackgroundServerException(string message, Exception inner)
		: base(message, inner)
	{
	}
}
