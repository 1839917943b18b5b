/*
 * Response shape listing fields, each with its id and name plus its set's id and name.
 */
namespace ZaldeTec.ViewModels.Etl;

public sealed class GetDataSetFieldsByTypesViewModel
{
    public Field[] Fields { get; set; }
}

public sealed class Field
{
    public int Id { get; set; }

    public string Name { get; set; }

    public int SetId { get; set; }

    public string SetName { get; set; }
}
