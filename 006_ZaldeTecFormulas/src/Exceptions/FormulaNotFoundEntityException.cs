namespace ZaldeTec.Formulas.Exceptions;

public sealed class FormulaNotFoundEntityException : BaseFormulaException
{
    /// <summary>
    /// Identifies the missing entity by name together with its database.
    /// </summary>
    public (string Name, string Database) Entity { get; private set; }

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="message">Некое описание ошибки на основании которого выводиться главный текст ошибки</param>
    /// <param name="entity">Сущность источника</param>
    public FormulaNotFoundEntityException(string message, (string Name, string Database) entity) : base(message,
        new List<string>())
    {
        Entity = entity;
    }

    public FormulaNotFoundEntityException((string Name, string Database) entity) : this("Not found entity in external source", entity)
    {
    }
}
