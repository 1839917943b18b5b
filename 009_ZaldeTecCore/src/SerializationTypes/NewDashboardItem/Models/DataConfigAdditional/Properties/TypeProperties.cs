using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Convertor;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Interface;
using ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.Enums;
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes.NewDashboardItem.Models.DataConfigAdditional.Properties;

/// <summary>
/// Get/sets type of properties
/// </summary>
public sealed record TypeProperties : ITypeProperties
{
	/// <summary>
	/// Initializes a new instance of the TypeProperties class with the specified type and properties.
	/// Use this constructor to create a TypeProperties object for serialization or configuration tasks.
	/// </summary>
	/// <param name="type">The type property to associate with the new instance.</param>
	/// <param name="properties">The properties object containing metadata or configuration for the new instance.</param>
	public TypeProperties(TypePropertiesValue type, AbstractFieldDataConfigItemProperties properties)
	{
		// Parameter names must keep matching Type and Properties. System.Text.Json binds this
		// constructor's parameters to JSON through those properties, so renaming one breaks
		// reading.
		Type = type;
		// This replaces the null! initializer, which only silences the nullable warning. A null
		// argument is stored as given, with no check.
		Properties = properties;
	}

	/// <summary>
	/// Get datasource type
	/// </summary>
	[JsonPropertyName("type")]
	[JsonConverter(typeof(JsonStringEnumConverter))]
	public TypePropertiesValue Type { get; set; }

	/// <summary>
	/// Gets or sets the properties associated with the current type.
	/// </summary>
	[JsonPropertyName("properties")]
	[JsonConverter(typeof(DataConfigItemPropertiesConverter))]
	public AbstractFieldDataConfigItemProperties Properties { get; set; } = null!;
}
