namespace ZaldeTec.Formulas.Exceptions;

/// <summary>
/// Message is the main text and ErrorList holds the individual items, such as names that formed a
/// cycle or could not be found.
/// </summary>
public class BaseFormulaException : System.Exception
{
    public List<string> ErrorList { get; private set; }

    /// <summary>
    /// Конструктор
    /// </summary>
    /// <param name="message">Некое описание ошибки на основании которого выводиться главный текст ошибки</param>
    /// <param name="errorList">Набор ошибок</param>
    protected BaseFormulaException(string message, List<string> errorList) : base(message)
    {
        ErrorList = errorList;
    }

    public BaseFormulaException(string message) : this(message, new List<string>())
    {

    }

    public override string ToString()
    {
        // Message and the items are joined with no separator between them, so the first item
        // follows the message on the same line.
        return string.Join("\r\n", new List<string>
        {
            Message + string.Join("\r\n", ErrorList)
        });
    }
}
