/*
 * A setting entity with an integer id, linked to a UserConnector.
 */
using ZaldeTec.Database.Entities;

namespace ZaldeTec.Database.Entities.UserConnectors;

public interface IUserConnectorSetting
{
    int Id { get; set; }
    UserConnector Connector { get; set; }
}
