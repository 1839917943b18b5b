/*
 * Sealed not-found exception that can carry a numeric Id, a field name and a formula title, each
 * filled only by the constructor that takes it.
 */
namespace ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;

public sealed class FieldNotFoundException : EvvivioObjectNotFoundException
{
    /// <summary>
    /// Id is 0 for every constructor except the int one, which passes no message to the base.
    /// </summary>
    public int Id { get; }
    public string? NotFoundField { get; }
    public string? FormulaTitle { get; }

    public FieldNotFoundException()
    {
    }

    public FieldNotFoundException(int id)
    {
        Id = id;
    }

    public FieldNotFoundException(string message) : base(message)
    {
    }

    public FieldNotFoundException(string message, string? field) : base(message)
    {
        NotFoundField = field;
    }

    public FieldNotFoundException(string message, Exception inner) : base(message, inner)
    {
    }

    public FieldNotFoundException(string message, string? field, string? formulaTitle) : base(message)
    {
        NotFoundField = field;
        FormulaTitle = formulaTitle;
    }
}
