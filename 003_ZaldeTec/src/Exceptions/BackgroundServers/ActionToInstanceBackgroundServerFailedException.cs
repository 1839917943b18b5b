/*
 * Business exception for a failed action on a background-server instance; every constructor
 * records the instance prefix, optionally with a message and an inner exception.
 */
using System;
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.BackgroundServers;

public class ActionToInstanceBackgroundServerFailedException : BusinessException
{
	/// <summary>
	/// Public and readonly, set once by each constructor, so a catch block can read the prefix
	/// given at throw time.
	/// </summary>
	public readonly string InstancePrefix;

	public ActionToInstanceBackgroundServerFailedException(string instancePrefix)
	{
		InstancePrefix = instancePrefix;
	}

	public ActionToInstanceBackgroundServerFailedException(string message, string instancePrefix)
		: base(message)
	{
		InstancePrefix = instancePrefix;
	}

	public ActionToInstanceBackgroundServerFailedException(string message, Exception inner, string instancePrefix)
		: base(message, inner)
	{
		InstancePrefix = instancePrefix;
	}
}
