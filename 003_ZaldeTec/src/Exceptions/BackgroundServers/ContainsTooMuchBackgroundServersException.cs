/*
 * Business exception about too many background servers; every constructor stores the given server
 * count alongside the optional message and inner exception.
 */
using System;
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundServers;

public class ContainsTooMuchBackgroundServersException : BusinessException
{
	/// <summary>
	/// Public and readonly, so a handler can read the count without parsing the message.
	/// </summary>
	public readonly int CountServers;

	public ContainsTooMuchBackgroundServersException(int countServers)
	{
		CountServers = countServers;
	}

	public ContainsTooMuchBackgroundServersException(string message, int countServers)
		: base(message)
	{
		CountServers = countServers;
	}

	public ContainsTooMuchBackgroundServersException(string message, Exception inner, int countServers)
		: base(message, inner)
	{
		CountServers = countServers;
	}
}
