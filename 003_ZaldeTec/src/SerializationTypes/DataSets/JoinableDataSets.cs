/*
 * Lists a joinable data set by id, name and direct flag, with its fields given as id, column name
 * and column alias.
 */
using ZaldeTec.Core.Enums;

namespace ZaldeTec.SerializationTypes.DataSets;

public sealed class JoinableDataSets
{
    public int Id { get; set; }
    
    public string Name { get; set; }
    
    public bool IsDirect { get; set; }  
    
    public IEnumerable<Fields> Fields { get; set; }
}

public sealed class Fields
{
    public int Id { get; set; }
    
    public string ColumnAlias { get; set; }
    
    public string ColumnName { get; set; }
}
