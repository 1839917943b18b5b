using Microsoft.Extensions.Logging.Abstractions;
using PuppeteerSharp;
using Xunit;
using ZaldeTec.Core.Enums;
using ZaldeTec.Core.Interfaces.Generators;
using ZaldeTec.Core.Operations;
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

    // Chrome is Debian's Chromium, linked where BrowserFetcher looks for it (.ci/chromium).
    [Fact]
    public async Task Two_pages_are_printed_in_chrome_and_merged_into_one_pdf()
    {
        await using var generator = new PuppeteerPdfGenerator(NullLogger<PuppeteerPdfGenerator>.Instance);
        var pages = new[] { new PdfPageDto("data:text/html,<h1>one</h1>", null), new PdfPageDto("data:text/html,<h1>two</h1>", null) };

        var result = await generator.GetPdfByUrlsAsync(pages, new PdfGenerateOptions(), ProcessType.Ordinary, CancellationToken.None);

        Assert.Equal(StatusOperation.Success, result.Status);
        Assert.Equal("application/pdf", result.Value.ContentType);
        var pdf = System.Text.Encoding.Latin1.GetString(result.Value.Content);
        Assert.StartsWith("%PDF-", pdf);
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(pdf, @"/Type\s*/Page\b(?!s)").Count);
    }

    [Fact]
    public async Task A_page_that_cannot_be_reached_comes_back_as_an_error_result()
    {
        await using var generator = new PuppeteerPdfGenerator(NullLogger<PuppeteerPdfGenerator>.Instance);

        var result = await generator.GetPdfByUrlAsync(new PdfPageDto("http://127.0.0.1:9/", null), new PdfGenerateOptions(),
            ProcessType.Ordinary, CancellationToken.None);

        Assert.Equal(StatusOperation.Exception, result.Status);
        Assert.IsType<NavigationException>(result.Exception);
    }
}
