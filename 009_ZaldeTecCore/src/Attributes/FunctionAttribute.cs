/*
 * Attaches catalogue metadata to the enum fields that describe functions. Each of the four public
 * constructors fills in defaults for what it does not take and forwards to one private
 * constructor. That constructor stores the values, turns the data-types group into a concrete list
 * of types, and works out WithBrackets from the syntax. All properties are read-only once set.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Enums.Function;

namespace ZaldeTec.Core.Attributes;

/// <summary>
/// Describes a <see cref="FunctionType"/> member for the function catalogue: its group, the field
/// data types and databases it applies to, its description and syntax. Read through
/// <c>GetAttribute&lt;FunctionAttribute&gt;()</c>.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public sealed class FunctionAttribute : Attribute
{
    /// <summary>
    /// Passes null for both description and syntax, so WithBrackets is false for attributes built
    /// this way.
    /// </summary>
    public FunctionAttribute(FunctionsGroup functionsGroup, bool isSqlRequest = false)
        : this(functionsGroup, DataSetFieldDataTypesGroup.All, [DataBaseSupport.All], null, null, isSqlRequest)
    {
    }

    public FunctionAttribute(FunctionsGroup functionsGroup, string description, string syntax)
        : this(functionsGroup, DataSetFieldDataTypesGroup.All, [DataBaseSupport.All], description, syntax, false)
    {
    }

    /// <summary>
    /// The only public constructor that narrows the data types; the others use
    /// DataSetFieldDataTypesGroup.All.
    /// </summary>
    public FunctionAttribute(FunctionsGroup functionsGroup, DataSetFieldDataTypesGroup dataTypesGroup,
        string description, string syntax)
        : this(functionsGroup, dataTypesGroup, [DataBaseSupport.All], description, syntax, false)
    {
    }

    /// <summary>
    /// Data types stay All here, while the caller picks the databases; isSqlRequest defaults to
    /// false.
    /// </summary>
    public FunctionAttribute(FunctionsGroup functionsGroup, DataBaseSupport[] dataBaseSupports,
        string description, string syntax, bool isSqlRequest = false)
        : this(functionsGroup, DataSetFieldDataTypesGroup.All, dataBaseSupports, description, syntax, isSqlRequest)
    {
    }

    private FunctionAttribute(FunctionsGroup functionsGroup, DataSetFieldDataTypesGroup dataTypesGroup,
        DataBaseSupport[] dataBaseSupports, string description, string syntax, bool isSqlRequest)
    {
        FunctionsGroup = functionsGroup;
        // Expands the group once, at construction; for example, Numeric gives [Numeric, Decimal].
        ApplicableTo = GetDataTypes(dataTypesGroup);
        DataBaseSupports = dataBaseSupports;
        Descriptions = description;
        Syntax = syntax;
        IsSqlRequest = isSqlRequest;
        // A syntax without brackets (e.g. "INTERVAL number typeInterval") is written without them.
        WithBrackets = syntax?.Contains('(') ?? false;
    }

    public FunctionsGroup FunctionsGroup { get; }

    /// <summary>
    /// Field data types the function accepts; DataBaseSupport.All in <see cref="DataBaseSupports"/>
    /// means every database.
    /// </summary>
    public DataSetFieldDataType[] ApplicableTo { get; }

    public DataBaseSupport[] DataBaseSupports { get; }

    public string Descriptions { get; }

    public string Syntax { get; }

    public bool IsSqlRequest { get; }

    /// <summary>
    /// Derived rather than passed in: "ROUND(x)" gives true, "INTERVAL number typeInterval" gives
    /// false, and a null syntax gives false.
    /// </summary>
    public bool WithBrackets { get; }

    /// <summary>
    /// Any group that is neither Numeric nor NumericAndBoolean, including All, falls to the default
    /// arm and gets all seven types.
    /// </summary>
    private static DataSetFieldDataType[] GetDataTypes(DataSetFieldDataTypesGroup group) => group switch
    {
        DataSetFieldDataTypesGroup.Numeric => [DataSetFieldDataType.Numeric, DataSetFieldDataType.Decimal],
        DataSetFieldDataTypesGroup.NumericAndBoolean =>
            [DataSetFieldDataType.Numeric, DataSetFieldDataType.Decimal, DataSetFieldDataType.Boolean],
        _ =>
        [
            DataSetFieldDataType.String, DataSetFieldDataType.Numeric, DataSetFieldDataType.DateTime,
            DataSetFieldDataType.Date, DataSetFieldDataType.Time, DataSetFieldDataType.Decimal,
            DataSetFieldDataType.Boolean
        ]
    };
}
