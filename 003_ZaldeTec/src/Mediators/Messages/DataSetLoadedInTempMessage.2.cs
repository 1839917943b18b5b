/*
 * Declares a message carrying a data set id with a database and table name.
 */
using ZaldeTec.Core.Interfaces.Common;
using ZaldeTec.Models.Enums;

namespace ZaldeTec.Mediators.Messages;

public sealed record DataSetLoadedInTempMessage(int DataSetId, string DatabaseName, string TableName) : IMessage;
