/*
 * Hands back an IDataExportPreparer for a given GraphType; implementations decide which preparer
 * each graph type gets.
 */
using ZaldeTec.Export.DataExportPreparers;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Export.Interfaces;

public interface IDataExportPreparerFactory
{
    IDataExportPreparer Create(GraphType graphType);
}
