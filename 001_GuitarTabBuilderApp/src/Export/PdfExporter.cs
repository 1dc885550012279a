using PdfSharp.Drawing;
using PdfSharp.Pdf;
using GuitarTabBuilder.App.Rendering;

namespace GuitarTabBuilder.App.Export;

/// <summary>
/// Writes the score to a PDF file, one PDF page per score page.
/// </summary>
internal static class PdfExporter
{
    public static void Export(ScoreView view, string path, string title)
    {
        using var document = new PdfDocument();
        document.Info.Title = title;

        // The score draws all its pages stacked on one canvas in 1/96-inch units. Each PDF page
        // renders the whole canvas through a surface that keeps only that page's band, shifted up
        // so the page's top lands on the PDF page's origin.
        foreach (double topY in view.GetPageTopYs())
        {
            var page = document.AddPage();
            page.Width = XUnit.FromPresentation(PageMetrics.PageWidth);
            page.Height = XUnit.FromPresentation(PageMetrics.PageHeight);
            using var gfx = XGraphics.FromPdfPage(page, XGraphicsUnit.Presentation);
            gfx.TranslateTransform(0, -topY);
            view.RenderForExport(new PdfRenderSurface(gfx, topY, topY + PageMetrics.PageHeight));
        }

        document.Save(path);
    }
}
