/*
 * Checks that DateFormatGenerator rewrites the application's date format codes as Joda-style
 * patterns and classifies a format as a date, a time or a date-time.
 */
using ZaldeTec.Core.Enums;
using ZaldeTec.Formulas.DateFormat.Generator;
using Xunit;

namespace ZaldeTec.Tests.Formulas;

public class DateFormatGeneratorTests
{
    /// <summary>
    /// Traced code by code: WWWW→EEEE, DD→dd, YYYY→yyyy, hh→HH, PM→a. The dots, colons, comma and
    /// spaces pass through unchanged.
    /// </summary>
    [Fact]
    public void GetJodaFormat_TranslatesFormatCodesAndKeepsSeparators()
        => Assert.Equal("EEEE, dd.MM.yyyy HH:mm:ss.SSS a",
            DateFormatGenerator.GetJodaFormat("WWWW, DD.MM.YYYY hh:mm:ss.SSS PM"));

    [Theory]
    [InlineData("DD.MM.YYYY", ASTNodeType.Date)]
    [InlineData("hh:mm", ASTNodeType.Time)]
    [InlineData("DD.MM.YYYY hh:mm:ss", ASTNodeType.DateTime)]
    public void GetDateFormatASTNodeType_TellsDateTimeAndDateTimeFormatsApart(string format, ASTNodeType expected)
        => Assert.Equal(expected, DateFormatGenerator.GetDateFormatASTNodeType(format));
}
