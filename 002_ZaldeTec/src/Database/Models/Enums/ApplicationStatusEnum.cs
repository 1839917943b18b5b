namespace ZaldeTec.Database.Models.Enums;

/// <summary>
/// Publication state of an application. None (0) is the value of every application saved before
/// the column existed; the publisher sets PublishingInDirectory when it moves an application into
/// a shared directory.
/// </summary>
public enum ApplicationStatusEnum
{
    None = 0,
    PublishingInDirectory = 1,
}
