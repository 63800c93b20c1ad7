/*
 * Holds the JSON-facing shapes of a multi-file PDF search: a request read from standard-input
 * JSON, per-file results, and a batch result that works out whether anything fell short. Every
 * object is checked for unknown or repeated property names before its values are read. Each limit
 * that is absent keeps the value of a fresh options object. The request holds the query and
 * passwords until ClearSecrets blanks them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Office3Convert.Core;
public sealed record PdfMultiSearchFileResult(string Path,string Status,string StopReason,long? Bytes,string SourceSha256,int InspectedPages,IReadOnlyList<PdfSearchHit> Hits,IReadOnlyList<int> NoNativeTextPages);
/// <summary>
/// Partial is true when the batch recorded a stop reason or any file ended in a status other than
/// Completed; HitCount adds up the hits of every file, whatever its status.
/// </summary>
public sealed record PdfMultiSearchResult(int SchemaVersion,IReadOnlyList<PdfMultiSearchFileResult> Files,long ElapsedMilliseconds,string StopReason){public bool Partial=>StopReason!=null||Files.Any(file=>file.Status!="Completed");public int HitCount=>Files.Sum(file=>file.Hits.Count);}
/// <summary>
/// The query is left out of JSON serialization, and ClearSecrets empties it and sets every input
/// password to null.
/// </summary>
public sealed class PdfMultiSearchRequest{[JsonIgnore]public string Query{get;private set;}="";public IReadOnlyList<PdfMultiSearchInput> Inputs{get;private set;}=Array.Empty<PdfMultiSearchInput>();public bool MatchCase{get;private set;}public PdfMultiSearchOptions Options{get;private set;}=new();public void ClearSecrets(){Query="";foreach(var input in Inputs)input.Password=null;}
/// <summary>
/// Reads {schemaVersion:1,query,inputs:[{path,password?}],matchCase?,limits?}; limits may set
/// timeLimitMilliseconds (whole search), fileTimeoutMilliseconds, maxPages and maxFileBytes.
/// </summary>
public static PdfMultiSearchRequest ReadStdinJson(string json){using var document=JsonDocument.Parse(json);var root=document.RootElement;CheckFields(root,"schemaVersion","query","inputs","matchCase","limits");
// A missing schemaVersion reads as 0 and is rejected like any version other than 1; query must be
// a JSON string and inputs a JSON array.
if(Number(root,"schemaVersion",0)!=1||!root.TryGetProperty("query",out var query)||query.ValueKind!=JsonValueKind.String||!root.TryGetProperty("inputs",out var inputs)||inputs.ValueKind!=JsonValueKind.Array)throw new InvalidDataException();
var list=new List<PdfMultiSearchInput>();foreach(var item in inputs.EnumerateArray()){CheckFields(item,"path","password");if(!item.TryGetProperty("path",out var path)||path.ValueKind!=JsonValueKind.String)throw new InvalidDataException();list.Add(new PdfMultiSearchInput{Path=path.GetString()!,Password=item.TryGetProperty("password",out var password)?password.GetString():null});}
// Only limits that are present replace defaults: with just maxPages set, the time limits and byte
// cap keep the values of a new PdfMultiSearchOptions. The merged per-file limits are then
// validated, and an overall limit below 1 ms is rejected.
var options=new PdfMultiSearchOptions();if(root.TryGetProperty("limits",out var limits)){CheckFields(limits,"timeLimitMilliseconds","fileTimeoutMilliseconds","maxPages","maxFileBytes");options=new PdfMultiSearchOptions{TimeLimitMilliseconds=Number(limits,"timeLimitMilliseconds",(int)options.TimeLimitMilliseconds),PerFile=options.PerFile with{TimeoutMilliseconds=Number(limits,"fileTimeoutMilliseconds",options.PerFile.TimeoutMilliseconds),MaxPages=Number(limits,"maxPages",options.PerFile.MaxPages),MaxFileBytes=limits.TryGetProperty("maxFileBytes",out var bytes)?bytes.GetInt64():options.PerFile.MaxFileBytes}};options.PerFile.Validate();if(options.TimeLimitMilliseconds<1)throw new InvalidDataException();}
var request=new PdfMultiSearchRequest{Query=query.GetString()!,Inputs=list,MatchCase=root.TryGetProperty("matchCase",out var matchCase)&&matchCase.GetBoolean(),Options=options};PdfTextSearchInspector.ValidateQuery(request.Query);return request;}
private static int Number(JsonElement value,string name,int fallback){return value.TryGetProperty(name,out var item)?item.GetInt32():fallback;}
/// <summary>
/// Names are compared ordinally, so a differently cased name such as Query is rejected, as is any
/// name repeated within one object.
/// </summary>
private static void CheckFields(JsonElement value,params string[] allowed){if(value.ValueKind!=JsonValueKind.Object)throw new InvalidDataException();var names=new HashSet<string>(StringComparer.Ordinal);foreach(var item in value.EnumerateObject())if(!allowed.Contains(item.Name)||!names.Add(item.Name))throw new InvalidDataException();}}
