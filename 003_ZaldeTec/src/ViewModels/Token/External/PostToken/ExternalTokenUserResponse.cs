using System.Diagnostics.CodeAnalysis;


namespace ZaldeTec.ViewModels.Token.External.PostToken;

/// <summary>
/// Información relativa al actor autenticado.
/// </summary>
/// <param name="AuthType">
/// Tipo de autenticación que se usa en la comprobación.
/// - Propia: El actor es anónimo (gestor de directorios externo) o el actor se autenticó a través de ZaldeTec.
/// - Alternativa: La autenticación se hizo con un autenticador alternativo
/// </param>
public sealed record ExternalTokenUserResponse(string AuthType);
