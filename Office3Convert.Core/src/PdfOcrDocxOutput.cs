/*
 * Pairs the path of a DOCX produced by OCR of a PDF with its OCR quality metrics.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using UglyToad.PdfPig;
namespace Office3Convert.Core;
public sealed record PdfOcrDocxOutput(string OutputPath, OcrQualityMetrics QualityMetrics);
