using Microsoft.Extensions.Logging.Abstractions;
using Xunit;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Generators;
using ZaldeTec.Core.Operations;
using ZaldeTec.ExportPDF.Exceptions;
using ZaldeTec.ExportPDF.Generators;
using ZaldeTec.ExportPDF.Options;

namespace ZaldeTec.Tests.ExportPDF;

public class PdfExportTests
{
    [Fact]
    public void Only_the_custom_format_takes_the_given_size()
    {
        Assert.Equal((1080, 1920), new PdfGenerateOptions(PdfPaperFormat.Custom, Width: 1920, Height: 1080).CustomSize);
        Assert.Equal((1190, 1683), new PdfGenerateOptions(PdfPaperFormat.A4, Width: 1920, Height: 1080).CustomSize);
    }

    // No Chrome has been downloaded for the test run, so the generator must report it, not throw.
    [Fact]
    public async Task Without_chrome_the_generator_returns_a_browser_not_installed_error()
    {
        await using var generator = new PuppeteerPdfGenerator(NullLogger<PuppeteerPdfGenerator>.Instance);

        var result = await generator.GetPdfByUrlAsync(new PdfPageDto("http://localhost/", null), new PdfGenerateOptions(),
            ProcessType.Ordinary, CancellationToken.None);

        Assert.Equal(StatusOperation.Exception, result.Status);
        Assert.IsType<BrowserNotInstalledException>(result.Exception);
    }
}
