using Microsoft.EntityFrameworkCore.Migrations;

namespace ZaldeTec.Database.Migrations
{
    /// <summary>
    /// Repair fuer Datenbanken, bei denen die in
    /// 20260530115127_AddConditionalFormatContainerHideLost angelegte
    /// Spalte SYSTEM_DSETTINGS.FORMULA_CONDITIONAL_FORMATS verloren ging.
    /// </summary>
    public partial class RepairLostFormulaConditionalFormats : Migration
    {
    }
}
