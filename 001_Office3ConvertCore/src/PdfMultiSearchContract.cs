using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;
/// <summary>
/// Bytes is null and SourceSha256 is empty whenever the file was never opened, as for NotStarted
/// and Failed entries.
/// </summary>
public sealed record PdfMultiSearchFileResult(string Path,string Status,string StopReason,long? Bytes,string SourceSha256,int InspectedPages,IReadOnlyList<PdfSearchHit> Hits,IReadOnlyList<int> NoNativeTextPages);
/// <summary>
/// Partial is true once any stop reason is set or any file ended in a status other than Completed;
/// HitCount sums hits over every listed file.
/// </summary>
public sealed record PdfMultiSearchResult(int SchemaVersion,IReadOnlyList<PdfMultiSearchFileResult> Files,long ElapsedMilliseconds,string StopReason){public bool Partial=>StopReason!=null||Files.Any(file=>file.Status!="Completed");public int HitCount=>Files.Sum(file=>file.Hits.Count);}
/// <summary>
/// ClearSecrets blanks the query and every input password once they are no longer needed; Query is
/// excluded from JSON output.
/// </summary>
public sealed class PdfMultiSearchRequest{[JsonIgnore]public string Query{get;private set;}="";public IReadOnlyList<PdfMultiSearchInput> Inputs{get;private set;}=Array.Empty<PdfMultiSearchInput>();public bool MatchCase{get;private set;}public PdfMultiSearchOptions Options{get;private set;}=new();public void ClearSecrets(){Query="";foreach(var input in Inputs)input.Password=null;}
private static int Number(JsonElement value,string name,int fallback){return value.TryGetProperty(name,out var item)?item.GetInt32():fallback;}
/// <summary>
/// Rejects non-objects, unknown property names and repeated names, compared ordinally, so duplicate
/// keys cannot override earlier values.
/// </summary>
private static void CheckFields(JsonElement value,params string[] allowed){if(value.ValueKind!=JsonValueKind.Object)throw new InvalidDataException();var names=new HashSet<string>(StringComparer.Ordinal);foreach(var item in value.EnumerateObject())if(!allowed.Contains(item.Name)||!names.Add(item.Name))throw new InvalidDataException();}}
