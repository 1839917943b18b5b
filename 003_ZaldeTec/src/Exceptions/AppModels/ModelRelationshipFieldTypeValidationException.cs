using ZALDETEC.ExternalUserImport.Exceptions;

namespace ZaldeTec.Exceptions.AppModels;

/// <summary>
/// Исключение, срабатывающее при обнаружении ошибки связи двух внешних ключей в разных таблицах по типам атрибутивных полей.
/// </summary>
public class ModelRelationshipFieldTypeValidationException: BusinessException
{
    /// <summary>
    /// BusinessException here comes from ZALDETEC.ExternalUserImport.Exceptions, not from
    /// ZaldeTec.Core.Exceptions like its siblings.
    /// </summary>
    public ModelRelationshipFieldTypeValidationException() { }
}
