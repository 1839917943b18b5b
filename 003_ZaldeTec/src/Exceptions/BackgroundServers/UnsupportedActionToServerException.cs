/*
 * Business exception for an action a background server does not support; its three constructors
 * forward any message and inner exception to BusinessException.
 */
using System;
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundServers;

public class UnsupportedActionToServerException : BusinessException
{
	public UnsupportedActionToServerException()
	{
	}

	public UnsupportedActionToServerException(string message)
		: base(message)
	{
	}

	public UnsupportedActionToServerException(string message, Exception inner)
		: base(message, inner)
	{
	}
}
