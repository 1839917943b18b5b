/*
 * Records a parent FunctionType and an array of child FunctionType values. All three constructors
 * assign both; the second adds a message for the base, and the third adds a message and an inner
 * exception.
 */
using ZaldeTec.Core.Enums.Function;
using ZaldeTec.Core.Exceptions;

namespace ZaldeTec.Exceptions.Concrete.Formulas;

public sealed class UnsupportedNestingGardeBexException : BusinessException
{
    public FunctionType ParentFunctionType { get; }
    /// <summary>
    /// The array reference is kept as passed, so later changes by the caller remain visible here,
    /// and a null array is accepted.
    /// </summary>
    public FunctionType[] ChildrenFunctionType { get; }

    /// <summary>
    /// No message reaches the base from this overload.
    /// </summary>
    public UnsupportedNestingGardeBexException(FunctionType parentFunctionType, FunctionType[] childrenFunctionType)
    {
        ParentFunctionType = parentFunctionType;
        ChildrenFunctionType = childrenFunctionType;
    }

    public UnsupportedNestingGardeBexException(FunctionType parentFunctionType, FunctionType[] childrenFunctionType,
        string message) : base(message)
    {
        ParentFunctionType = parentFunctionType;
        ChildrenFunctionType = childrenFunctionType;
    }

    public UnsupportedNestingGardeBexException(FunctionType parentFunctionType, FunctionType[] childrenFunctionType,
        string message, Exception inner) : base(message, inner)
    {
        ParentFunctionType = parentFunctionType;
        ChildrenFunctionType = childrenFunctionType;
    }
}
