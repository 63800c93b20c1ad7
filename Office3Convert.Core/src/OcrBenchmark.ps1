# OCR benchmark (PowerShell 7). OcrBenchmarkDesktopRunner embeds this script as
# Office3Convert.OcrBenchmark.ps1 and starts it with the confirmed manifest it wrote. For each case
# the product CLI runs PdfOcrText into OutputDirectory\cases\<id>; the recognised text is compared
# with the human reference text and OutputDirectory\summary.json (schemaVersion 2) is written.
# Exit codes: 0 all cases ran (and, with -RequireCaseThresholds, passed), 2 a case missed its
# thresholds, 3 a case could not run.
param(
    [Parameter(Mandatory = $true)][string]$ManifestPath,
    [Parameter(Mandatory = $true)][string]$CliPath,
    [Parameter(Mandatory = $true)][string]$OutputDirectory,
    [string]$Engine = 'Auto',
    [string]$Preprocessing = 'None',
    [int]$Dpi = 144,
    [Parameter(Mandatory = $true)][string]$ToolsDirectory,
    [switch]$RequireCaseThresholds
)
$ErrorActionPreference = 'Stop'
Set-StrictMode -Version 3

Add-Type -TypeDefinition @'
public static class OcrBenchmarkDistance
{
    // Levenshtein distance with two rows, so memory stays linear in the reference length.
    public static int Edits(int[] reference, int[] hypothesis)
    {
        var previous = new int[hypothesis.Length + 1];
        var current = new int[hypothesis.Length + 1];
        for (int j = 0; j <= hypothesis.Length; j++) previous[j] = j;
        for (int i = 1; i <= reference.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= hypothesis.Length; j++)
            {
                int substitution = previous[j - 1] + (reference[i - 1] == hypothesis[j - 1] ? 0 : 1);
                current[j] = System.Math.Min(substitution, System.Math.Min(previous[j] + 1, current[j - 1] + 1));
            }
            var swap = previous; previous = current; current = swap;
        }
        return previous[hypothesis.Length];
    }
}
'@

function Normalize([string]$text) {
    # Page headers written by the CLI are not recognised text; whitespace runs count as one space.
    $lines = $text -split "`r?`n" | Where-Object { $_ -notmatch '^--- Page \d+ ---$' }
    return (($lines -join ' ') -replace '\s+', ' ').Trim()
}

# The leading comma keeps a one-element or empty array from being unrolled on return.
function Codes([string]$text) { return , ([int[]][char[]]$text) }

function WordCodes([string[]]$words, [System.Collections.Generic.Dictionary[string, int]]$ids) {
    return , ([int[]]@($words | ForEach-Object {
        if (-not $ids.ContainsKey($_)) { $ids[$_] = $ids.Count }
        $ids[$_]
    }))
}

$manifest = Get-Content -LiteralPath $ManifestPath -Raw -Encoding utf8 | ConvertFrom-Json
New-Item -ItemType Directory -Path $OutputDirectory -Force | Out-Null
$results = [System.Collections.Generic.List[object]]::new()
$charEdits = 0; $charTotal = 0; $wordEdits = 0; $wordTotal = 0
$errors = 0; $misses = 0

foreach ($case in $manifest.cases) {
    $folder = $case.id -replace '[^A-Za-z0-9._-]', '_'
    $caseDirectory = Join-Path $OutputDirectory (Join-Path 'cases' $folder)
    New-Item -ItemType Directory -Path $caseDirectory -Force | Out-Null
    $entry = [ordered]@{ id = $case.id; status = 'error'; pageRange = [string]$case.pageRange; cer = $null; wer = $null; qualityGatePassed = $null; errorMessage = $null }
    try {
        $arguments = @('--operation', 'PdfOcrText', '--input', $case.inputPath, '--output', $caseDirectory,
            '--tools', $ToolsDirectory, '--ocr-language', $case.language, '--ocr-engine', $Engine,
            '--ocr-preprocess', $Preprocessing, '--dpi', [string]$Dpi, '--json')
        if ($case.pageRange) { $arguments += @('--page-range', $case.pageRange) }
        & $CliPath @arguments *> (Join-Path $caseDirectory 'cli-output.log')
        if ($LASTEXITCODE -ne 0) { throw "CLI exit code $LASTEXITCODE" }
        $outputs = @(Get-ChildItem -LiteralPath $caseDirectory -Filter '*_ocr.txt' -File)
        if ($outputs.Count -ne 1) { throw "expected one recognised text file, found $($outputs.Count)" }
        $hypothesis = Normalize (Get-Content -LiteralPath $outputs[0].FullName -Raw -Encoding utf8)
        $reference = Normalize (Get-Content -LiteralPath $case.referenceTextPath -Raw -Encoding utf8)
        if ($reference.Length -eq 0) { throw 'reference text is empty' }
        $chars = [OcrBenchmarkDistance]::Edits((Codes $reference), (Codes $hypothesis))
        $ids = [System.Collections.Generic.Dictionary[string, int]]::new()
        $referenceWords = @($reference -split ' ')
        $hypothesisWords = @(if ($hypothesis.Length -gt 0) { $hypothesis -split ' ' })
        $words = [OcrBenchmarkDistance]::Edits((WordCodes $referenceWords $ids), (WordCodes $hypothesisWords $ids))
        $charEdits += $chars; $charTotal += $reference.Length; $wordEdits += $words; $wordTotal += $referenceWords.Count
        $entry.cer = $chars / $reference.Length
        $entry.wer = $words / $referenceWords.Count
        $entry.qualityGatePassed = ($entry.cer -le [double]$case.maxCer) -and ($entry.wer -le [double]$case.maxWer)
        $entry.status = if ($entry.qualityGatePassed) { 'passed' } else { 'failed' }
        if (-not $entry.qualityGatePassed) { $misses++ }
    }
    catch {
        $errors++
        $entry.errorMessage = $_.Exception.Message
    }
    $results.Add([pscustomobject]$entry)
}

$summary = [ordered]@{
    schemaVersion = 2
    engine = $Engine
    preprocessing = $Preprocessing
    dpi = $Dpi
    characterErrorRate = if ($charTotal -gt 0) { $charEdits / $charTotal } else { $null }
    wordErrorRate = if ($wordTotal -gt 0) { $wordEdits / $wordTotal } else { $null }
    cases = $results.ToArray()
}
$json = $summary | ConvertTo-Json -Depth 5
[System.IO.File]::WriteAllText((Join-Path $OutputDirectory 'summary.json'), $json, [System.Text.UTF8Encoding]::new($false))

if ($errors -gt 0) { exit 3 }
if ($RequireCaseThresholds -and $misses -gt 0) { exit 2 }
exit 0
