/*
 * Declares two records for duplicate-page detection: one with a page's size, content and text
 * hashes and an issue string, and one for a pair of pages with a kind, an optional changed-pixel
 * ratio and a text-comparability flag.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;
using PdfPig = UglyToad.PdfPig.PdfDocument;
using PdfPigLetter = UglyToad.PdfPig.Content.Letter;
using PdfPigPage = UglyToad.PdfPig.Content.Page;
using PdfPigRectangle = UglyToad.PdfPig.Core.PdfRectangle;
using PdfSharp.Fonts;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SkiaSharp;

namespace Office3Convert.Core;

public sealed record PdfPageDuplicateInfo(int Page, double Width, double Height,
    string ContentSha256, string TextSha256, string Issue);
public sealed record PdfPageDuplicatePair(int FirstPage, int SecondPage,
    string Kind, double? ChangedPixelRatio, bool TextComparable);
