namespace ZaldeTec.Audit.DTOs
{
    /// <summary>
    /// Для добавления записи об успешном/неудачном события
    /// </summary>
    public record OperationInformationDto(
        string OperationObjectName,
        string OperationObjectId,
        string OperationResultMessage,
        string AdditionalMessage);
}
