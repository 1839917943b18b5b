/*
 * Reports that a database field value could not be serialized into a destination type. The
 * field-based constructors build the message from index, type name and destination type. For
 * example, index 3, "jsonb" and typeof(string) give "... db type 'jsonb' to the System.String at
 * field index 3". The three-argument form passes a null inner exception. The message-only
 * constructors leave FieldIndex at 0 and FieldDataTypeName null.
 */
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete;

/// <inheritdoc />
public sealed class DbSerializationException : BusinessException
{
    /// <inheritdoc />
    public int FieldIndex { get; }

    /// <inheritdoc />
    public string FieldDataTypeName { get; }

    /// <inheritdoc />
    public DbSerializationException(int fieldIndex, string fieldDataTypeName, Type destinationType, Exception? innerException)
        : this($"Cannot resolve serializing of db type '{fieldDataTypeName}' to the {destinationType} at field index {fieldIndex}", innerException!)
    {
        FieldIndex = fieldIndex;
        FieldDataTypeName = fieldDataTypeName;
    }

    /// <inheritdoc />
    public DbSerializationException(int fieldIndex, string fieldDataTypeName, Type destinationType)
        : this(fieldIndex, fieldDataTypeName, destinationType, innerException: null)
    { }

    /// <inheritdoc />
    public DbSerializationException(string message) : base(message) { }
    
    /// <inheritdoc />
    public DbSerializationException(string message, Exception inner) : base(message, inner) { }
}
