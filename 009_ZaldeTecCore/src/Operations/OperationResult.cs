namespace ZaldeTec.Core.Operations
{
    /// <summary>
    /// Outcome without a payload. As a readonly struct, default(OperationResult) has the enum's
    /// zero status and null message and exception.
    /// </summary>
    public readonly struct OperationResult : IOperationResult
    {
        public StatusOperation Status { get; }
        public string Message { get; }
        public Exception Exception { get; }
        /// <summary>
        /// Declared on the struct so callers can read it without casting to the interface, where
        /// the default member would box the struct.
        /// </summary>
        public bool IsSuccess => Status == StatusOperation.Success;


        /// <summary>
        /// Sets every field first, so the chained constructors below only need to overwrite the one
        /// they add.
        /// </summary>
        private OperationResult(StatusOperation status)
        {
            Message = default;
            Exception = default;
            Status = status;
        }

        /// <summary>
        /// Runs the status constructor first, then sets the message, so Exception stays null.
        /// </summary>
        private OperationResult(StatusOperation status, string message) : this(status)
        {
            Message = message;
        }


        /// <summary>
        /// An exception always means Exception status, whatever the caller meant.
        /// </summary>
        private OperationResult(Exception exception) : this(StatusOperation.Exception)
        {
            Exception = exception;
        }


        /// <summary>
        /// General form used when status, exception and message must be combined. The optional
        /// arguments default to null.
        /// </summary>
        internal OperationResult(StatusOperation status, Exception exception = null, string message = null)
        {
            Status = status;
            Exception = exception;
            Message = message;
        }


        /// <summary>
        /// Success carrying text only; use the generic overloads to return a value.
        /// </summary>
        public static OperationResult Success(string message) => new OperationResult(StatusOperation.Success, message);

        
        /// <summary>
        /// Returns the generic result type, so the value stays typed for the caller.
        /// </summary>
        public static OperationResult<T> Success<T>(T value) => new OperationResult<T>(value);


        public static OperationResult Success() => new OperationResult(StatusOperation.Success);


        /// <summary>
        /// Cria um retorno de sucesso na operação e também um retorno personalizado para devolver outros dados
        /// </summary>
        /// <param name="result">Resultado da opereação chamada</param>
        /// <param name="resultMessage">Retorno do processo</param>
        /// <typeparam name="T">Tipo do objeto de resultado</typeparam>
        public static OperationResult<T> Success<T>(T result, string resultMessage) =>
            new OperationResult<T>(result, resultMessage);


        /// <summary>
        /// Retorna que não encontrou nenhum dado na operação
        /// </summary>
        /// <param name="message">Mensagem de retorno</param>
        public static OperationResult NotFound(string message) =>
            new OperationResult(StatusOperation.NotFound, message);

        /// <summary>
        /// Retorna que não encontrou nenhum dado na operação
        /// </summary>
        /// <param name="message">Mensagem de retorno</param>
        public static OperationResult<T> NotFound<T>(string message) =>
            new OperationResult<T>(StatusOperation.NotFound, message);

        /// <summary>
        /// No message or exception, so both are null.
        /// </summary>
        public static OperationResult NotFound() => new OperationResult(StatusOperation.NotFound);


        /// <summary>
        /// The Exception argument selects the internal constructor, so Status stays NotFound rather
        /// than Exception.
        /// </summary>
        public static OperationResult NotFound(Exception exception) =>
            new OperationResult(StatusOperation.NotFound, exception);

        /// <summary>
        /// Informa que não encontrou nenhum dado na operação
        /// </summary>
        /// <param name="result">Resultado da operação</param>
        public static OperationResult<T> NotFound<T>(T result = default) =>
            new OperationResult<T>(StatusOperation.NotFound, result);


        /// <summary>
        /// Informa que não encontrou nenhum dado na operação
        /// </summary>
        /// <param name="exception">Exceção lançada</param>
        /// <param name="result">Resultado da operação</param>
        public static OperationResult<T> NotFound<T>(Exception exception, T result = default) =>
            new OperationResult<T>(StatusOperation.NotFound, exception, result);


        /// <summary>
        /// Retorna que a operação não tem acesso ao objeto chamado
        /// </summary>
        /// <param name="message">Mensagem de retorno</param>
        public static OperationResult<T> AccessDenied<T>(string message) =>
            new OperationResult<T>(StatusOperation.AccessDenied, message);


        /// <summary>
        /// Retorna que a operação não foi bem sucedida por falta de acesso
        /// </summary>
        public static OperationResult AccessDenied() => new OperationResult(StatusOperation.AccessDenied);


        /// <summary>
        /// Retorna que a operação não foi bem sucedida por falta de acesso
        /// </summary>
        /// <param name="exception">Exceção retornada</param>
        public static OperationResult AccessDenied(Exception exception) =>
            new OperationResult(StatusOperation.AccessDenied, exception);


        /// <summary>
        /// Retorna que a operação não foi bem sucedida por falta de acesso
        /// </summary>
        /// <param name="result">Resultado da operação</param>
        public static OperationResult<T> AccessDenied<T>(T result = default) =>
            new OperationResult<T>(StatusOperation.AccessDenied, result);


        /// <summary>
        /// Retorna que a operação não foi bem sucedida por falta de acesso
        /// </summary>
        /// <param name="exception">Exceção que ocorreu</param>
        /// <param name="result">Resultado da operação</param>
        public static OperationResult<T> AccessDenied<T>(Exception exception, T result = default) =>
            new OperationResult<T>(StatusOperation.AccessDenied, exception, result);


        /// <summary>
        /// Retorna que a operação não rodou por alguma exceção dentro do fluxo
        /// </summary>
        /// <param name="exception">A exceção que ocorreu durante a operação</param>
        public static OperationResult Error(Exception exception) => new OperationResult(exception);
        /// <summary>
        /// Exception status with only a message. The Exception property stays null, so callers must
        /// not assume it is set.
        /// </summary>
        public static OperationResult<T> Error<T>(string message) => new OperationResult<T>(StatusOperation.Exception, message);

        /// <summary>
        /// Retorna que a operação não rodou por alguma exceção dentro do fluxo
        /// </summary>
        /// <param name="exception">A exceção que ocorreu durante a operação</param>
        public static OperationResult<T> Error<T>(Exception exception) => new OperationResult<T>(exception);

        /// <summary>
        /// Retorna que a operação não rodou por alguma exceção dentro do fluxo
        /// </summary>
        /// <param name="message">Mensagem de retorno sobre o erro que ocorreu</param>
        /// <param name="exception">A exceção que ocorreu durante a operação</param>
        public static OperationResult<T> Error<T>(string message, Exception exception) => new OperationResult<T>(message, exception);

        /// <summary>
        /// Retorna que a operação foi abortada por uma decisão do desenvolvedor, não amarrada a alguma exceção
        /// </summary>
        public static OperationResult Abort() => new OperationResult(StatusOperation.Aborted);


        /// <summary>
        /// Retorna que a operação foi abortada por uma decisão do desenvolvedor, não amarrada a alguma exceção
        /// </summary>
        /// <param name="result">Resultado da operação</param>
        public static OperationResult<T> Abort<T>(T result = default) =>
            new OperationResult<T>(StatusOperation.Aborted, result);


        /// <summary>
        /// Informar que teve um conflito na operação 
        /// </summary>
        /// <param name="result">Objeto que causou o conflito</param>
        /// <typeparam name="T">Tipo do objeto</typeparam>
        public static OperationResult<T> Conflict<T>(T result = default) =>
            new OperationResult<T>(StatusOperation.Conflict, result);
        
        /// <summary>
        /// Lets a method returning OperationResult return an exception directly. The status becomes
        /// Exception.
        /// </summary>
        public static implicit operator OperationResult(Exception exception) => new OperationResult(exception);
    }
}
