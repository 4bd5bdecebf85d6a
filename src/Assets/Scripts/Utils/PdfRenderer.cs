/*
 * Interface supplying, for a PDF page, its colored background rectangles.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Paroxe.PdfRenderer

{
	public interface IPDFColoredRectListProvider
	{
		IList<PDFColoredRect> GetBackgroundColoredRectList(PDFPage page);
	}
}
