/*
 * Business exception for a missing background host; its empty, message-only and
 * message-plus-inner-exception constructors pass straight to BusinessException.
 */
using System;
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundServers;

public class NotContainsBackgroundHostException : BusinessException
{
	public NotContainsBackgroundHostException()
	{
	}

	public NotContainsBackgroundHostException(string message)
		: base(message)
	{
	}

	public NotContainsBackgroundHostException(string message, Exception inner)
		: base(message, inner)
	{
	}
}
