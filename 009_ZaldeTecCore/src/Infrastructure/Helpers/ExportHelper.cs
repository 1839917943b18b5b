/*
 * Merges and reshapes PDF documents with PdfSharp. Every MergePDFs overload reduces to the stream
 * overload, which copies each source's pages in argument order into one new document and saves it
 * to an open memory stream. SplitLongPdf cuts each page of a tall PDF into fixed-height slices.
 * Each slice becomes its own page by drawing the whole source page shifted upward and clipped.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using PdfSharp.Pdf;
using ZaldeTec.Core.Interfaces.FileContents;

using System.IO;
using System.Text;

namespace ZaldeTec.Core.Infrastructure.Helpers;

public static class ExportHelper
{
    public static MemoryStream MergePDFs(params MemoryStream[] pdfs)
    {
        // Registers the code-pages encoding provider so PdfSharp can use legacy code-page
        // encodings that .NET does not include by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var resultStream = new MemoryStream();
        
        using var resultPdf = new PdfDocument();
        foreach (var pdf in pdfs)
        {
            using var pdfSource = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
            for (int i = 0; i < pdfSource.PageCount; i++)
                resultPdf.AddPage(pdfSource.Pages[i]);
        }
        resultPdf.Save(resultStream, closeStream: false);
        return resultStream;
    }
    
    /// <exception cref="ArgumentException"></exception>
    public static MemoryStream MergePDFs(this IEnumerable<IFileContent> pdfs)
    {
        // ContentType is compared exactly, so a value that differs only in case or carries
        // parameters is rejected.
        if (pdfs.Any(x => x.ContentType != "application/pdf"))
            throw new ArgumentException("Files other than PDF format are present in the used array.", nameof(pdfs));
        
        return MergePDFs(pdfs.Select(x => new MemoryStream(x.Content)).ToArray());
    }

    public static MemoryStream MergePDFs(params byte[][] pdfs)
        => MergePDFs(pdfs.Select(x => new MemoryStream(x)).ToArray());

    /// <summary>
    /// Assumes 96 pixels per inch against 72 points per inch, so 100 px becomes 75 pt.
    /// </summary>
    private static double PxToPt(int px) => px * 72.0d / 96.0d;

    public static byte[] SplitLongPdf(byte[] sourcePdf, int pageHeightPx)
    {
        if (sourcePdf is null || sourcePdf.Length == 0)
            throw new ArgumentException("PDF is empty.", nameof(sourcePdf));
        if (pageHeightPx <= 0)
            throw new ArgumentOutOfRangeException(nameof(pageHeightPx));
        
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        
        using var ms = new MemoryStream(sourcePdf);
        using var xPdf = XPdfForm.FromStream(ms);
        
        using var resultPdf = new PdfDocument();
        
        for (int i = 0; i < xPdf.PageCount; i++)
        {
            xPdf.PageIndex = i;

            double fullWidthPt = xPdf.PointWidth;
            double fullHeightPt = xPdf.PointHeight;
            double sliceHeightPt = PxToPt(pageHeightPx);

            // For example, an 1800 pt page with pageHeightPx 1000 gives 750 pt slices and
            // Ceiling(2.4) = 3 pages. The last page keeps the full slice height, so its lower part
            // stays blank.
            int slices = (int)Math.Ceiling(fullHeightPt / sliceHeightPt);

            for (int s = 0; s < slices; s++)
            {
                double sliceTopPt = s * sliceHeightPt;

                var page = resultPdf.AddPage();
                page.Width  = XUnit.FromPoint(fullWidthPt);
                page.Height = XUnit.FromPoint(sliceHeightPt);

                using var g = XGraphics.FromPdfPage(page);

                var state = g.Save();
                g.IntersectClip(new XRect(0, 0, fullWidthPt, sliceHeightPt));
                g.DrawImage(xPdf, 0, -sliceTopPt, fullWidthPt, fullHeightPt);
                g.Restore(state);
            }
        }
        
        using var outStream = new MemoryStream();
        resultPdf.Save(outStream, closeStream: false);
        return outStream.ToArray();
    }
}
