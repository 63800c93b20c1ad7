/*
 * Converts selected PDF pages to a Word .doc by running an external office.exe in a temporary
 * folder, checking its output before copying it to the destination. ConvertAsync calls CheckTool
 * to compare the executable's SHA-256 with a fixed hash, then writes the selected pages to
 * input.pdf and runs the tool under a timeout. It then hands output.doc to
 * LegacyWordDocumentValidator.IsValid. The validator accepts an RTF file whose brace structure and
 * content markers check out, or a compound binary file whose directory lists the streams expected
 * for a Word document or, on request, a workbook.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public sealed class LegacyPdfWordBackend
{
    private readonly IToolRunner toolRunner;
    /// <summary>
    /// Uppercase hex with no separators, the same form CheckTool builds, because the comparison is
    /// ordinal and case-sensitive.
    /// </summary>
    private const string CertifiedHash = "36488087071DCA613F4BCB66FD336CF4F1E24EB125E3F8DCCDCF68E61B71D0F9";

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetShortPathName(string path, StringBuilder buffer, int length);

    public LegacyPdfWordBackend(IToolRunner? runner = null) => toolRunner = runner ?? new ToolRunner();

    /// <summary>
    /// Returns null when the tool is usable and a user-facing message otherwise; read errors become
    /// a message rather than an exception.
    /// </summary>
    internal static string? CheckTool(string toolsDirectory)
    {
        string tool = Path.Combine(toolsDirectory, "office.exe");
        if (!File.Exists(tool)) return "Legacy DOC fallback requires the certified Tools/office.exe.";
        try
        {
            using var stream = File.OpenRead(tool);
            using var sha = SHA256.Create();
            // BitConverter gives "AB-CD-..." text, so removing dashes yields the uppercase hex
            // form compared with CertifiedHash.
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "") == CertifiedHash
                ? null : "office.exe differs from the validated original; legacy DOC fallback is disabled.";
        }
        catch (IOException) { return "The legacy DOC executable could not be read."; }
        catch (UnauthorizedAccessException) { return "The legacy DOC executable could not be read."; }
    }

    /// <summary>
    /// Checks the tool before creating any folder, so a rejected tool leaves no temp files behind.
    /// </summary>
    public async Task ConvertAsync(ConversionRequest request, string input, string output, Action<string> log,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string? check = CheckTool(request.ToolsDirectory);
        if (check is not null) throw new InvalidOperationException(check);
        string scratch = Path.Combine(Path.GetTempPath(), "Office3LegacyWord", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(scratch);
        try
        {
            // The tool receives only ASCII paths; the folder is created first because a short path
            // can only be looked up for an existing folder.
            string ascii = AsciiPath(scratch);
            File.Copy(Path.Combine(request.ToolsDirectory, "office.exe"), Path.Combine(scratch, "office.exe"));
            using (var source = string.IsNullOrWhiteSpace(request.InputPassword)
                ? PdfSharp.Pdf.IO.PdfReader.Open(input, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)
                : PdfSharp.Pdf.IO.PdfReader.Open(input, request.InputPassword,
                    PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
            {
                using var selected = new PdfSharp.Pdf.PdfDocument();
                selected.Version = 14;
                // The range is parsed against the source page count, giving zero-based indexes
                // copied in that order into a PDF 1.4 document.
                foreach (int index in string.IsNullOrWhiteSpace(request.PageRange)
                    ? PdfPageRangeParser.AllPageIndexes(source.PageCount)
                    : PdfPageRangeParser.ParsePageIndexes(request.PageRange!, source.PageCount))
                { token.ThrowIfCancellationRequested(); selected.AddPage(source.Pages[index]); }
                selected.Save(Path.Combine(scratch, "input.pdf"));
            }

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Zero or negative timeout settings fall back to 300 seconds.
            timeout.CancelAfter(TimeSpan.FromSeconds(request.WorkerTimeoutSeconds > 0 ? request.WorkerTimeoutSeconds : 300));
            log("Using isolated legacy PDF-to-DOC fallback: RTF content under the original DOC name; layout and editability may differ from DOCX.");
            try
            {
                var result = await toolRunner.RunAsync(Path.Combine(ascii, "office.exe"), new[]
                { "--src=" + Path.Combine(ascii, "input.pdf"), "--dest=" + Path.Combine(ascii, "output.doc"), "--xp" },
                    ascii, timeout.Token).ConfigureAwait(false);
                if (!result.Succeeded)
                    throw new InvalidOperationException("Legacy PDF-to-DOC failed with exit code " + result.ExitCode + ".");
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // Only the linked timeout fired here, since the caller's token is not cancelled.
                throw new TimeoutException("Legacy PDF-to-DOC exceeded the configured timeout.");
            }

            // A cancellation that arrives after a successful run still stops the job before
            // anything reaches the output.
            token.ThrowIfCancellationRequested();
            string temporary = Path.Combine(scratch, "output.doc");
            // The tool's success code is not enough: the file must pass as RTF or as a Word binary
            // before it may replace output.
            if (!LegacyWordDocumentValidator.IsValid(temporary))
                throw new InvalidDataException("Legacy PDF-to-DOC returned missing or invalid Word output.");
            Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            // Overwrites any existing output; the parent folder is created first so a new target
            // folder works.
            File.Copy(temporary, output, true);
        }
        finally
        {
            // Cleanup failures are ignored so they cannot hide the conversion's result or error.
            try { Directory.Delete(scratch, true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Returns the path unchanged if it is all ASCII; otherwise uses the short path, failing when
    /// the call returns 0 or non-ASCII characters remain.
    /// </summary>
    private static string AsciiPath(string path)
    {
        if (path.All(c => c < 128)) return path;
        var sb = new StringBuilder(32768);
        if (GetShortPathName(path, sb, sb.Capacity) == 0 || sb.ToString().Any(c => c >= 128))
            throw new InvalidOperationException("Legacy DOC fallback needs an accessible ASCII TEMP directory.");
        return sb.ToString();
    }
}

internal static class LegacyWordDocumentValidator
{
    /// <summary>
    /// Requires the file to start with "{\rtf" and then runs the full IsValid check, so a Word
    /// binary never passes here.
    /// </summary>
    internal static bool IsValidRtf(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            var header = new byte[5];
            return stream.Read(header, 0, header.Length) == header.Length &&
                Encoding.ASCII.GetString(header) == @"{\rtf" && IsValid(path);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// With binaryOnly false, an RTF prefix routes the file to the RTF check. Otherwise the file
    /// must be a compound binary: its sectors are read through the allocation table, and the chain
    /// of sectors starting at header offset 48 is scanned in 128-byte entries for named streams.
    /// spreadsheet selects which streams count as success.
    /// </summary>
    internal static bool IsValid(string path, bool binaryOnly = false, bool spreadsheet = false)
    {
        try
        {
            using (var stream = File.OpenRead(path))
            {
                var prefix = new byte[5];
                if (!binaryOnly && stream.Read(prefix, 0, prefix.Length) == prefix.Length &&
                    Encoding.ASCII.GetString(prefix) == @"{\rtf")
                    return HasValidRtfStructure(path);
            }
            using var reader = new BinaryReader(File.OpenRead(path));
            // At least the 512-byte header plus one more 512-byte sector must exist.
            if (reader.BaseStream.Length < 1024) return false;
            byte[] header = reader.ReadBytes(512);
            if (!header.Take(8).SequenceEqual(new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 }) ||
                BitConverter.ToUInt16(header, 28) != 0xFFFE) return false;
            ushort shift = BitConverter.ToUInt16(header, 30);
            ushort major = BitConverter.ToUInt16(header, 26);
            // Only two shapes pass: version 3 with 2^9 = 512-byte sectors, or version 4 with 2^12
            // = 4096-byte sectors.
            if ((major != 3 || shift != 9) && (major != 4 || shift != 12)) return false;
            int size = 1 << shift;
            if (reader.BaseStream.Length % size != 0) return false;
            // The header occupies the first sector-sized block, so sector n starts at (n + 1) ×
            // size; a 10240-byte file with 512-byte sectors has 10240 / 512 − 1 = 19 sectors.
            long sectorCount = reader.BaseStream.Length / size - 1;
            uint difCount = BitConverter.ToUInt32(header, 44);
            // The header holds at most 109 table-sector numbers, from offset 76 on; the field at
            // 72 must be zero, so no entries can live outside the header.
            if (difCount > 109 || difCount == 0 || BitConverter.ToUInt32(header, 72) != 0) return false;
            var fat = new List<uint>();
            for (int i = 0; i < difCount; i++)
            {
                uint sector = BitConverter.ToUInt32(header, 76 + i * 4);
                if (sector >= sectorCount) return false;
                reader.BaseStream.Position = (sector + 1L) * size;
                // Each table sector adds size / 4 entries, each giving the next sector in a chain.
                for (int j = 0; j < size / 4; j++) fat.Add(reader.ReadUInt32());
            }

            uint next = BitConverter.ToUInt32(header, 48);
            var visited = new HashSet<uint>();
            bool word = false, records = false, workbook = false;
            while (next != 0xFFFFFFFE)
            {
                // visited stops cycles, and the 64-sector cap bounds the work on a hostile or
                // corrupt chain.
                if (next >= sectorCount || next >= fat.Count || !visited.Add(next) || visited.Count > 64) return false;
                reader.BaseStream.Position = (next + 1L) * size;
                byte[] block = reader.ReadBytes(size);
                for (int offset = 0; offset < size; offset += 128)
                {
                    ushort length = BitConverter.ToUInt16(block, offset + 64);
                    // Only entries whose type byte is 2 are checked as streams; all other entries
                    // are skipped.
                    if (block[offset + 66] != 2) continue;
                    // The length counts bytes of UTF-16 text plus a 2-byte terminator, so it must
                    // be even and from 2 to 64.
                    if (length < 2 || length > 64 || length % 2 != 0) return false;
                    string name = Encoding.Unicode.GetString(block, offset, length - 2);
                    ulong size64 = BitConverter.ToUInt64(block, offset + 120);
                    // A declared stream size larger than the whole file marks the file as invalid.
                    if (size64 > (ulong)reader.BaseStream.Length) return false;
                    if (name == "WordDocument" && size64 >= 32) word = true;
                    if ((name == "0Table" || name == "1Table") && size64 > 0) records = true;
                    if ((name == "Workbook" || name == "Book") && size64 >= 4) workbook = true;
                }
                next = fat[(int)next];
            }
            // A Word result needs both a WordDocument stream of at least 32 bytes and a non-empty
            // 0Table or 1Table stream.
            return spreadsheet ? workbook : word && records;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Walks the raw bytes, tracking brace depth. Only whitespace may follow the outermost group,
    /// and a \pard or \pict control word must appear. Files over 64 MiB are rejected before
    /// reading.
    /// </summary>
    private static bool HasValidRtfStructure(string path)
    {
        if (new FileInfo(path).Length > 64L * 1024 * 1024) return false;
        byte[] bytes = File.ReadAllBytes(path);
        int depth = 0;
        bool content = false;
        for (int i = 0; i < bytes.Length; i++)
        {
            byte value = bytes[i];
            // Once the top-level group closes, only tab, LF, CR or space may follow; the first
            // byte is exempt because it is the opening brace.
            if (depth == 0 && i > 0 && value is not (9 or 10 or 13 or 32)) return false;
            if (value == '{') { depth++; continue; }
            if (value == '}') { if (--depth < 0) return false; continue; }
            if (value != '\\') continue;
            if (++i >= bytes.Length) return false;
            // \\, \{ and \} are escaped characters and count as neither braces nor control words.
            if (!(bytes[i] is (byte)'\\' or (byte)'{' or (byte)'}'))
            {
                int start = i;
                while (i < bytes.Length && bytes[i] is >= (byte)'a' and <= (byte)'z') i++;
                string word = Encoding.ASCII.GetString(bytes, start, i - start);
                if (word is "pard" or "pict") content = true;
                if (word == "bin")
                {
                    int length = 0;
                    if (i >= bytes.Length || bytes[i] is < (byte)'0' or > (byte)'9') return false;
                    while (i < bytes.Length && bytes[i] is >= (byte)'0' and <= (byte)'9')
                    {
                        // Checking before each multiply keeps length below about ten times the
                        // file size, which stays far from int overflow.
                        if (length > bytes.Length / 10) return false;
                        length = length * 10 + bytes[i++] - '0';
                    }
                    if (i < bytes.Length && bytes[i] == ' ') i++;
                    if (length < 0 || length > bytes.Length - i) return false;
                    // Skips the \bin payload so braces inside binary data do not change depth;
                    // "\bin3 {{{" skips exactly the three braces.
                    i += length;
                }
                // Steps back one byte so the loop increment lands on the first byte after the
                // control word; with no letters read, the byte after the backslash is then scanned
                // as ordinary text.
                i--;
            }
        }
        return depth == 0 && content;
    }
}
