/*
 * Option records for building a support package: output path, tools directory, optional log,
 * legacy project and worker paths, log limits (200 lines and 524288 bytes by default), and which
 * sections to include, all on by default.
 */
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public sealed record SupportPackageOptions
{
    public string OutputPath{get;init;}=string.Empty;public string ToolsDirectory{get;init;}public string? LogsDirectory{get;init;}
    public string? LegacyProjectDirectory{get;init;}public string? WorkerPath{get;init;}public int MaxLogLines{get;init;}=200;public long MaxLogBytes{get;init;}=524288;
    public SupportPackageSelection Selection{get;init;}=new();
}
public sealed record SupportPackageSelection{public bool Environment{get;init;}=true;public bool Capabilities{get;init;}=true;public bool Logs{get;init;}=true;}
