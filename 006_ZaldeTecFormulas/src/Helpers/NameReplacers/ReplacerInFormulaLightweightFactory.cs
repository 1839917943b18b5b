/*
 * Wraps another factory and reuses replacers, with one list per name kind. A request returns an
 * existing replacer whose current Formula equals the given text under ordinal comparison, and
 * otherwise creates one through the wrapped factory and stores it.
 */
using ZaldeTec.Formulas.Helpers.NameReplacers.ByRegex;
using ZaldeTec.Formulas.Helpers.NameReplacers.Interfaces;

namespace ZaldeTec.Formulas.Helpers.NameReplacers
{
    public class ReplacerInFormulaLightweightFactory : INameReplacerInFormulaAbstractFactory
    {
        #region Members

        /// <summary>
        /// Only called when no cached replacer matches the requested formula.
        /// </summary>
        private INameReplacerInFormulaAbstractFactory _factory;

        /// <summary>
        /// Each list is searched linearly by current formula text. Replacers rewrite their own
        /// text, so an entry is found by its text after replacements, not the text it was created
        /// with.
        /// </summary>
        private readonly List<INameReplacerInFormula> _datasetFieldNameReplacers = new List<INameReplacerInFormula>();
        private readonly List<INameReplacerInFormula> _dataSetNameReplacers = new List<INameReplacerInFormula>();
        private readonly List<INameReplacerInFormula> _variableReplacers = new List<INameReplacerInFormula>();
        private readonly List<INameReplacerInFormula> _formulaName = new List<INameReplacerInFormula>();

        #endregion


        #region ctor

        public ReplacerInFormulaLightweightFactory(INameReplacerInFormulaAbstractFactory factory)
        {
            _factory = factory;
        }

        #endregion


        #region INameReplacerInFormulaAbstractFactory implementation

        /// <remarks>
        /// For the dataset field replacer, it is necessary to check the value of the dataset name, because this data set name can be different from the sought one.
        /// </remarks>
        public INameReplacerInFormula CreateDataSetFieldNameReplacer(string formula, string dataSetName)
        {
            var createdReplacer = _datasetFieldNameReplacers
                .Find(createdReplacer => createdReplacer.Formula.Equals(formula, StringComparison.Ordinal));

            if (createdReplacer is not null)
            {
                // Replacers that do not implement IDataSetFieldNameReplacer come back unchanged
                // and keep their old dataset name.
                var convertedReplacer = createdReplacer as IDataSetFieldNameReplacer;

                if (convertedReplacer is not null)
                {
                    // The cached instance is shared, so retargeting it changes the dataset name
                    // for every holder of this replacer.
                    convertedReplacer.DatasetName = dataSetName;
                }

                return createdReplacer;
            }
            else
            {
                var createdInstance = _factory.CreateDataSetFieldNameReplacer(formula, dataSetName);
                _datasetFieldNameReplacers.Add(createdInstance);

                return createdInstance;
            }
        }

        public INameReplacerInFormula CreateDataSetNameReplacer(string formula) =>
                    FindOrCreate(formula, _dataSetNameReplacers, _factory.CreateDataSetNameReplacer);

        public INameReplacerInFormula CreateVariableNameReplacer(string formula) =>
                    FindOrCreate(formula, _variableReplacers, _factory.CreateVariableNameReplacer);

        public INameReplacerInFormula CreateFormulaNameReplacer(string formula) =>
                    FindOrCreate(formula, _formulaName, _factory.CreateFormulaNameReplacer);

        #endregion


        #region Privdates

        /// <summary>
        /// For example, asking twice for "[A]+1" returns the same instance. After that instance
        /// renames A to B, its Formula is "[B]+1", so a later request for "[A]+1" creates a new
        /// replacer.
        /// </summary>
        private INameReplacerInFormula FindOrCreate(string formula, List<INameReplacerInFormula> existingReplacers, Func<string, INameReplacerInFormula> createReplacer)
        {
            var createdReplacer = existingReplacers
                .Find(createdReplacer => createdReplacer.Formula.Equals(formula, StringComparison.Ordinal));

            if (createdReplacer is not null)
            {
                return createdReplacer;
            }

            var createdInstance = createReplacer(formula);
            existingReplacers.Add(createdInstance);

            return createdInstance;
        }

        #endregion
    }
}
