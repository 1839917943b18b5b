namespace ZaldeTec.ViewModels.Common.External;

/// <summary>
/// Named data of an external reply.
/// </summary>
public sealed record ExternalBodyResponse<T>(string Name, T Value);
