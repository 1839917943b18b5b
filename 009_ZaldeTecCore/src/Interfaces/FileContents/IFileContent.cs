namespace ZaldeTec.Core.Interfaces.FileContents;

/// <summary>
/// Both members promise non-null, non-empty values, so consumers can read them without null or
/// empty checks. Implementations must not be built without them.
/// </summary>
public interface IFileContent
{
    /// <summary>
    /// <para>Массив байтов.</para>
    /// <para>
    /// Тип содержимого данного свойства описывается свойством <see cref="ContentType"/>.
    /// <br />
    /// Не может быть <see langword="null"/> или пустым.
    /// </para>
    /// </summary>
    /// <returns>Не может быть равен <see langword="null"/> или пустым.</returns>
    byte[] Content { get; }

    /// <summary>
    /// <para>Тип содержимого массива байтов.</para>
    /// <para>
    /// Дополнителью описывает <see cref="Content"/>.
    /// <br />
    /// Не может быть <see langword="null"/> или пустым.
    /// </para>
    /// </summary>
    /// <returns>Не может быть равен <see langword="null"/> или пустым.</returns>
    string ContentType { get; }
}
