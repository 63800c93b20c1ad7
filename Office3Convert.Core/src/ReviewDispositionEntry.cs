/*
 * Pairs a key with its review disposition and the time it was updated.
 */
using System;
using System.Text.Json;

namespace Office3Convert.Core;

public sealed record ReviewDispositionEntry(string Key, ReviewDisposition State, DateTimeOffset UpdatedAt);
