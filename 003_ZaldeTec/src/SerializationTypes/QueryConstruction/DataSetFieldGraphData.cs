/*
 * Carries one data-set field's column name, alias, field and data types, foreign-key flag, config
 * items and special filters. The constructor starts both lists empty.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.SerializationTypes.DashboardItem;

namespace ZaldeTec.SerializationTypes.QueryConstruction;

public sealed class DataSetFieldGraphData
{
	public DataSetFieldGraphData()
	{
		DataConfigItems = new List<DataConfigItem>();
		SpecialFilters = new List<DataSetFieldSpecialFilterInfo>();
	}

	public int DataSetFieldId { get; set; }

	public FieldType FieldType {  get; set; }

	public DataSetFieldDataType DataType { get; set; }

	public bool IsForeignKey { get; set; }

	public List<DataConfigItem> DataConfigItems { get; set; }

	public string ColumnName { get; set; }

	public string ColumnAlias { get; set; }

	/// <summary>
	/// Link back to a DataSetGraphNode, the type whose Fields list holds entries of this kind.
	/// </summary>
	public DataSetGraphNode ParentNode { get; set; }

	public List<DataSetFieldSpecialFilterInfo> SpecialFilters { get; set; }
}
