/*
 * Turns optional filter criteria into LINQ predicates over UserGroupDto through Bind, pairing each
 * criterion with a selector. Connector name and connector type come from the group's Connectors
 * collection. The type is Ldap if any connector is LDAP, else OpenId if any is OpenId, else
 * LocalGroup, so a group with both LDAP and OpenId connectors counts as Ldap.
 */
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.DTOs.UserGroupDTOs;
using ZaldeTec.SerializationTypes.Enums;
using System.Linq.Expressions;

namespace ZaldeTec.ViewModels.UserGroup;

public record UserGroupDtoFilter : IQueryFilter<UserGroupDto>
{
    private StringFilter? _name;

    private StringFilter? _description;

    private StringFilter? _activeDirectorySid;

    private StringFilter? _connectors;

    /// <summary>
    /// Readonly and set only through the init accessor, so DateCreated can be given only when the
    /// record is created, unlike the other criteria.
    /// </summary>
    private readonly NullableDateFilter? _dateCreated;

    private PropertyFilter<ConnectorType>? _connectorType;

    public StringFilter? Name { get => _name; set => _name = value; }

    public StringFilter? Description
    {
        get => _description;
        set => _description = value;
    }

    public StringFilter? ActiveDirectorySid
    {
        get => _activeDirectorySid;
        set => _activeDirectorySid = value;
    }

    public StringFilter? Connectors { get => _connectors; set => _connectors = value; }

    public NullableDateFilter? DateCreated { get => _dateCreated; init => _dateCreated = value; }

    public PropertyFilter<ConnectorType>? ConnectorType { get => _connectorType; set => _connectorType = value; }

    public IEnumerable<Expression<Func<UserGroupDto, bool>>>? GetFilters() => this.Bind(bindings =>
    {
        bindings.Add(Name, x => x.Name);
        bindings.Add(Description, x => x.Description);
        bindings.Add(ActiveDirectorySid, x => x.ActiveDirectorySid);

        // Filter by connector name
        if (Connectors is not null)
        {
            // Only the Contains value of this filter is read. Both sides are lowercased, so "AD"
            // matches a connector named "Corp-ad".
            if (Connectors.Contains.TryGetValue(out string? value))
            {
                // A fixed Equal = true filter over a bool selector makes the Any expression itself
                // the predicate.
                bindings.Add(new PropertyFilter<bool>() { Equal = true },
                x => x.Connectors.Any(c => c.Name.ToLower().Contains(value!.ToLower())));
            }
        }

        // Filter by connector type
        bindings.Add(ConnectorType, x =>

        x.Connectors.Any(ct => ct.Type == Database.Models.Enums.UserConnectorType.Ldap)

        ? SerializationTypes.Enums.ConnectorType.Ldap : x.Connectors.Any(ct => ct.Type == Database.Models.Enums.UserConnectorType.OpenId)
        ? SerializationTypes.Enums.ConnectorType.OpenId : SerializationTypes.Enums.ConnectorType.LocalGroup);

        bindings.Add(DateCreated, x => x.DateCreated);
    });
}
