using ZaldeTec.Formulas.DateFormat.Generator;
using Xunit;

namespace ZaldeTec.Tests.Formulas;

public class DateFormatGeneratorTests
{
    [Fact]
    public void GetJodaFormat_TranslatesFormatCodesAndKeepsSeparators()
        => Assert.Equal("EEEE, dd.MM.yyyy HH:mm:ss.SSS a",
            DateFormatGenerator.GetJodaFormat("WWWW, DD.MM.YYYY hh:mm:ss.SSS PM"));
}
