/*
 * Immutable value pairing a formula entity with its ETL table type and metadata field id; as a
 * readonly record struct, two instances are equal when all three properties match.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.GardeBex.Models;

namespace ZaldeTec.Formulas.Models
{
    public readonly record struct GardeBexField
    {
        /// <summary>
        /// Wraps dataset and field into a FormulaEntity, then chains to the main constructor.
        /// </summary>
        public GardeBexField(string dataset, EtlTableType etlTableType, string field, int metaFieldId)
            : this(new FormulaEntity(dataset, field), etlTableType, metaFieldId)
        { }

        public GardeBexField(FormulaEntity formulaEntity, EtlTableType etlTableType, int metaFieldId)
        {
            FormulaEntity = formulaEntity;
            EtlTableType = etlTableType;
            FieldId = metaFieldId;
        }

        public FormulaEntity FormulaEntity { get; }

        public EtlTableType EtlTableType { get; }

        public int FieldId { get; }
    }
}
