using Microsoft.Extensions.Logging.Abstractions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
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

    // .ci/chromium links Debian's Chromium where BrowserFetcher looks (beside the test binaries), as CI does before the
    // tests. Pages come back merged into one PDF in their order: a page with its own height as one sheet of that height
    // and the options' width (1190 px for A4), the others on A4 sheets of the options' orientation.
    [Fact]
    public async Task The_generator_prints_the_pages_into_one_pdf_in_their_order()
    {
        await using var generator = new PuppeteerPdfGenerator(NullLogger<PuppeteerPdfGenerator>.Instance);

        var result = await generator.GetPdfByUrlsAsync([new("data:text/html,<p>one</p>", 600), new("data:text/html,<p>two</p>", null)],
            new PdfGenerateOptions(PdfPaperFormat.A4, PdfOrientation.Landscape), ProcessType.Ordinary, CancellationToken.None);

        Assert.True(result.Status == StatusOperation.Success, result.Exception?.ToString());
        Assert.Equal("application/pdf", result.Result!.ContentType);
        using var pdf = PdfReader.Open(new MemoryStream(result.Result.Content), PdfDocumentOpenMode.Import);
        // Points are 3/4 of CSS pixels: 1190 × 600 px, then A4 (842 × 595 pt) lying, each to a point.
        Assert.Collection(pdf.Pages.Cast<PdfPage>(),
            p => Assert.True(Math.Abs(p.Width.Point - 892.5) < 1 && Math.Abs(p.Height.Point - 450) < 1, $"{p.Width.Point} × {p.Height.Point}"),
            p => Assert.True(Math.Abs(p.Width.Point - 842) < 1 && Math.Abs(p.Height.Point - 595) < 1, $"{p.Width.Point} × {p.Height.Point}"));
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
