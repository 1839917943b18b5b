/*
 * Record carrying a data set id with the database and table names.
 */
using ZaldeTec.Core.Interfaces.Common;

namespace ZaldeTec.Mediators.Messages;

public sealed record DataSetLoadedInTempMessage(int DataSetId,
    string DatabaseName, string TableName) : IMessage;
