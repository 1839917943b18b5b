using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Export.DataExportPreparers;
using ZaldeTec.Export.Interfaces;

namespace ZaldeTec.Export;

public class DataExportPreparerFactory : IDataExportPreparerFactory
{
    public IDataExportPreparer Create(GraphType graphType)
    {
        // Attributes shares the table preparer. Any graph type not listed falls back to the
        // generic DataExportPreparer, and a new preparer is built on every call.
        return graphType switch
               {
                   GraphType.Bubble       => new BubbleDataExportPreparer(),
                   GraphType.Waterfall    => new WaterfallDataExportPreparer(),
                   GraphType.Table        => new TableDataExportPreparer(),
                   GraphType.Attributes   => new TableDataExportPreparer(),
                   GraphType.PivotTable   => new PivotTableDataExportPreparer(),
                   GraphType.Gauge        => new GaugeDataExportPreparer(),
                   GraphType.BoxPlot      => new BoxPlotDataExportPreparer(),
                   GraphType.Combo        => new ComboDataExportPreparer(),
                   GraphType.Heatmapchart => new HeatMapDataExportPreparer(),

                   _ => new DataExportPreparer(),
               };
    }
}
