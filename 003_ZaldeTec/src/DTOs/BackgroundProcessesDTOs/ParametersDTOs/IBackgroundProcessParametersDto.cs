namespace ZaldeTec.DTOs.BackgroundProcessesDTOs.ParametersDTOs;

/// <summary>
/// Parameters of a background process (export of an application, a dashboard, a dashboard item to
/// PDF, export of data). Each kind of process has its own implementation, chosen by the process
/// type.
/// </summary>
public interface IBackgroundProcessParametersDto
{
}
