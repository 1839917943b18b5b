/*
 * Holds the outcome of a check as an immutable value. Each of the four static factories calls one
 * private constructor, so Status shows which of Exception or Result, if either, is filled.
 */
namespace ZaldeTec.Core.Operations
{
    public readonly struct CheckOmitOperationResult
    {
        private CheckOmitOperationResult(Exception exception)
        {
            Exception = exception;
            Status = CheckOmitOperationResultStatus.Error;
        }


        /// <summary>
        /// Keeps the list reference itself, so later changes to that list show through Result.
        /// </summary>
        private CheckOmitOperationResult(List<string> result)
        {
            Result = result;
            Status = CheckOmitOperationResultStatus.Success;
        }


        /// <summary>
        /// Used only by Slave and Master, so Exception and Result stay null in those results.
        /// </summary>
        private CheckOmitOperationResult(CheckOmitOperationResultStatus status)
        {
            Status = status;
        }


        public static CheckOmitOperationResult Error(Exception exception) => new CheckOmitOperationResult(exception);
        public static CheckOmitOperationResult Slave() => new CheckOmitOperationResult(CheckOmitOperationResultStatus.Slave);
        public static CheckOmitOperationResult Master() => new CheckOmitOperationResult(CheckOmitOperationResultStatus.Master);
        public static CheckOmitOperationResult Success(List<string> result) => new CheckOmitOperationResult(result);


        public CheckOmitOperationResultStatus Status { get;  }
        public Exception Exception { get;  }
        public List<string> Result { get; }
    }
}
