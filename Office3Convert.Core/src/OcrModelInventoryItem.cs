/*
 * An immutable record describing one entry in the OCR model inventory.
 */
namespace Office3Convert.Core;
public sealed record OcrModelInventoryItem(string Language,string Path,string Version,string Source,string Sha256,string Status,bool Managed);
