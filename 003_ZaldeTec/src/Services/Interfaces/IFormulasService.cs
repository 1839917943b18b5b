using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.Core.Enums;
using ZaldeTec.ViewModels.Dashboard.Item;
using ZaldeTec.Formulas.GardeBex.Models;

namespace ZaldeTec.Services.Interfaces;

/// <summary>
/// Сервис для работы с формулами
/// </summary>
public interface IFormulasService
{
    /// <summary>
    /// Получить название и html формулы
    /// </summary>
    /// <param name="config"></param>
    public (string formula, string title)? GetFormulaStringWithTitleOrDefaultAsync(DataConfigItem config);

    /// <summary>
    /// Обработать формулы
    /// </summary>
    /// <param name="config"></param>
    /// <param name="configAdditional"></param>
    /// <param name="applicationId"></param>
    /// <param name="saveMode"> Режим сохранения, если true то с выход из функции мы получим формулу в html
    /// если false, то в простом варианте</param>
    /// <returns></returns>
    DataConfigItem HandleFormula(DataConfigItem config, DataConfigAdditional configAdditional,
        int applicationId, bool saveMode = false);

    /// <summary>
    /// Works inside application appId. recursive defaults to false, so callers must pass true
    /// explicitly to get the recursive behaviour.
    /// </summary>
    string GetFormulaSqlWithIdsAsync(string inputFormula, int appId, bool recursive = false);

    /// <summary>
    /// Builds the ExpressionList for formulaOrig in application appId. configAdditional is passed
    /// in, so the result can differ for the same formula text under a different configuration.
    /// </summary>
    ExpressionList GetExpressionListWithNewMethod(string formulaOrig, int appId,
        DataConfigAdditional configAdditional);

    /// <summary>
    /// Получить все публичные формулы
    /// </summary>
    /// <returns>Dictionary<string, string> - ключ глобальный идентификатор формулы, значение - сам текст формулы</returns>
    public Dictionary<string, string> GetPublicFormula();

    /// <summary>
    /// Получить все переменные
    /// </summary>
    /// <param name="variableControls"></param>
    /// <returns>Dictionary<string, string> - ключ глобальный идентификатор переменной, значение - сам текст формулы</returns>
    public Dictionary<string, string> GetVariables(List<VariableOverride> variableControls);

    /// <summary>
    /// Метод сбора элементов (алиасов и названий полей, публичных выражений, переменных) из набора данных для
    /// задания фильтра на основе выражения в компоненте Set analytic filter
    /// </summary>
    /// <param name="inputFormula">Выражение</param>
    Dictionary<FormulaEntity, List<FormulaEntity>> CollectSetAnalyticFiltersEntities(string inputFormula);

    #region Get element by id or field alias name

    /// <summary>
    /// Получить поле из БД контекста приложения по алиасу поля
    /// </summary>
    /// <param name="fieldAlias"></param>
    /// <param name="dsName"></param>
    /// <param name="appId"></param>
    /// <returns></returns>
    DataSetFieldDTO GetField(string fieldAlias, string dsName, int appId);

    /// <summary>
    /// Получить поле из БД контекста приложения по id
    /// </summary>
    /// <param name="fieldId"></param>
    /// <exception cref="CustomExceptions.NotFoundException"></exception>
    DataSetFieldDTO GetField(int fieldId);

    #endregion

    #region Calculated variables

    /// <summary>
    /// Получить calculated объект из QueryData
    /// </summary>
    QueryData GetCalculatedVariable(List<IBaseExpressionProperties> expressionPropertiesList, int appId,
        string variable, DataConfigAdditional configAdditional,
        CancellationToken cToken = default);

    #endregion Calculated variables

    /// <summary>
    /// Проверка на цикл при обновлении формулы/переменной
    /// </summary>
    /// <param name="titleWithSalt">Название + соль</param>
    /// <param name="textFormula">Тело переменной/формулы</param>
    /// <returns>true - codeReferenceCycle false - сводка обновлена, цикла нет</returns>
    bool CheckCycleReferenceForUpdateReferenceFormulaAndVariable(string titleWithSalt, string textFormula);

    /// <summary>
    /// Получить все поля использованые в форуле
    /// </summary>
    /// <param name="item"></param>
    /// <param name="applicationId"></param>
    /// <returns></returns>
    IEnumerable<DataSetFieldDTO> GetAllFieldsFromFormulas(DashboardItemInputViewModelOld item,
        int applicationId);

    #region PrepareFormulaExpression

    /// <summary>
    /// подготовить формулы и переменные в <see cref="dataConfigs"/>
    /// </summary>
    /// <param name="dataConfigs"></param>
    /// <param name="dataConfigAdditional"></param>
    /// <param name="applicationId"></param>
    /// <param name="graphType"></param>
    public void PrepareDataConfigAdditional(
        Dictionary<string, DataConfig> dataConfigs,
        DataConfigAdditional dataConfigAdditional,
        int applicationId,
        GraphType graphType
    );

    /// <summary>
    /// подготовить формулы и переменные в <see cref="flatDataConfigs"/>
    /// </summary>
    /// <param name="flatDataConfigs"></param>
    /// <param name="dataConfigAdditional"></param>
    /// <param name="applicationId"></param>
    /// <param name="throwException"></param>
    void PrepareDataFlatDataConfig(
        Dictionary<string, DataConfigItem> flatDataConfigs,
        DataConfigAdditional dataConfigAdditional,
        int applicationId,
        bool throwException = true
    );

    /// <summary>
    /// подготовить формулы и переменные в <see cref="dataConfigs"/>
    /// </summary>
    /// <param name="dataConfigs"></param>
    /// <param name="dataConfigAdditional"></param>
    /// <param name="applicationId"></param>
    /// <param name="throwException"></param>
    /// <param name="saveMode"> Режим сохранения, если true то с выход из функции мы получим формулу в html
    /// если false, то в простом варианте</param>
    void PrepareFormulasInDataConfig(Dictionary<string, DataConfig> dataConfigs,
        DataConfigAdditional dataConfigAdditional,
        int applicationId,
        bool throwException = true,
        bool saveMode = false
    );

    /// <summary>
    /// Returns void, so any prepared formulas must land in dataConfigAdditional itself.
    /// throwException defaults to true and saveMode to false, the same as in
    /// PrepareFormulasInDataConfig. As noted there for saveMode, true yields the formula as html
    /// and false the plain form.
    /// </summary>
    void PrepareFormulasInDataConfigAdditional(
        DataConfigAdditional dataConfigAdditional,
        int applicationId,
        bool throwException = true,
        bool saveMode = false
    );

    /// <summary>
    /// Single-item counterpart of PrepareFormulasInDataConfig, with the same defaults. Unlike
    /// HandleFormula, which returns a DataConfigItem, this returns void, so callers read the result
    /// from item after the call.
    /// </summary>
    void PrepareFormulaDataConfigItem(
        DataConfigItem item,
        DataConfigAdditional dataConfigAdditional,
        int applicationId,
        bool throwException = true,
        bool saveMode = false
    );

    #endregion PrepareFormulaExpression
}
