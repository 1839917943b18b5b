using ZaldeTec.Formulas.Helpers.NameReplacers.Decorators.Base;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers.Decorators.Lightweight;

/// <summary>
/// Облегченная фабрика шаблонов замены имен формул.
/// Если в формуле будет искомый или заменяемый текст,
/// будет использован один и тот же инстанс для всех замен в пределах текста формулы.
/// Для смены формулы в фабрике новый инстанс для шаблона замены генерится (как и для фабрики без облегчения).
/// </summary>
public sealed class ReplacerInFormulaLightweightFactory 
    : NameReplacerInFormulaFactoryDecoratorBase
{
    // Создадим коллекцию для склада заранее созданных шаблонов замен
    // (не будем создавать новый шаблон для формулы с тем же текстом, что у существующей, а вернем из склада запрошенный),
    // чтобы сэкономить на создании новых шаблонов и не раздувать граф мусора в памяти
    private readonly List<INameReplacerInFormula> _variableReplacers = new ();
    private readonly List<INameReplacerInFormula> _datasetFieldNameReplacers = new ();
    private readonly List<INameReplacerInFormula> _dataSetNameReplacers = new ();
    private readonly List<INameReplacerInFormula> _formulaName = new();


    public ReplacerInFormulaLightweightFactory(
        INameReplacerInFormulaAbstractFactory nameReplacerFactory)
        : base (nameReplacerFactory)
    {
    }


    /// <summary>
    /// Reuse is keyed on the replacer's current Formula with ordinal comparison. Formula changes
    /// after a replacement, so a later request finds a replacer by its replaced text, not its
    /// original text.
    /// </summary>
    public override INameReplacerInFormula CreateDataSetFieldNameReplacer(String formula, String dataSetName)
    {
        INameReplacerInFormula? replacer =
            _datasetFieldNameReplacers.Find (createdReplacer
                => String.Equals (createdReplacer.Formula, formula, StringComparison.Ordinal));
        if (replacer is not null)
        {
            // Установим для реплейсера текущий датасет, чтобы правильно находились имена его полей
            if (replacer is IDataSetFieldNameReplacer dfnReplacer)
            {
                // The instance is shared, so this also changes the dataset for every caller
                // already holding it. From here on, the replacer searches fields of the newest
                // dataset.
                dfnReplacer.DatasetName = dataSetName;
            }
            return replacer;
        }

        // Only the first request for a formula reaches the wrapped factory, and its dataSetName
        // becomes the initial dataset.
        var sameReplacer = _nameReplacerFactory.CreateDataSetFieldNameReplacer (formula, dataSetName);
        _datasetFieldNameReplacers.Add (sameReplacer);

        return sameReplacer;
    }


    public override INameReplacerInFormula CreateDataSetNameReplacer(String formula)
        => FindOrCreate(formula, _dataSetNameReplacers, _nameReplacerFactory.CreateDataSetNameReplacer);


    public override INameReplacerInFormula CreateVariableNameReplacer(String formula)
        => FindOrCreate(formula, _variableReplacers, _nameReplacerFactory.CreateVariableNameReplacer);
    

    public override INameReplacerInFormula CreateFormulaNameReplacer(String formula)
        => FindOrCreate (formula, _formulaName, _nameReplacerFactory.CreateFormulaNameReplacer);


    // Поиск шаблона замен в склад шаблонов или создание нового, если формулы не найдено
    private INameReplacerInFormula FindOrCreate(
        String formula,
        List<INameReplacerInFormula> existingReplacers,
        Func<String, INameReplacerInFormula> createReplacer)
    {
        // Linear search over every replacer created so far for this kind. Each kind has its own
        // list, so one formula can have a separate replacer in each list.
        var replacer = existingReplacers.Find (createdReplacer =>
            String.Equals (createdReplacer.Formula, formula, StringComparison.Ordinal));
        if (replacer is not null)
        {
            return replacer;
        }
        var sameReplacer = createReplacer (formula);
        existingReplacers.Add (sameReplacer);

        return sameReplacer;
    }
}
