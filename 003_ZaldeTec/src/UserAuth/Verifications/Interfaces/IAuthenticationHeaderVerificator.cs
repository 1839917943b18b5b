using ZaldeTec.Core.Operations;
using System.Threading;
using System.Threading.Tasks;

namespace ZaldeTec.UserAuth.Verifications.Interfaces;

/// <summary>
/// Данный интерфейс отвечает за конкретую схему аутентификации
/// </summary>
public interface IAuthenticationHeaderVerificator
{
    /// <summary>
    /// Receives the raw header string for the one scheme it handles.
    /// </summary>
    Task<IOperationResult> Verify(string authHeader, CancellationToken cancellationToken = default);
}
