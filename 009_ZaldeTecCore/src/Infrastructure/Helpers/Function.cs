/*
 * Describes one function type. Id is the enum's integer value, and ToString returns the enum name
 * upper-cased once in the constructor, so a member named Sum would print as SUM.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;

namespace ZaldeTec.Core.Infrastructure.Helpers;

public sealed class Function
{
    /// <summary>
    /// FunctionType int.<br />
    /// [ru]Id типа функции.[/ru]
    /// </summary>
    public int Id => (int)FunctionType;

    public FunctionType FunctionType { get; private set; }
    public string FunctionTypeString { get; private set; }
    public DataSetFieldDataType[] ApplicableTo { get; init; }
    public List<DataBaseSupport> DataBaseSupport { get; set; }
    public string Descriptions { get; set; }
    public string Syntax { get; set; }
    public bool WithBrackets { get; set; }

    public override string ToString() => FunctionTypeString;

    public Function(FunctionType functionType)
    {
        FunctionType = functionType;
        FunctionTypeString = functionType.ToString().ToUpper();
        // Every new instance starts out supported by all databases until the list is replaced.
        DataBaseSupport = [Enums.Function.DataBaseSupport.All];
    }
}
