namespace ZaldeTec.ViewModels.Common.External;

/// <summary>
/// External contract of a success reply with data: the success message and the named body.
/// </summary>
public sealed record ExternalSuccessWithDataResponse<T>(string? Success, ExternalBodyResponse<T> Data);
