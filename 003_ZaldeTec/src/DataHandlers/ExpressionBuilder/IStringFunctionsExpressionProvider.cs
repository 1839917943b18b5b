namespace ZaldeTec.DataHandlers.ExpressionBuilder;

/// <summary>
/// Arguments, counts and indexes are all passed as SQL text, not numbers. This lets a column or an
/// expression stand in for any of them.
/// </summary>
internal interface IStringFunctionsExpressionProvider
{
    /// <summary>
    /// Если в каком-то “сложном” (арифметическом, например) выражении все колонки – текст, то БД пытается привести все к числу, что может быть чревато засчет косвенного контроля над путем выполнения. Указание, что вычисление столбца надо приводить к текстовому типу делает обработку выражений прозрачнее
    /// </summary>
    /// <param name="argument"></param>
    /// <param name="needAlias"></param>
    /// <returns></returns>
    public Expr CastToString(string argument, bool needAlias = false);
    /// <summary>
    ///  Uppercase: преобразует строку в верхний регистр.
    /// </summary>
    /// <returns></returns>
    public Expr Uppercase(string argument);
    /// <summary>
    /// Lowercase: преобразует строку в нижний регистр.
    /// </summary>
    public Expr Lowercase(string argument);
    /// <summary>
    /// Left: возвращает указанное количество символов с начала строки.	
    /// </summary>
    Expr Left(string argument, string count);
    /// <summary>
    ///  Right: возвращает указанное количество символов с конца строки
    /// </summary>
    Expr Right(string argument, string count);
    /// <summary>
    /// Substring: если <paramref name="length"/> не равен нулю, возвращает подстроку из <paramref name="argument"/>, начиная с символа номером <paramref name="startIndex"/> и имеющую длину <paramref name="length"/>. В противном случае возвращает подстроку от позиции startIndex до конца
    /// </summary>
    Expr Substring(string argument, string startIndex, string? length = null);
    /// <summary>
    /// All three arguments are SQL text fragments, like the others in this interface.
    /// </summary>
    Expr Replace(string argument, string oldValue, string newValue);
    Expr Length(string argument) ;
    /// <summary>
    /// params accepts any number of values.
    /// </summary>
    Expr Concat(params string[] values);
    Expr Reverse(string argument);
    /// <summary>
    /// The searched string comes first and the substring second. Keep that order when adding
    /// engines.
    /// </summary>
    Expr Position(string argument, string subString);
    
    /// <summary>
    /// Метод ToUnicodeString предназначен для преобразования строки, содержащей escape последовательности Unicode, в обычную строку UTF-8, что позволит визуализировать смайлики. 
    /// Посколько <paramref name="argument"/> - строка – нам хочется сделать этот метод применпимым к любому SQL стрингу - есть Clickhouse, где текст с предваряющим '\' неверный и PostgreSQL - где нет, иначе бы оно не парсилось бы в тексте
    /// Пример для PostgreSQL: select  E'\uff6c' -> select E'\uff6c'::text -> 'ｬ'
    /// Пример для Clickhouse: select '\\udce6' -> select '\udd6c'::text -> \ufffd\udd6b\ufffd\udd6b
    /// </summary>
    /// <param name="argument">Строка вида '\uD83D\uDE00 \uD83D\uDE02 \uD83D\uDE03'</param>
    /// <returns>Нормальный текст с пробелами между смайлами: 😀 😂 😃</returns>
    Expr ToUnicodeString(string argument);
    /// <summary>
    /// Преобразует строку <paramref name="input"/> таким образом, чтобы в ней содержались только ASCII символы. Не-ASCII символы, spec symbols заменяются на соответствующие Unicode последовательности
    /// </summary>
    /// <param name="input"></param>
    /// <returns></returns>
    Expr EscapeString(string input);
}
