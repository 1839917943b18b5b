/*
 * Business exception that carries the ResourceType a PDF export could not handle, exposed as a
 * public field so a catcher can read which type failed.
 */
using ZaldeTec.Core.Exceptions;
using ZaldeTec.Database.Models.Enums;

namespace ZaldeTec.Export;

public class UnsupportedResourceTypeForPdfExport : BusinessException
{
    public ResourceType ResourceType;

    /// <summary>
    /// Calls the parameterless BusinessException constructor implicitly, so only the resource type
    /// is recorded.
    /// </summary>
    public UnsupportedResourceTypeForPdfExport(ResourceType resourceType) { ResourceType = resourceType; }

    public UnsupportedResourceTypeForPdfExport(string message, ResourceType resourceType) : base(message) { ResourceType = resourceType; }

    public UnsupportedResourceTypeForPdfExport(string message, Exception inner, ResourceType resourceType) : base(message, inner) { ResourceType = resourceType; }
}
