/*
 * Wraps an operation outcome as either a value or an exception. The private constructor means
 * instances come only from Success or Failure, and the non-generic Result class lets callers have
 * the type argument inferred.
 */
using System;

namespace ZALDETEC.ExternalUserImport.DTO;

public readonly struct Result<T>
{
    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;
    public T? Value { get; }
    public Exception? Exception { get; }

    private Result(bool isSuccess, T? value, Exception? ex)
    {
        IsSuccess = isSuccess;
        Value = value;
        Exception = ex;
    }

    public static Result<T> Success(T value) => new(true, value, null);
    public static Result<T> Failure(Exception ex) => new(false, default, ex);
}

public static class Result
{
    public static Result<T> Success<T>(T value) => Result<T>.Success(value);
    public static Result<T> Failure<T>(Exception ex) => Result<T>.Failure(ex);   
}
