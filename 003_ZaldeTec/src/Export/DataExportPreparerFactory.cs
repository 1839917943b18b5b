using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Export.DataExportPreparers;
using ZaldeTec.Export.Interfaces;

namespace ZaldeTec.Export;

public class DataExportPreparerFactory : IDataExportPreparerFactory
{
    public IDataExportPreparer Create(GraphType graphType)
    {
        // Any graph type not listed falls back to the generic DataExportPreparer (the box plot's
        // categories and values are what it reads), and a new preparer is built on every call.
        return graphType switch
               {
                   GraphType.bubble       => new BubbleDataExportPreparer(),
                   GraphType.waterfall    => new WaterfallDataExportPreparer(),
                   GraphType.table        => new TableDataExportPreparer(),
                   GraphType.pivot_table   => new PivotTableDataExportPreparer(),
                   GraphType.gauge        => new GaugeDataExportPreparer(),
                   GraphType.combo        => new ComboDataExportPreparer(),
                   GraphType.heatmap => new HeatMapDataExportPreparer(),

                   _ => new DataExportPreparer(),
               };
    }
}
