namespace ZaldeTec.DataHandlers.QueriesCancellation.Interfaces;

public interface ICancellationTokenRegistrator
{
    /// <param name="cToken">Token from request</param>
    /// <returns>Query Group Id</returns>
    Guid RegisterCancellationToken(CancellationToken cToken);

    /// <summary>
    /// True only between registration and the token's cancel callback.
    /// </summary>
    bool IsCancellationTokenRegistered(CancellationToken cToken);
}
