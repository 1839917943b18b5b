using ZaldeTec.ApiControllers.Formulas;
using ZaldeTec.Database.DbContext;
using ZaldeTec.Formulas.GardeBex.Exceptions;
using ZaldeTec.Formulas.Helpers.NameReplacers;
using ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex;
using ZaldeTec.Formulas.Helpers.NameReplacers.ByTree;
using ZaldeTec.Formulas.Helpers.NameReplacers.Decorators.SuppressException;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;
using ZaldeTec.Formulas.Helpers.Validators;
using ZaldeTec.Repositories.Interfaces.Exppression;
using ZaldeTec.Services.Interfaces;
using ZaldeTec.Services.Interfaces.RepositoryService;
using Microsoft.Extensions.Localization;

namespace ZaldeTec.Services.RepositoryService;

/// <summary>
/// ModifyExpressionService for data set replacement (the IDataSetReplacerFactory registration): when
/// data set and field names are rewritten in stored formulas, a formula whose text does not parse
/// (FormulaSyntaxException of the tree replacer) is left as it is instead of stopping the whole
/// replacement. SQL-mode formulas are rewritten by regular expressions, which do not parse.
/// </summary>
public sealed class ModifyExpressionServiceWithSuppressSyntaxErrors : ModifyExpressionService
{
    public ModifyExpressionServiceWithSuppressSyntaxErrors(IExpressionApplicationReferenceRepository expressionApplicationReferenceRepository,
        IExpressionRepository expressionRepository,
        INestedExpressionReferenceRepository nestedExpressionReferenceRepository,
        IExpressionFieldReferenceRepository expressionFieldReferenceRepository,
        IApplicationDataContainer applicationDataContainer,
        IStringLocalizer<FormulasApiController> localizerFormulasApiController,
        IFormulaFieldsService formulaFieldsService,
        ITransactionManager<ZaldeTecDatabaseContext> transactionManager,
        IVariableTitleValidator variableTitleValidator)
        : base(expressionApplicationReferenceRepository, expressionRepository, nestedExpressionReferenceRepository,
            expressionFieldReferenceRepository, applicationDataContainer, localizerFormulasApiController,
            formulaFieldsService, transactionManager, variableTitleValidator)
    {
    }

    protected override INameReplacerInFormulaAbstractFactory ResolveNameReplacerFactoryBySqlMode(bool isSqlMode,
        ref INameReplacerInFormulaAbstractFactory? factoryByRegex,
        ref INameReplacerInFormulaAbstractFactory? factoryByTree)
    {
        return isSqlMode
            ? factoryByRegex ??= new NameReplacerInFormulaByRegexFactory()
            : factoryByTree ??= new ExceptionSuppressorForNameReplacerFactory<FormulaSyntaxException>(new NameReplacerInFormulaByTreeFactory());
    }
}
