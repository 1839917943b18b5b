namespace ZaldeTec.Database.Entities;

/// <summary>
/// Join row between a group and the user connector that imported it (GroupConfiguration maps the
/// many-to-many through it; the key is GroupId + UserConnectorId).
/// </summary>
public sealed class GroupConnectorReference
{
    public int GroupId { get; set; }
    public Group Group { get; set; }

    public int UserConnectorId { get; set; }
    public UserConnector UserConnector { get; set; }
}
