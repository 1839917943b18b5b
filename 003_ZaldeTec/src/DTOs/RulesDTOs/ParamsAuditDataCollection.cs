using ZaldeTec.Core.Query.Filters;
using ZaldeTec.Core.Query.Interfaces;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.SerializationTypes.Enums;

namespace ZaldeTec.DTOs.RulesDTOs;

/// <summary>
/// Every initializer must set the resource and subject types. The name filters, the subject paging
/// and both column-paging values are optional and may stay null.
/// </summary>
public record struct ParamsAuditDataCollection
{
    /// <summary>
    /// Tipo de recurso solicitado
    /// </summary>
    public required ResourceType ResourceType { get; set; }

    /// <summary>
    /// Tipo de recurso sujeito a respeitar as regras de acesso
    /// </summary>
    public required AuditSubjectType SubjectType { get; set; }

    /// <summary>
    /// Critério de filtragem de nome de recursos
    /// </summary>
    public StringFilter? ResourcesNameFilter { get; set; }

    /// <summary>
    /// Critério de filtragem de nome de sujeitos
    /// </summary>
    public StringFilter? SubjectsNameFilter { get; set; }

    /// <summary>
    /// Paginação de sujeitos
    /// </summary>
    public IQueryPaging? SubjectsPaging { get; set; }

    /// <summary>
    /// Número de página de colunas de recursos
    /// </summary>
    public int? HorizonalPageNumber { get; set; }

    /// <summary>
    /// Tamanho de página de colunas de recursos
    /// </summary>
    public int? HorizonalPageSize { get; set; }
}
