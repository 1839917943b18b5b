using System;
using System.Collections.Generic;
using ZaldeTec.Core.Extensions;
using ZaldeTec.Core.Query.Interfaces;

namespace ZaldeTec.ViewModels.UserConnectors
{
	/// <summary>
	/// Each property holds the sort direction for one column, and GetOrdering pairs each one with
	/// the key used to sort the connector list.
	/// </summary>
	public record LdapConnectorOrdering : IQueryOrdering<LdapConnectorQueryModel>
	{

		#region Orden

		/// <summary>
		/// Direccion ordenamiento por nombre
		/// </summary>
		public SortDirection Name { get; set; }

		/// <summary>
		/// Direccion ordenamiento por descripcion
		/// </summary>
		public SortDirection Description { get; set; }
		
		/// <summary>
		/// Direccion ordenamiento por estado
		/// </summary>
		public SortDirection IsEnabled { get; set; }

		/// <summary>
		/// Direccion ordenamiento por Server
		/// </summary>
		public SortDirection Server { get; set; }
		
		/// <summary>
		/// Direccion ordenamiento por Port
		/// </summary>
		public SortDirection Port { get; set; }
		
		/// <summary>
		/// Direccion ordenamiento por User
		/// </summary>
		public SortDirection User { get; set; }

		/// <summary>
		/// Direccion ordenamiento por Domain
		/// </summary>
		public SortDirection Domain { get; set; }
		
		/// <summary>
		/// Direccion ordenamiento por IsSsl
		/// </summary>
		public SortDirection IsSsl { get; set; }
		
		/// <summary>
		/// Direccion ordenamiento por IsTls
		/// </summary>
		public SortDirection IsTls { get; set; }
		
		/// <summary>
		/// Direccion ordenamiento por ProtocolVersion
		/// </summary>
		public SortDirection ProtocolVersion { get; set; }
		
		/// <summary>
		/// Direccion ordenamiento por BindType
		/// </summary>
		public SortDirection BindType { get; set; }
		
		/// <summary>
		/// Direccion ordenamiento por SearchBase
		/// </summary>
		public SortDirection SearchBase { get; set; }
		
		/// <summary>
		/// Direccion ordenamiento por Query
		/// </summary>
		public SortDirection Query { get; set; }
		

		/// <inheritdoc />
		public IEnumerable<PropertySort<LdapConnectorQueryModel>> GetOrdering() =>
			this.Bind(bindings =>
			{
				// Blank or whitespace-only names become null, so they sort together with missing
				// ones. Trimming and lowercasing makes " Sales" and "sales" sort as equal.
				bindings.Add(Name, x => string.IsNullOrWhiteSpace(x.ConnectorName) ? null : x.ConnectorName.Trim().ToLower());
				bindings.Add(Description, x => string.IsNullOrWhiteSpace(x.ConnectorDescription) ? null : x.ConnectorDescription.Trim().ToLower());
				bindings.Add(IsEnabled, x => x.ConnectorIsEnabled);
				bindings.Add(Server, x => string.IsNullOrWhiteSpace(x.Server) ? null : x.Server.Trim().ToLower());
				bindings.Add(Port, x => x.Port);
				// This key is only trimmed, so letter case still affects the order of users.
				bindings.Add(User, x => string.IsNullOrWhiteSpace(x.User) ? null : x.User.Trim());
				bindings.Add(Domain, x => string.IsNullOrWhiteSpace(x.Domain) ? null : x.Domain.Trim().ToLower());
				bindings.Add(IsSsl, x => x.IsSsl);
				bindings.Add(IsTls, x => x.IsTls);
				bindings.Add(ProtocolVersion, x => x.ProtocolVersion);
				bindings.Add(BindType, x => x.BindType);
				// SearchBase and Query, like User, keep their case after trimming.
				bindings.Add(SearchBase, x => string.IsNullOrWhiteSpace(x.SearchBase) ? null : x.SearchBase.Trim());
				bindings.Add(Query, x => string.IsNullOrWhiteSpace(x.Query) ? null : x.Query.Trim());
			});
		#endregion
	}
}
