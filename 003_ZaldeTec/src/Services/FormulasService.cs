using AutoMapper;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Options;
using ZaldeTec.ApiControllers.Formulas;
using ZaldeTec.Core.Caching;
using ZaldeTec.Core.Configuration;
using ZaldeTec.Core.DTOs.DataSetFields;
using ZaldeTec.Core.DTOs.Formulas;
using ZaldeTec.Core.DTOs.Variables;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Infrastructure.Extensions;
using ZaldeTec.Core.Infrastructure.Helpers;
using ZaldeTec.Core.Interfaces.Formulas.Expression;
using ZaldeTec.Core.Interfaces.Formulas.ExpressionProperties;
using ZaldeTec.Core.Interfaces.Formulas.Extension;
using ZaldeTec.Core.QueryLogs;
using ZaldeTec.Core.SerializationTypes.DashboardItem;
using ZaldeTec.DataHandlers;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Database.Models.DashboardItem;
using ZaldeTec.Database.Models.Enums;
using ZaldeTec.Exceptions.Concrete.ObjectNotFoundExceptions;
using ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex.FullName;
using ZaldeTec.Formulas.Helpers.NameReplacers.Decorators.Lightweight;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.Formulas.GardeBex.AST.BaseASTNode;
using ZaldeTec.Formulas.GardeBex.Exceptions;
using ZaldeTec.Formulas.GardeBex.Generators;
using ZaldeTec.Formulas.GardeBex.Helpers;
using ZaldeTec.Formulas.GardeBex.Models;
using ZaldeTec.Formulas.Visitors;
using ZaldeTec.Infrastructure.Extensions;
using ZaldeTec.Infrastructure.Helpers;
using ZaldeTec.QueryBuilders;
using ZaldeTec.SerializationTypes;
using ZaldeTec.SerializationTypes.DashboardItem;
using ZaldeTec.SerializationTypes.Formulas;
using ZaldeTec.SerializationTypes.Formulas.Cache;
using ZaldeTec.SerializationTypes.Variables;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.ViewModels.Dashboard.Item;
using System.Text.RegularExpressions;

namespace ZaldeTec.Services;

public sealed partial class FormulasService : IFormulasService
{
    /// <summary>
    /// Every formula, variable, field and data source lookup in this class reads the in-memory
    /// collections of this container.
    /// </summary>
    private readonly IApplicationDataContainer _applicationDataContainer;
    private readonly ZaldeTecDatabaseContext _db;
    private readonly IStringLocalizer<FormulasApiController> _localizer;
    private readonly ITraceEventsLogger<TraceEventsLog> _traceEventsLogger;
    /// <summary>
    /// Holds computed single-cell QueryData for variables, keyed by the hash code of a VariableKey
    /// built after filter removal.
    /// </summary>
    private readonly ICacheService _variableCache;
    /// <summary>
    /// Holds AllDataConfigs whose inapplicable filters were already removed, keyed by the string
    /// form of a FiltersKey.
    /// </summary>
    private readonly ICacheService _removedFiltersCache;
    /// <summary>
    /// Its Enabled flag decides whether any of the four caches is read or written.
    /// </summary>
    private readonly MemoryCacheSettings _memoryCacheSettings;
    /// <summary>
    /// Holds ExpressionList results of the AST parse, keyed by application id, formula text and
    /// additional config, tagged with the application id.
    /// </summary>
    private readonly ICacheService _handledExpressionListCache;
    /// <summary>
    /// Holds HandledFormulaProperties snapshots written at the end of HandleFormula and replayed
    /// into a config on a later hit.
    /// </summary>
    private readonly ICacheService _handledFormulaConfigCache;
    private readonly IDataConfigService _dataConfigService;
    private readonly IFormulaFieldsService _formulaFieldsService;
    private readonly IDataHandlersService _dataHandlersService;

    /// <summary>
    /// Matches a bracketed name such as [Margin] whose opening bracket is not preceded by a single
    /// quote plus optional whitespace, so 'Sales'[Amount] is left to SqlFieldPattern; the name may
    /// not contain double quotes, semicolons, single quotes or brackets.
    /// </summary>
    private const string FormulaPattern = "(?<!'\\s*)\\[([^\";'\\[\\]]+)\\]";
    /// <summary>
    /// Matches a quoted data set name followed by a bracketed alias: in 'Sales'[Amount] group 1 is
    /// Sales and group 2 is Amount.
    /// </summary>
    private const string SqlFieldPattern = "'([^']+)'\\[([^\\]]+)\\]";

    public FormulasService(
        ZaldeTecDatabaseContext db,
        IStringLocalizer<FormulasApiController> localizer,
        ITraceEventsLogger<TraceEventsLog> traceEventsLogger,
        ICacheProvider cacheProvider,
        IOptions<MemoryCacheSettings> memoryCacheSettings,
        IApplicationDataContainer applicationDataContainer,
        IDataConfigService dataConfigService,
        IFormulaFieldsService formulaFieldsService,
        IDataHandlersService dataHandlersService)
    {
        _db = db;
        _localizer = localizer;
        _traceEventsLogger = traceEventsLogger;
        _applicationDataContainer = applicationDataContainer;
        // Each cache is fetched by name from the provider once, when the service is constructed.
        _variableCache = cacheProvider.GetCache("Variables");
        _removedFiltersCache = cacheProvider.GetCache("RemovedFilters");
        // The options value is read once; later checks use this snapshot.
        _memoryCacheSettings = memoryCacheSettings.Value;
        _handledExpressionListCache = cacheProvider.GetCache("HandledExpressionListConfigs");
        _handledFormulaConfigCache = cacheProvider.GetCache("HandledFormulaConfigs");
        _dataConfigService = dataConfigService;
        _formulaFieldsService = formulaFieldsService;
        _dataHandlersService = dataHandlersService;
    }

    /// <summary>
    /// Runs synchronously. A non-zero id selects the shared formula through First, which throws
    /// InvalidOperationException when no formula has that id. Otherwise a non-empty inline Formula
    /// is returned with the item's own Title. The result is null when neither is set.
    /// </summary>
    public (string formula, string title)? GetFormulaStringWithTitleOrDefaultAsync(DataConfigItem config)
    {
        if (config.Properties.Id != 0)
        {
            var model = _applicationDataContainer.Formulas.First(f => f.Id == config.Properties.Id);
            return (model.FormulaText, model.Title);
        }

        if (!string.IsNullOrEmpty(config.Properties.Formula))
        {
            return (config.Properties.Formula, config.Properties.Title);
        }

        return null;
    }

    /// <summary>
    /// Fills config.Properties in place and returns the same object. A non-zero Id wins over inline
    /// text. An item with neither an id nor text is returned untouched apart from restoring
    /// Formula. In saveMode the method stops after the name-to-id rewrite, so nothing is parsed or
    /// cached.
    /// </summary>
    public DataConfigItem HandleFormula(DataConfigItem config,
        DataConfigAdditional configAdditional, int applicationId, bool saveMode = false)
    {
        using var tracingScope = _traceEventsLogger.DeriveTraceEventsLogScope(
            "Preparation of the formula for further work");
        tracingScope.Log(configAdditional);
        // Stays null when caching is disabled; it is only read again under the same Enabled check.
        var variableKeyString = (string) null!;
        // строка формулы из базы
        var formulaOrigin = (string) null!;
        var isSqlModeFlag = false;

        if (config.Properties.Id != 0)
        {
            var formula = _applicationDataContainer.Formulas
                .FirstOrDefault(x => x.Id == config.Properties.Id);
            if (formula == default(FormulaDTO))
                throw new FormulaNotFoundException("Formula not found", config.Properties.Id.ToString());

            tracingScope.Log($"Formula id: '{formula.Id}'.");
            tracingScope.Log("Formula is shared.");

            // Copies the shared formula's SQL flag onto the item, replacing whatever the item
            // carried.
            isSqlModeFlag = formula.IsSqlMode;
            config.Properties.IsSqlMode = isSqlModeFlag;
            // The chained assignment sets both OriginalFormula on the item and the local source
            // text used by every later step.
            formulaOrigin = config.Properties.OriginalFormula = formula.FormulaText;

            if (_memoryCacheSettings?.Enabled ?? false)
            {
                // The key combines application id, source text, SQL flag and additional config, so
                // the same formula under different filters or variable overrides gets separate
                // entries.
                variableKeyString = VariableKeyCreator.Create(
                    applicationId,
                    formula.FormulaText, isSqlModeFlag,
                    configAdditional).ToStringKey()!;
                var cachedItem = _handledFormulaConfigCache.TryGet<HandledFormulaProperties>(variableKeyString);
                if (cachedItem.HasValue)
                {
                    // On a hit, Fill copies the stored properties onto the item, and rewriting,
                    // parsing and field-id collection are all skipped.
                    cachedItem.Value.Fill(config.Properties);
                    tracingScope.Log($"Got from cache by '{variableKeyString}' key");
                    return config;
                }
            }
        }
        else if (!string.IsNullOrEmpty(config.Properties.Formula))
        {
            // A null IsSqlMode on an inline formula counts as false.
            isSqlModeFlag = config.Properties.IsSqlMode ?? false;
            formulaOrigin = config.Properties.OriginalFormula = config.Properties.Formula;

            if (_memoryCacheSettings?.Enabled ?? false)
            {
                variableKeyString = VariableKeyCreator.Create(
                    applicationId,
                    formulaOrigin, isSqlModeFlag,
                    configAdditional).ToStringKey()!;
                var cachedItem = _handledFormulaConfigCache.TryGet<HandledFormulaProperties>(variableKeyString);
                if (cachedItem.HasValue)
                {
                    cachedItem.Value.Fill(config.Properties);
                    tracingScope.Log($"Got from cache by '{variableKeyString}' key");
                    return config;
                }
            }
        }
        else
        {
            // Reached when Id is 0 and Formula is empty. If OriginalFormula survives from an
            // earlier pass, it is copied back into Formula, and the item is returned without
            // parsing or caching.
            if (string.IsNullOrEmpty(config.Properties.Formula)
                && !string.IsNullOrEmpty(config.Properties.OriginalFormula))
            {
                config.Properties.Formula = config.Properties.OriginalFormula;
            }

            return config;
        }

        tracingScope.Log($"Formula original is '{formulaOrigin}'.");
        tracingScope.Log($"SQL mode: {isSqlModeFlag}.");

        #region Collecting formula with IDs

        // Formula now holds the id-pattern form, while OriginalFormula keeps the source text that
        // the parse below works on.
        config.Properties.Formula = _formulaFieldsService.GetFormulaWithIds(
            formulaOrigin, applicationId, isSqlModeFlag, true, _traceEventsLogger);

        #endregion

        // Save mode returns here: FieldIds, the expression list and DataType are left as they
        // were, and no cache entry is written.
        if (saveMode)
            // на форму передается config.Data в котором содержится либо id шаблана формулы, либо тело формулы
            return config;

        #region Getting field IDs used in the formula

        // Besides returning ids, this call sets FormulaExpressionPropertiesList and DataType on
        // the item for non-SQL formulas.
        var parsedFieldIds = GetParsedFieldIds(
            config, configAdditional, applicationId, formulaOrigin, isSqlModeFlag);
        // An empty result leaves any FieldIds already on the item unchanged.
        if (parsedFieldIds.Length != 0)
        {
            tracingScope.Log($"Parsed fields id count: {parsedFieldIds.Length}");
            config.Properties.FieldIds = parsedFieldIds;
        }

        if (_memoryCacheSettings?.Enabled ?? false)
        {
            // With caching enabled, both branches above have assigned the key, so this guard only
            // fails if key creation returned null.
            ArgumentNullException.ThrowIfNull(variableKeyString, "cacheKey");

            // The snapshot is tagged with the application id; a later call producing the same key
            // returns at the cache check above.
            var handledFormulaProperties = new HandledFormulaProperties(config.Properties);
            _handledFormulaConfigCache.Set(variableKeyString, handledFormulaProperties, null, [applicationId.ToString()]);
            tracingScope.Log($"Handled formula cached by '{variableKeyString}' key");
        }

        #endregion

        return config;
    }

    /// <summary>
    /// Two paths. SQL-mode formulas get their ids from the SQL extractor applied to
    /// OriginalFormula, and no expression list is built. Other formulas are parsed into an
    /// expression list. Then only the expressions flagged as SQL aggregates contribute field ids,
    /// each one converted to alias form before its aggregation field ids are read.
    /// </summary>
    private int[] GetParsedFieldIds(
        DataConfigItem config,
        DataConfigAdditional configAdditional,
        int applicationId,
        string expressionFormula,
        bool? isSqlMode)
    {
        using var tracingScope = _traceEventsLogger.DeriveTraceEventsLogScope($"Extracting fields from formula {nameof(DataConfigItem)}");
        tracingScope.Log(configAdditional);
        tracingScope.Log($"Expression formula: '{expressionFormula}'.");
        tracingScope.Log($"Is SQL mode: {isSqlMode}.");
        tracingScope.Log($"Application id: {applicationId}.");

        // isSqlMode is nullable; only true selects the SQL path, and null falls through to the
        // tree parse.
        if (isSqlMode == true)
        {
            var formulaOrigin = config.Properties.OriginalFormula;
            tracingScope.Log($"Original formula: '{formulaOrigin}'.");
            return _formulaFieldsService.GetFieldIdsFromFormulaSql(formulaOrigin, applicationId);
        }

        #region Using tree parse

        try
        {
            var expressionList = GetExpressionListWithNewMethod(expressionFormula, applicationId, configAdditional);
            config.Properties.FormulaExpressionPropertiesList = expressionList.Values;
            config.Properties.DataType = expressionList.DataType;
        }
        catch (FormulaSyntaxException e)
        {
            // A syntax error is rethrown as a plain Exception carrying the original exception's
            // full ToString text, which includes its type, message and stack trace.
            throw new Exception(e.ToString());
        }
        catch (FieldNotFoundException exception)
        {
            // The exception is rebuilt with the item's Title added, so the error can name which
            // config item referenced the missing field.
            throw new FieldNotFoundException(exception.Message, exception.NotFoundField, config.Properties.Title);
        }

        #endregion

        #region Adding IDs from data used in aggregates

        List<int> aggregationFieldIds = new List<int>();
        // Only expressions where IsSqlAggregate is true are visited. Plain field references
        // outside an aggregate add no ids on this path.
        foreach (var expressionPropertiesItem in config?.Properties?.FormulaExpressionPropertiesList?.Where(w => w.IsSqlAggregate()))
        {
            using var innerScope =
                _traceEventsLogger.DeriveTraceEventsLogScope("Getting aggregation field ids from expression properties");
            innerScope.Log($"Property type: {expressionPropertiesItem.GetType()}");

            try
            {
                string expr = string.Empty;
                // An aggregate that does not implement IValueExpression is processed with an empty
                // expression string.
                if (expressionPropertiesItem is IValueExpression expressionWithValue)
                {
                    expr = expressionWithValue.Expression;
                }

                // The expression is first converted to alias form by the fields service, and that
                // text is then scanned for aggregation field ids.
                aggregationFieldIds.AddRange(_formulaFieldsService.GetAggregationFieldIdsFromFormula(
                    _formulaFieldsService.GetFormulaWithAlias(expr, applicationId),
                    applicationId)
                );
            }
            catch (Exception)
            {
            }
        }

        #endregion

        // Duplicates are collapsed: aggregates yielding [3, 5] and [3] give [3, 5].
        return aggregationFieldIds.Distinct().ToArray();
    }

    /// <summary>
    /// Runs synchronously in two passes. First every 'DataSet'[alias] reference becomes a field id
    /// pattern. Then every bracketed formula title becomes a formula id pattern, or, when recursive
    /// is true, the formula's own text in parentheses, which is then processed again. Unknown
    /// fields or titles throw.
    /// </summary>
    public string GetFormulaSqlWithIdsAsync(string inputFormula, int appId, bool recursive = false)
    {
        // Matching runs on the trimmed input, but replacement is done by name through the
        // replacer, not by match position.
        var sqlMatches = GetSqlMatches(inputFormula);

        var formulaWithIds = inputFormula;
        //Код ядра, который из имени таблицы (или dataset)[имени поля] делает [id_таблицы].[id_поля]
        INameReplacerInFormulaAbstractFactory nameReplacersFactory = new ReplacerInFormulaLightweightFactory(
            new FullNameReplacerInFormulaByRegexFactory()
        );
        foreach (var match in sqlMatches)
        {
            // Group 1 is the data set name and group 2 the column alias, as laid out in
            // SqlFieldPattern.
            var entity = match.Groups.Values.Single(x => x.Name == "1").Value;
            var needColumnAlias = match.Groups.Values.Single(x => x.Name == "2").Value;
            // GetField tries the data set first and then its calendar data set. It throws
            // FieldNotFoundException or FormulaNotFoundDatasetException when neither has the
            // alias.
            var field = GetField(needColumnAlias, entity, appId);
            if (field == default(DataSetFieldDTO))
            {
                throw new FieldNotFoundException(
                    message: $"Field {match.Value} not found",
                    match.Value);
            }

            INameReplacerInFormula nameReplacer = nameReplacersFactory.CreateDataSetFieldNameReplacer(
                formulaWithIds, entity);
            // The replacement text is NamingHelper's pattern built from the resolved field's Id.
            var newIdInFormula = NamingHelper.GetFieldIdInFormulaPattern(field.Id);
            nameReplacer.ReplaceNameInFormula(needColumnAlias, newIdInFormula);
            formulaWithIds = nameReplacer.Formula;
        }

        #region Обработка формул

        // Formula titles are searched in the original input rather than in the rewritten text.
        var matches = GetMatches(inputFormula, FormulaPattern);
        if (matches.Length == 0)
        {
            return formulaWithIds;
        }

        foreach (var match in matches)
        {
            // The first and last characters are stripped, so the match [Margin] is compared with
            // the exact title Margin.
            var formulaDto = _applicationDataContainer.Formulas.FirstOrDefault(
                x => x.Title == match.Value.Remove(match.Value.Length - 1, 1).Remove(0, 1));
            if (formulaDto == default(FormulaDTO))
            {
                throw new FormulaNotFoundException("Formula " + match.Value + " not found", match.Value);
            }

            // string.Replace swaps every occurrence of the bracketed title, not only the matched
            // one.
            formulaWithIds = formulaWithIds.Replace(match.Value, recursive
                //Из-за применения "рекурсивных формул" мы должны использовать в формуле ее вариант с сигментами
                ? "(" + formulaDto.FormulaText + ")"
                : NamingHelper.GetFormulaIdPattern(formulaDto.Id));

            // Inlined text can itself reference other formulas, so the whole result is processed
            // again with recursive still true.
            if (recursive)
            {
                //И не забывать, что сегментная формула внутри тоже может быть формулой, для этого запускаем рекурсию,
                //Но уже запретив перезаписывать поля отдельными идентификаторами
                //Так мы получим полный вариант формулы с обычными идентификаторами для обычных полей
                formulaWithIds = GetFormulaSqlWithIdsAsync(formulaWithIds, appId, true);
            }
        }

        #endregion

        return formulaWithIds;
    }

    /// <summary>
    /// First builds the AST with FormulaGenerator, using a variable map that honours overrides, the
    /// public formula map, and a type visitor that resolves each field's data type through
    /// GetField. The tree's type becomes the list's DataType. OldFormulaVisitor then walks the tree
    /// and its collected expression properties become Values. Not-found and cycle exceptions
    /// propagate unchanged. Syntax and other errors are rewrapped as plain Exception.
    /// </summary>
    private ExpressionList GetExpressionListWithNewMethodInternal(
        string formulaOriginal,
        int appId,
        DataConfigAdditional? configAdditional)
    {
        IASTNode? tree = null;
        var expressionList = new ExpressionList();
        try
        {
            using var oTracingScope = _traceEventsLogger.DeriveTraceEventsLogScope("Generate AST");

            // Variable overrides from the additional config replace the stored text of the
            // matching variables before parsing.
            var variables = GetVariables(configAdditional?.VariableOverrides);

            var generator = new FormulaGenerator(_localizer, variables, GetPublicFormula());
            // The callback casts the field's DataType to ASTNodeType by numeric value. Its
            // not-found exceptions escape the parse and reach the matching catch clauses below.
            tree = generator.GetTree(formulaOriginal, new TypeFormulaVisitor(
                (fieldAlias, dsName) => (ASTNodeType)GetField(fieldAlias, dsName, appId).DataType,
                variables,
                GetPublicFormula(),
                _localizer));

            // An enum cast maps by underlying number, so ASTNodeType and DataSetFieldDataType must
            // keep matching values.
            expressionList.DataType = (DataSetFieldDataType)tree.GetASTTreeType();
            oTracingScope.Log($"{expressionList.DataType} expression list datatype got.");
        }
        catch (FormulaNotFoundEntityException)
        {
            // case "Entity" as "Datasets" not found, pushing 'Datasets' tag (see FormulaErrorStrategy.cs)
            throw;
        }
        catch (FormulaNotFoundDatasetException)
        {
            // case "Entity" not found, pushing to label (see FormulaErrorStrategy.cs)
            throw;
        }
        catch (FieldNotFoundException)
        {
            // case "Field" not found, pushing 'Field' tag (see FormulaErrorStrategy.cs)
            // and dataset name to 'Dataset' tag (error handled in ErrorDatasetNameListener.cs)
            throw;
        }
        catch (FormulaSyntaxException e)
        {
            // With a source formula the message reads "source = message", which names the formula
            // where the syntax error occurred.
            if (e.SourceFormula is null)
                throw new Exception(e.Message);
            throw new Exception($"{e.SourceFormula} = {e.Message}");
        }
        catch (FormulaParsingCycleReferenceDetectException)
        {
            throw;
        }
        catch (Exception e)
        {
            // Any other failure loses its type and keeps only its message, under an "Error with
            // formula:" prefix.
            throw new Exception("Error with formula:\r\n" + e.Message);
        }

        using var tracingScope = _traceEventsLogger.DeriveTraceEventsLogScope(
            "Getting all expressions from AST");
        // The visitor receives this service, the data source type, the additional config and the
        // logger, and it accumulates expression properties while walking the tree.
        var visitor = new OldFormulaVisitor(_localizer, this, appId,
            _applicationDataContainer.DataSource.DataSourceType, configAdditional, _traceEventsLogger);
        
        using (var zTracingScope =
               _traceEventsLogger.DeriveTraceEventsLogScope("Accessing AST tree"))
        {
            // The tree is set at this point because every exception above is rethrown.
            tree.Access(visitor);
        }

        using (var pTracingScope =
               _traceEventsLogger.DeriveTraceEventsLogScope(
                   "Getting expression properties from AST tree"))
        {
            expressionList.Values = visitor.GetFormulas();
        }

        return expressionList;
    }

    /// <summary>
    /// Passes an empty override list, so every variable keeps its stored text. The title stack
    /// starts with the formula's own salted title, so the generator can detect a reference that
    /// leads back to it.
    /// </summary>
    public bool CheckCycleReferenceForUpdateReferenceFormulaAndVariable(string titleWithSalt, string textFormula)
    {
        var generator = new FormulaGenerator(_localizer, GetVariables([]), GetPublicFormula());
        var titles = new Stack<string>();
        titles.Push(titleWithSalt);
        return generator.CheckCycleReference(textFormula, titles);
    }
    
    /// <summary>
    /// Caching wrapper around GetExpressionListWithNewMethodInternal. On a miss the synchronous
    /// parse is wrapped in Task.FromResult, and the call blocks for the result. The entry is tagged
    /// with the application id.
    /// </summary>
    public ExpressionList GetExpressionListWithNewMethod(
        string formulaOriginal,
        int appId,
        DataConfigAdditional? configAdditional)
    {
        using var tracingScope = _traceEventsLogger.DeriveTraceEventsLogScope(
            "Getting expression list from formula",
            $"Original formula: '{formulaOriginal}' from '{appId}' application");

        // The key leaves the SQL flag null, and it is built even when caching is disabled.
        string variableKeyString = VariableKeyCreator.Create(appId, formulaOriginal, null, configAdditional).ToStringKey()!;

        ExpressionList expressionList;
        if (_memoryCacheSettings?.Enabled ?? false)
        {
            expressionList = _handledExpressionListCache.GetOrSetTracedAsync(
                    _traceEventsLogger,
                    variableKeyString,
                    (ct) => Task.FromResult(GetExpressionListWithNewMethodInternal(
                        formulaOriginal,
                        appId,
                        configAdditional)),
                    tags: [appId.ToString()])
                .GetSynchronousResult();
        }
        else
        {
            expressionList = GetExpressionListWithNewMethodInternal(
                formulaOriginal,
                appId,
                configAdditional);
        }


        tracingScope.Log($"Expression properties count: {expressionList.Values.Count}");
        return expressionList;
    }

    /// <summary>
    /// Parses with an empty variable map and the public formulas. FilterBindingsVisitor then walks
    /// the tree and returns the entity mapping it collected.
    /// </summary>
    public Dictionary<FormulaEntity, List<FormulaEntity>> CollectSetAnalyticFiltersEntities(string inputFormula)
    {
        var parser = new FormulaGenerator(_localizer, new Dictionary<string, string>(), GetPublicFormula());
        var tree = parser.GetTree(inputFormula);
        var filterBindingsVisitor = new FilterBindingsVisitor();
        tree.Access(filterBindingsVisitor);
        return filterBindingsVisitor.Result;
    }

    #region Helpers

    /// <summary>
    /// Lookup order: an ordinal match on alias and data set name, then the same alias in the
    /// application's calendar data set for that name. If both fail, the error kind depends on
    /// whether the data set exists. For example, 'Sales'[Foo] with Sales present throws
    /// FieldNotFoundException naming 'Sales'[Foo], and 'Nope'[Foo] throws
    /// FormulaNotFoundDatasetException naming Nope.
    /// </summary>
    public DataSetFieldDTO GetField(string fieldAlias, string dsName, int appId)
    {
        // Пытаемся найти имя одного из наборов данных
        var dataSetFieldDTO = _applicationDataContainer.DataSetFields.FirstOrDefault(x =>
            string.Equals(x.ColumnAlias, fieldAlias, StringComparison.Ordinal)
            && string.Equals(x.DataSetName, dsName, StringComparison.Ordinal));
        if (dataSetFieldDTO != default(DataSetFieldDTO))
        {
            return dataSetFieldDTO;
        }

        // Пытаемся найти его календарь
        dataSetFieldDTO = _applicationDataContainer.DataSetFields.FirstOrDefault(x =>
            string.Equals(x.ColumnAlias, fieldAlias, StringComparison.Ordinal)
            && string.Equals(x.DataSetName, NamingHelper.GetFullCalendarName(appId, dsName), StringComparison.Ordinal));
        if (dataSetFieldDTO != default(DataSetFieldDTO))
        {
            return dataSetFieldDTO;
        }

        // Если есть набор данных с таким именем, то проблема в поле, диагностируем ошибку в поле
        if (_applicationDataContainer.DataSetFields.Any(x => string.Equals(x.DataSetName, dsName, StringComparison.Ordinal)))
        {
            throw new FieldNotFoundException($"Field '{dsName}'[{fieldAlias}]", $"'{dsName}'[{fieldAlias}]");
        }
        // Если нет поля и набора данных с таким именем, то проблема в наборе данных
        else
        {
            throw new FormulaNotFoundDatasetException("Dataset '" + dsName + "'", dsName);
        }
    }

    /// <summary>
    /// Returns default when no field has this id; callers compare the result with default.
    /// </summary>
    public DataSetFieldDTO GetField(int fieldId)
    {
        return _applicationDataContainer.DataSetFields.FirstOrDefault(x => x.Id == fieldId);
    }

    private static Match[] GetMatches(string sourceStr, string pattern)
    {
        // Compiles a new Regex on every call.
        return new Regex(pattern).Matches(sourceStr).ToArray();
    }

    private static Match[] GetSqlMatches(string sourceStr)
    {
        // The input is trimmed before matching.
        return new Regex(SqlFieldPattern).Matches(sourceStr.Trim()).ToArray();
    }

    #endregion

    /// <summary>
    /// Works in two cached stages. First the additional config is reduced to the filters applicable
    /// to this variable, keyed by the variable and the incoming filters. Then the value is cached
    /// under a key built from the reduced filters, so requests whose filters differ only in filters
    /// that were removed share one value. With caching off, both stages run directly.
    /// </summary>
    public QueryData GetCalculatedVariable(
        List<IBaseExpressionProperties> expressionPropertiesList,
        int appId,
        string variable,
        DataConfigAdditional configAdditional,
        CancellationToken cToken = default)
    {
        AllDataConfigs filters;
        using var tracingScope = _traceEventsLogger.DeriveTraceEventsLogScope("Calculating variable", variable);
        {
            if (_memoryCacheSettings.Enabled)
            {
                var filtersKey = new FiltersKey()
                {
                    Expression = variable,
                    ApplicationId = appId,
                    DataFilters = configAdditional?.DataFilterGroups,
                    RlsFilters = configAdditional?.RlsFilters,
                    VariableOverrides = configAdditional?.VariableOverrides
                };

                var variableKeyString = filtersKey.ToStringKey();
                {
                    // Starts true and is cleared only inside the factory, so the log line appears
                    // only when the stored entry was reused.
                    var fromCache = true;
                    filters = _removedFiltersCache.GetOrSetAsync(
                            variableKeyString,
                            async token =>
                            {
                                fromCache = false;
                                return await RemoveFilters(expressionPropertiesList, appId, variable, configAdditional);
                            },
                            token: cToken)
                        .GetSynchronousResult();
                    if (fromCache)
                        tracingScope.Log("Got from cache");
                }
            }
            else
            {
                filters = RemoveFilters(expressionPropertiesList, appId, variable, configAdditional)
                    .GetSynchronousResult();
            }
        }

        if (_memoryCacheSettings.Enabled)
        {
            // Data and RLS filters come from the reduced config, while variable overrides come
            // from the caller's config.
            var key = new VariableKey
            {
                Expression = variable,
                ApplicationId = appId,
                DataFilters = filters.Additional?.DataFilterGroups,
                RlsFilters = filters.Additional?.RlsFilters,
                VariableOverrides = configAdditional?.VariableOverrides
            };

            // The cache key is the hash code of the VariableKey converted to a string.
            return _variableCache.GetOrSetAsync(
                    key.GetHashCode().ToString(),
                    async _ => await GetVariableValue(appId, variable, filters.Main, filters.Additional!, cToken),
                    token: cToken)
                .GetSynchronousResult();
        }

        return this.GetVariableValue(appId, variable, filters.Main, filters.Additional!, cToken)
            .GetSynchronousResult();
    }

    /// <summary>
    /// Asks the data warehouse handler for the source type to build and run the variable query.
    /// Only the last column is read: if every row holds the same value there, the result is that
    /// value with its field; otherwise, including when there are no rows, it is the string "null".
    /// For example, rows ending 10 and 10 give 10, and rows ending 10 and 12 give "null".
    /// </summary>
    private async Task<QueryData> GetVariableValue(
        int appId,
        string variable,
        Dictionary<string, DataConfig> dataConfigValue,
        DataConfigAdditional configAdditional,
        CancellationToken cToken = default)
    {
        using var tracingScope = _traceEventsLogger.DeriveTraceEventsLogScope($"Variable calculation: {variable}");
        var dataWarehouseHandler = _dataHandlersService.GetDataWarehouseHandler(_applicationDataContainer.DataSource.DataSourceType);
        QueryBuilder queryBuilder = await dataWarehouseHandler.ConstructVariableQuery(appId, dataConfigValue, configAdditional, cToken);
        var queryResult = await dataWarehouseHandler.GetDataSourceQueryResult(_applicationDataContainer.DataSource, true, queryBuilder, maxRows: null, cToken: cToken);
        // The variable's value is taken from the last column of the query result.
        int constantIndex = queryResult.QueryData.FieldData.Count - 1;
        var result = new QueryData(rows: 1, columns: 1);
        if (queryResult.QueryData.QueryResult
                .Select(x => x.Value[constantIndex])
                .Distinct()
                .Count() != 1)
        {
            // In the mismatch case the result carries every field of the query but a single "null"
            // cell.
            result.FieldData.AddRange(queryResult.QueryData.FieldData);
            result.QueryResult[0] = ["null"];
        }
        else
        {
            var t = queryResult.QueryData.QueryResult[0][constantIndex];
            result.FieldData.Add(queryResult.QueryData.FieldData[constantIndex]);
            result.QueryResult[0] = [t];
        }

        return result;
    }

    /// <summary>
    /// Builds a synthetic config: one measures entry named "values" holding a single formula item
    /// titled Value, with the variable's aggregation field ids. The additional part starts from the
    /// caller's original filter groups and RLS filters rather than the current ones, with
    /// DataFilters empty. The data config service then strips filters that do not apply, mutating
    /// these copies.
    /// </summary>
    private async Task<AllDataConfigs> RemoveFilters(
        List<IBaseExpressionProperties> expressionPropertiesList,
        int appId, string variable,
        DataConfigAdditional configAdditional)
    {
        AllDataConfigs filters = new AllDataConfigs()
        {
            Main = new Dictionary<string, DataConfig>
            {
                {
                    "values", new DataConfig(GraphDataConfigSchemaType.measures,
                        [
                            new DataConfigItem(
                                ConfigValueType.formula,
                                new DataConfigItemProperties
                                {
                                    FormulaExpressionPropertiesList = expressionPropertiesList,
                                    Title = "Value",
                                    FieldIds = _formulaFieldsService.GetAggregationFieldIdsFromFormula(variable, appId),
                                    Formula = variable,
                                })
                        ])
                }
            },
            Additional = new DataConfigAdditional
            {
                DataFilterGroups = configAdditional?.OriginalDataFilterGroups is not null
                    ? [..configAdditional?.OriginalDataFilterGroups]
                    : [],
                RlsFilters = configAdditional?.OriginalRlsFilters is not null
                    ? [..configAdditional?.OriginalRlsFilters]
                    : [],
                DataFilters = [],
                OriginalDataFilterGroups = configAdditional?.OriginalDataFilterGroups is not null
                    ? [..configAdditional?.OriginalDataFilterGroups]
                    : [],
            }
        };
        using var removeFiltersTracingScope = _traceEventsLogger.DeriveTraceEventsLogScope("Removing inapplicable filters");
        removeFiltersTracingScope.Log($"Data filters groups count: {filters.Additional.DataFilterGroups.Count}");
        // Sums filters over groups, counting a null group list as zero: groups of 2 and 3 filters
        // log 5.
        removeFiltersTracingScope.Log($"Grouped filters total count: {filters.Additional.DataFilterGroups.Select(g => g.DataFilters?.Count ?? 0).Sum()}");
        removeFiltersTracingScope.Log($"RLS filters count: {filters.Additional.RlsFilters.Count}");
        await _dataConfigService.RemoveAllInapplicableFiltersAsync(filters.Main, filters.Additional, appId);
        return filters;
    }

    /// <summary>
    /// A source-generated regex for the 'DataSet'[alias] pattern, exposed statically.
    /// </summary>
    [GeneratedRegex(SqlFieldPattern)]
    public static partial Regex GetGardeBexFieldRegex();

    /// <summary>
    /// Keys are variable titles with "_variable" appended. Values are the override whose
    /// ExpressionId equals the variable's Id, or else the variable's stored text. For example,
    /// variable Rate with id 4 and an override value of 0.2 gives Rate_variable mapped to 0.2.
    /// ToDictionary throws ArgumentException if two variables share a title.
    /// </summary>
    public Dictionary<string, string> GetVariables(List<VariableOverride>? variableControls)
    {
        return _applicationDataContainer.Variables
            .ToDictionary(
                v => v.Title + "_variable",
                v => variableControls?.Find(c => c.ExpressionId == v.Id)?.Value ?? v.FormulaText);
    }

    /// <summary>
    /// Keys are formula titles with "_public_formula" appended, mapped to their text. Duplicate
    /// titles make ToDictionary throw.
    /// </summary>
    public Dictionary<string, string> GetPublicFormula()
    {
        return _applicationDataContainer.Formulas
            .ToDictionary(
                v => v.Title + "_public_formula",
                v => v.FormulaText);
    }

    /// <summary>
    /// Collects formula items from measures configs plus the formula items of the additional
    /// config. It extracts field ids from each non-empty OriginalFormula, using the SQL extractor
    /// for SQL-mode items. It returns the matching data set fields as a deferred query over the
    /// container.
    /// </summary>
    public IEnumerable<DataSetFieldDTO> GetAllFieldsFromFormulas(DashboardItemInputViewModelOld item, int applicationId)
    {
        var dataConfigItems = item.DataConfigs.Values.Where(x => x.Type == GraphDataConfigSchemaType.measures)
            .SelectMany(x => x.Data)
            .Where(x => x.IsFormula())
            .ToList();
        dataConfigItems.AddRange(GetFormulasFromDataConfigAdditional(item.DataConfigAdditional));
        List<int> fieldIds = new List<int>();
        foreach (var dataConfigItem in dataConfigItems)
        {
            // Only items that already carry an OriginalFormula, as set by HandleFormula,
            // contribute ids.
            if (!string.IsNullOrEmpty(dataConfigItem.Properties.OriginalFormula))
                fieldIds.AddRange(dataConfigItem is not null && dataConfigItem.Properties?.IsSqlMode == true
                    ? _formulaFieldsService.GetFieldIdsFromFormulaSql(dataConfigItem.Properties.OriginalFormula, applicationId)
                    : _formulaFieldsService.GetFieldIdsFromFormula(dataConfigItem.Properties.OriginalFormula, applicationId));
        }

        return _applicationDataContainer.DataSetFields.Where(w => fieldIds.Contains(w.Id));
    }

    // fields used in sort (dataSort, cardSort), filters (formatSourceFields), dataTop and extraHints configs
    private List<DataConfigItem> GetFormulasFromDataConfigAdditional(DataConfigAdditional dataConfigAdditional)
    {
        // Data sort, card sort and top-N items qualify through IsDecoratedFormula, while
        // conditional format sources and extra hints qualify through IsFormula.
        List<DataConfigItem> fieldsInSort = new List<DataConfigItem>();

        if (dataConfigAdditional == null)
            return fieldsInSort;

        if (dataConfigAdditional.DataSort != null)
            fieldsInSort.AddRange(dataConfigAdditional.DataSort.Where(x => x.IsDecoratedFormula()));

        if (dataConfigAdditional.ConditionalFormatSourceFields != null)
            fieldsInSort.AddRange(dataConfigAdditional.ConditionalFormatSourceFields.Where(x => x.IsFormula()));

        if (dataConfigAdditional.ExtraHints != null)
            fieldsInSort.AddRange(dataConfigAdditional.ExtraHints
                .FlatDataConfigs.Values.Where(x => x.IsFormula()));

        if (dataConfigAdditional.DataTop.IsDecoratedFormula())
            fieldsInSort.Add(dataConfigAdditional.DataTop);

        if (dataConfigAdditional.CardSort != null)
            fieldsInSort.AddRange(dataConfigAdditional.CardSort
                .Where(x => x.IsDecoratedFormula()));

        return fieldsInSort;
    }

    /// <summary>
    /// Loads shared formula text by id through First, which throws if the id is unknown. It gives
    /// an untitled item the first 15 characters of the formula's hash as a title and sets
    /// IsHashCodeTitle. Items with empty text stop before parsing. With throwException false, any
    /// exception is dropped and the item keeps whatever changes were made before the failure.
    /// </summary>
    public void PrepareFormulaDataConfigItem(DataConfigItem item, DataConfigAdditional dataConfigAdditional,
        int applicationId, bool throwException = true, bool saveMode = false)
    {
        try
        {
            if (item.Properties.Id != 0)
            {
                item.Properties.Formula =
                    _applicationDataContainer.Formulas.First(x => x.Id == item.Properties.Id).FormulaText;
            }

            if (String.IsNullOrEmpty(item.Properties.Title))
            {
                item.Properties.Title = item.Properties.Formula.GetHash().Substring(0, 15);
                item.Properties.IsHashCodeTitle = true;
            }

            if (string.IsNullOrEmpty(item.Properties.Formula))
            {
                return;
            }
            // HandleFormula returns the same item it was given, so the next two lines keep the
            // values it set, and the third turns a null FieldIds into an empty array.
            var conf = HandleFormula(item, dataConfigAdditional, applicationId, saveMode);
            item.Properties.OriginalFormula = conf.Properties.OriginalFormula;
            item.Properties.Formula = conf.Properties.Formula;
            item.Properties.FieldIds = conf.Properties.FieldIds ?? Array.Empty<int>();
        }
        catch (Exception)
        {
            if (throwException)
                throw;
        }
    }

    /// <summary>
    /// Only items whose Type is formula are prepared, each with saveMode left at false. A null
    /// dictionary does nothing.
    /// </summary>
    public void PrepareDataFlatDataConfig(
        Dictionary<string, DataConfigItem>? flatDataConfigs, DataConfigAdditional dataConfigAdditional, int applicationId,
        bool throwException = true)
    {
        if (flatDataConfigs == null)
        {
            return;
        }

        foreach (var itemConfig in flatDataConfigs.Select(s => s.Value))
        {
            if (itemConfig.Type == ConfigValueType.formula)
                PrepareFormulaDataConfigItem(itemConfig, dataConfigAdditional, applicationId, throwException);
        }
    }

    /// <summary>
    /// Formula items are prepared in full. Field items only get DataType copied from the data set
    /// field with the same id, and are left unchanged when no such field exists. Other item types
    /// and non-measures configs are skipped.
    /// </summary>
    public void PrepareFormulasInDataConfig(
        Dictionary<string, DataConfig>? dataConfigs,
        DataConfigAdditional dataConfigAdditional,
        int applicationId,
        bool throwException = true,
        bool saveMode = false)
    {
        if (dataConfigs == null)
        {
            return;
        }

        // Only measures configs are visited.
        foreach (var itemConfig in dataConfigs.Values
                     .Where(x => x.Type == GraphDataConfigSchemaType.measures).ToList()
                     .SelectMany(x => x.Data))
        {
            switch (itemConfig.Type)
            {
                case ConfigValueType.formula:
                    PrepareFormulaDataConfigItem(itemConfig, dataConfigAdditional, applicationId, throwException);
                    break;
                case ConfigValueType.field:
                    DataSetFieldDTO itemField = _applicationDataContainer.DataSetFields
                        .FirstOrDefault(x =>
                            x.Id == itemConfig.Properties.Id);
                    if (itemField != default(DataSetFieldDTO))
                        itemConfig.Properties.DataType = itemField.DataType;
                    break;
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Order matters here. Sort lists are pruned and suffixed first, and conditional format sources
    /// and top-N are checked next. Filters and formulas are then prepared, which fills the
    /// expression lists that the final constant-formula checks rely on. A null additional config is
    /// logged and ignored.
    /// </summary>
    public void PrepareDataConfigAdditional(
        Dictionary<string, DataConfig>? dataConfigs,
        DataConfigAdditional dataConfigAdditional,
        int applicationId,
        GraphType graphType)
    {
        using var tracingScope = _traceEventsLogger.DeriveTraceEventsLogScope("DataConfigAdditional preparing");

        if (dataConfigAdditional is null)
        {
            tracingScope?.TraceEventsLog.AddLogInfo(nameof(dataConfigAdditional) + " is null");
            return;
        }

        if (dataConfigAdditional.DataSort != null)
        {
            // Sort items without a title are removed before the removal checks below.
            dataConfigAdditional.DataSort.RemoveAll(item => item.Properties.Title == null);
            List<DataConfigItem> itemsForRemove = new List<DataConfigItem>();


            foreach (var dataSortItem in dataConfigAdditional.DataSort)
            {
                // Field sort items are kept only when their id appears among the items of some
                // dimensions config.
                List<int> includedFieldIds = dataConfigs.Values.Where(w => w.Type == GraphDataConfigSchemaType.dimensions)
                    .Select(s => s.Data).SelectMany(s => s).Select(s => s.Properties.Id).ToList();
                // A field sort item is kept only if the same id appears in a dimensions config.
                if (dataSortItem.Properties.Type == ConfigValueType.field &&
                    !includedFieldIds.Contains(dataSortItem.Properties.Id))
                {
                    itemsForRemove.Add(dataSortItem);
                }

                // A decorated formula sort whose Formula is empty is also marked for removal.
                if (dataSortItem.IsDecoratedFormula()
                    && string.IsNullOrEmpty(dataSortItem.Properties.Formula))
                {
                    itemsForRemove.Add(dataSortItem);
                }
            }

            // Removal is done in a separate pass because removing from a List<T> during foreach
            // over it throws InvalidOperationException.
            foreach (var item in itemsForRemove)
            {
                dataConfigAdditional.DataSort.Remove(item);
            }

            // Drops shared formula sorts whose id no longer exists in the container.
            RemoveNonExistentFormulasFromSort(dataConfigAdditional.DataSort);

            if (graphType != GraphType.table)
                //Добавляем к поля сортировки постфикс "_sort", чтобы не дублировались варианты сортировки с иным порядком
                dataConfigAdditional.DataSort = dataConfigAdditional.DataSort.Select(s =>
                {
                    // Table graphs keep their titles. The suffix is appended to the existing item
                    // objects, which the new list still holds.
                    if (s.IsDecoratedFormula())
                        s.Properties.Title += "_sort";
                    return s;
                }).ToList();
        }

        if (dataConfigAdditional.CardSort is { Count: > 0 })
        {
            // Card sorts only get the non-existent shared formula pruning, with no suffix or field
            // check.
            RemoveNonExistentFormulasFromSort(dataConfigAdditional.CardSort);
        }

        if (dataConfigAdditional.ConditionalFormatSourceFields != null)
        {
            //Убираем фильтры, с несуществующими полями
            foreach (DataConfigItem itemConfig in dataConfigAdditional.ConditionalFormatSourceFields.ToList())
            {
                bool existsInFields = itemConfig.Type switch
                {
                    ConfigValueType.field => _applicationDataContainer.DataSetFields
                        .Any(f => f.Id == itemConfig.Properties.Id),
                    ConfigValueType.formula => itemConfig.Properties.Id == 0 ||
                                               _applicationDataContainer.Formulas.Any(f =>
                                                   f.Id == itemConfig.Properties.Id),
                    _ => false
                };

                if (!existsInFields)
                    dataConfigAdditional.ConditionalFormatSourceFields.Remove(itemConfig);
            }
        }

        //add "TopN" postfix for everything provided datatop
        if (dataConfigAdditional.DataTop is not null)
        {
            //remove DataTop config when datatop even exists but no actual period selected
            if (dataConfigs.Values.All(a => a.Type != GraphDataConfigSchemaType.dimensions))
            {
                dataConfigAdditional.DataTop = null;
            }
            else
            {
                dataConfigAdditional.DataTop.Properties.Title += "_TopN";
            }
        }

        if (dataConfigAdditional.TotalsMode != null)
        {
            // TotalsMode is replaced by the prepared copy returned from the data config service.
            dataConfigAdditional.TotalsMode =
                _dataConfigService.PrepareFlatDataConfigs(dataConfigAdditional.TotalsMode);
        }

        //Заполняем поле DataType и FilterValueWithIds в формуле в фильтрах
        _dataConfigService.PrepareDataConfigAdditionalFilters(dataConfigAdditional);
        //Заполняем поля DataType в формуле в сортировке
        PrepareFormulasInDataConfigAdditional(dataConfigAdditional, applicationId);

        if (dataConfigAdditional.ExtraHints is not null)
        {
            foreach (DataConfigItem itemConfig in dataConfigAdditional.ExtraHints.FlatDataConfigs.Values)
            {
                var title = itemConfig.Properties.Title;
                // The user-visible title is kept in FormatName unless it was generated from the
                // formula hash.
                if (!itemConfig.Properties.IsHashCodeTitle)
                {
                    itemConfig.Properties.FormatName = itemConfig.Properties.Title;
                }

                // The title is rebuilt with FormulaHelper.ExtraHintsName from the value it had
                // before FormatName was set.
                itemConfig.Properties.Title = FormulaHelper.ExtraHintsName(title);
            }
        }

        // Removes formula sorts made only of constant expressions, since they cannot order rows.
        // An empty expression list also satisfies All. Items with IsSqlMode true or null are kept,
        // because null == false is false.
        dataConfigAdditional.DataSort?.RemoveAll(item =>
            item.IsDecoratedFormula()
            && item.Properties.IsSqlMode == false
            && item.Properties.FormulaExpressionPropertiesList.All(x => x.IsConstantExpression()));

        dataConfigAdditional.CardSort?.RemoveAll(item =>
            item.IsDecoratedFormula()
            && item.Properties.IsSqlMode == false
            && item.Properties.FormulaExpressionPropertiesList.All(x => x.IsConstantExpression()));

        // A non-SQL top-N formula built only from number, string or math-operation expressions is
        // replaced with TRUE(). The Id is zeroed so the shared formula text is not reloaded, and
        // the item is prepared again with exceptions enabled. An empty expression list also
        // triggers the replacement.
        if (dataConfigAdditional.DataTop?.Properties?.Type == ConfigValueType.formula
            && dataConfigAdditional.DataTop.Properties.IsSqlMode == false
            && dataConfigAdditional.DataTop.Properties.FormulaExpressionPropertiesList.TrueForAll(a =>
                a is INumberExpressionProperties or IStringExpressionProperties or IMathOperationExpressionProperties)
           )
        {
            dataConfigAdditional.DataTop.Properties.Id = 0;
            dataConfigAdditional.DataTop.Properties.Formula = "TRUE()";
            PrepareFormulaDataConfigItem(
                dataConfigAdditional.DataTop,
                dataConfigAdditional,
                applicationId);
        }
    }


    /// <summary>
    /// Removes only shared formula items, those with a non-zero Id, whose id is missing from the
    /// container. Inline formulas and field items stay.
    /// </summary>
    private void RemoveNonExistentFormulasFromSort(List<DataConfigItem> sortItems)
    {
        var formulasIds = sortItems
            .Where(x => x.Properties.Type == ConfigValueType.formula && x.Properties.Id != 0)
            .Select(x => x.Properties.Id);

        var existingFormulasIds = _applicationDataContainer.Formulas
            .Where(x => formulasIds.Contains(x.Id))
            .Select(x => x.Id);

        sortItems.RemoveAll(x =>
            x.Properties.Type == ConfigValueType.formula
            && x.Properties.Id != 0
            && !existingFormulasIds.Contains(x.Properties.Id)
        );
    }

    /// <summary>
    /// Prepares every formula gathered from the additional config, passing that same additional
    /// config as the context for each one.
    /// </summary>
    public void PrepareFormulasInDataConfigAdditional(
        DataConfigAdditional dataConfigAdditional, int applicationId, bool throwException = true, bool saveMode = false)
    {
        using var tracingScope = _traceEventsLogger.DeriveTraceEventsLogScope("Preparing formulas in DataConfigAdditional");

        foreach (DataConfigItem item in GetFormulasFromDataConfigAdditional(dataConfigAdditional))
        {
            PrepareFormulaDataConfigItem(item, dataConfigAdditional, applicationId, throwException, saveMode);
        }
    }
}
