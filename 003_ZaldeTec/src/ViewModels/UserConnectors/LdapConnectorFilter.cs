using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZALDETEC.ExternalUserImport.Enums;

namespace ZaldeTec.ViewModels.UserConnectors
{
	/// <summary>
	/// Each property is a criterion on one column, and GetFilters binds each criterion to the
	/// column it tests.
	/// </summary>
	public record LdapConnectorFilter : IQueryFilter<LdapConnectorQueryModel>
	{

		#region Filtros

		/// <summary>
		/// Filtro de búsqueda por nombre del conector
		/// </summary>
		public StringFilter Name { get; set; }

		/// <summary>
		/// Filtro de búsqueda por descripción del conector
		/// </summary>
		public StringFilter Description { get; set; }

		/// <summary>
		/// Filtro de búsqueda por si está habilitado o no
		/// </summary>
		public PropertyFilter<bool> IsEnabled { get; set; }

		/// <summary>
		/// Filtro de búsqueda por el servidor LDAP
		/// </summary>
		public StringFilter Server { get; set; }

		/// <summary>
		/// Filtro de búsqueda por su puerto LDAP
		/// </summary>
		public OrderFilter<int> Port { get; set; }

		/// <summary>
		/// Filtro de búsqueda por el usuario LDAP
		/// </summary>
		public StringFilter User { get; set; }

		/// <summary>
		/// Filtro de búsqueda por el dominio LDAP
		/// </summary>
		public StringFilter Domain { get; set; }

		/// <summary>
		/// Filtro de búsqueda por si es SSL
		/// </summary>
		public PropertyFilter<bool> IsSsl { get; set; }

		/// <summary>
		/// Filtro de búsqueda por si es TLS
		/// </summary>
		public PropertyFilter<bool> IsTls { get; set; }

		/// <summary>
		/// Filtro de búsqueda por la versión del protocolo LDAP
		/// </summary>
		public OrderFilter<int> ProtocolVersion { get; set; }

		/// <summary>
		/// Filtro de búsqueda por el tipo de autenticación LDAP
		/// </summary>
		public PropertyFilter<LdapAuthType> BindType { get; set; }

		/// <summary>
		/// Filtro de búsqueda por el SearchBase LDAP
		/// </summary>
		public StringFilter SearchBase { get; set; }

		/// <summary>
		/// Filtro de búsqueda por la consulta LDAP
		/// </summary>
		public StringFilter Query { get; set; }

		/// <inheritdoc />
		public IEnumerable<Expression<Func<LdapConnectorQueryModel, bool>>> GetFilters() =>
			this.Bind(bindings =>
			{
				// These string columns are matched as stored, with no trimming or lowercasing,
				// unlike the sort keys in LdapConnectorOrdering.
				bindings.Add(Name, x => x.ConnectorName);
				bindings.Add(Description, x => x.ConnectorDescription);
				bindings.Add(IsEnabled, x => x.ConnectorIsEnabled);
				bindings.Add(Server, x => x.Server);
				bindings.Add(Port, x => x.Port);
				bindings.Add(User, x => x.User);
				bindings.Add(Domain, x => x.Domain);
				bindings.Add(IsSsl, x => x.IsSsl);
				bindings.Add(IsTls, x => x.IsTls);
				bindings.Add(ProtocolVersion, x => x.ProtocolVersion);
				bindings.Add(BindType, x => x.BindType);
				// The stored value is trimmed before matching, so spaces around a search base or
				// query do not stop a match.
				bindings.Add(SearchBase, x => x.SearchBase.Trim());
				bindings.Add(Query, x => x.Query.Trim());
			});

		#endregion
	}
}
