// Stands in for Paroxe.PdfRenderer: the two types the project's PDF interface names (types only).
namespace Paroxe.PdfRenderer
{
    public class PDFPage { }

    public class PDFColoredRect { }
}
