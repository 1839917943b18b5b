/*
 * Immutable success-or-failure wrapper. A success holds the value and a null exception; a failure
 * holds the exception and default(T) as its value. The static Result class lets callers write
 * Result.Success(x) with T inferred from x.
 */
using System;

namespace ZALDETEC.ExternalUserImport.DTO
{
    public readonly struct Result<T>
    {
        public bool IsSuccess { get; }
        public bool IsFailure => !IsSuccess;
        public T Value { get; }
        public Exception Exception { get; }

        private Result(bool isSuccess, T value, Exception ex)
        {
            IsSuccess = isSuccess;
            Value = value;
            Exception = ex;
        }

        public static Result<T> Success(T value) => new Result<T>(true, value, null);
        public static Result<T> Failure(Exception ex) => new Result<T>(false, default, ex);

    }

    public static class Result
    {
        public static Result<T> Success<T>(T value) => Result<T>.Success(value);

        public static Result<T> Failure<T>(Exception ex) => Result<T>.Failure(ex);
    }
}
