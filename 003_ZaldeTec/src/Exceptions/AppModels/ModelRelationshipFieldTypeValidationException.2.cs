/*
 * Business exception with no data, no localization key, and only a parameterless constructor.
 */
using ZALDETEC.ExternalUserImport.Exceptions;

namespace ZaldeTec.Exceptions.AppModels;

public class ModelRelationshipFieldTypeValidationException : BusinessException
{
    public ModelRelationshipFieldTypeValidationException()
    {
    }
}
