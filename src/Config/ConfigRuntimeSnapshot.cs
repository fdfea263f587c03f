/*
 * Defines immutable records that serialize configuration state to JSON. One is a runtime snapshot
 * of load state, validity, path, reload time, status and errors. The other is a validation result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SolsaRex.Service.Config;

public sealed record ConfigRuntimeSnapshot(
    [property: JsonPropertyName("loaded")] bool Loaded,
    [property: JsonPropertyName("valid")] bool Valid,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("last_reload")] DateTime? LastReloadUtc,
    [property: JsonPropertyName("last_reload_status")] string LastReloadStatus,
    [property: JsonPropertyName("errors")] IReadOnlyList<string> Errors);

/// <summary>
/// These wire names are camelCase, unlike the snake_case names of the snapshot record.
/// </summary>
public sealed record ConfigValidationResult(
    [property: JsonPropertyName("isValid")] bool IsValid,
    [property: JsonPropertyName("errors")] IReadOnlyList<string> Errors);
