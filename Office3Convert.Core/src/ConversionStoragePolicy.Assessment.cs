/*
 * Holds the result of a disk-space check and renders it as display text: a fixed header line, then
 * one line per volume with its root, roles, estimated bytes, available bytes or an unknown marker,
 * and a status phrase.
 */
using System;
using System.Collections.Generic;

namespace Office3Convert.Core;

public sealed record ConversionStorageAssessment(
    DateTimeOffset CheckedAt,
    long InputBytes,
    bool InputSizesComplete,
    bool IsEstimate,
    bool IsBlocked,
    string Explanation,
    IReadOnlyList<ConversionStorageVolume> Volumes)
{
    public IEnumerable<string> DisplayLines()
    {
        yield return "磁盘空间：输出和临时文件体积为估算，可用空间为当前快照。";
        foreach (var volume in Volumes)
        {
            // Any status other than the three named ones, including Available, falls to the
            // default phrase.
            var status = volume.Status switch
            {
                "Unknown" => "空间未知",
                "NoSpace" => "空间已满",
                "EstimateExceedsAvailable" => "估算超过可用空间",
                _ => "当前可用"
            };
            yield return $"  {volume.Root}（{string.Join("/", volume.Roles)}）：估算 {volume.EstimatedBytes:N0} 字节；" +
                         "可用 " + (volume.AvailableBytes.HasValue ? volume.AvailableBytes.Value.ToString("N0") + " 字节" : "未知") +
                         $"；{status}。";
        }
    }
}
