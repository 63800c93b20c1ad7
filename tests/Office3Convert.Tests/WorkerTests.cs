using System.Diagnostics;
using Office3Convert.Core;
using PdfSharp.Pdf;

namespace Office3Convert.Tests;

// Round trips through the real Worker process, which the build places beside the test assembly.
public class WorkerTests
{
    /// <summary>
    /// If the locator finds no Worker, this throws FileNotFoundException, so the tests fail with a
    /// clear message instead of a null path.
    /// </summary>
    private static string Worker => LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException("The Worker is not built beside the tests.");

    private static string NewFolder() => Directory.CreateTempSubdirectory("o3c-worker-").FullName;

    /// <summary>
    /// PDFsharp writes a minimal one-page PDF to use as a real input file.
    /// </summary>
    private static string OnePagePdf(string folder)
    {
        var path = Path.Combine(folder, "one.pdf");
        using var document = new PdfDocument();
        document.AddPage();
        document.Save(path);
        return path;
    }

    /// <summary>
    /// The tools directory is the input's own folder, and outputs go to an "out" folder beside the
    /// input.
    /// </summary>
    private static ConversionRequest Request(ConversionOperation operation, string input) => new()
    {
        Operation = operation, InputFiles = [input], ToolsDirectory = Path.GetDirectoryName(input)!,
        OutputDirectory = Path.Combine(Path.GetDirectoryName(input)!, "out")
    };

    [Fact]
    public async Task PaidOperationComesBackWithTheLicenceRefusal()
    {
        var error = await Assert.ThrowsAsync<WorkerConversionException>(() =>
            new LegacyBridgeClient().ConvertAsync(Request(ConversionOperation.BurstPdf, OnePagePdf(NewFolder())), Worker));

        Assert.Contains(ProductPermissionService.PaidUnlockInstructions, error.Message);
    }

    [Fact]
    public async Task OfficeOperationIsForwardedToTheWorkerAndComesBackRefusedWithoutOffice()
    {
        var input = Path.Combine(NewFolder(), "letter.docx");
        File.WriteAllBytes(input, [0x50, 0x4B, 0x03, 0x04]);

        // WordToPdf is free, so it passes the licence check; outside the Worker the engine forwards it.
        var error = await Assert.ThrowsAsync<WorkerConversionException>(() =>
            new ConversionEngine().ConvertAsync(Request(ConversionOperation.WordToPdf, input)));

        Assert.Contains("COM automation is not registered", error.Message);
        // The failure is classified into the OfficeCom category as well as carrying the message.
        Assert.Equal(FailureCategoryClassifier.OfficeCom, error.ErrorCategory);
    }

    [Fact]
    public async Task HealthReportComesFromTheWorkerProcess()
    {
        // A fresh empty folder is probed; the capability error text becomes the assertion message
        // if the probe fails.
        var health = await new WorkerHealthProbe().ProbeTypedAsync(null, NewFolder(), default);

        Assert.True(health.Succeeded, health.CapabilityError);
        // The list of capabilities reported by the worker must include PDFsharp.
        Assert.Contains(health.Capabilities!.Items, item => item.Id == "PDFsharp");
    }

    [Fact]
    public async Task CancellationKillsTheWorker()
    {
        // A process in the Worker's place that runs a minute: however late the cancellation is seen
        // under load, only a kill ends the call within the bound below.
        var folder = NewFolder();
        var worker = Path.Combine(folder, OperatingSystem.IsWindows() ? "worker.cmd" : "worker");
        File.WriteAllText(worker, OperatingSystem.IsWindows() ? "@ping -n 60 127.0.0.1 >nul" : "#!/bin/sh\nsleep 60\n");
        // The script needs execute permission before it can be launched as the worker on Unix.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(worker, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var clock = Stopwatch.StartNew();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new LegacyBridgeClient().ConvertAsync(Request(ConversionOperation.BurstPdf, OnePagePdf(folder)), worker, cancellationToken: cancel.Token));
        // The 30-second bound is half the script's 60-second run, so only a killed process
        // finishes within it.
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(30));
    }
}
