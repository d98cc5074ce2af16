/*
 * Represents a writer operation's outcome as one of three shapes made by the factories: success
 * with an id, failure with an error text, or warnings awaiting confirmation.
 */
using System.Collections.Generic;

namespace ZalveRo.Services;

/// <summary>Результат операции писателя: успех / отказ / запрос подтверждения.</summary>
public sealed class OpResult
{
    public bool Ok { get; private init; }
    public string Error { get; private init; } = "";
    public List<string> Warnings { get; private init; } = new();
    public string Id { get; private init; } = "";

    /// <summary>Нет ошибки, но есть замечания — нужно подтверждение от UI.</summary>
    public bool NeedsConfirmation => !Ok && Error.Length == 0 && Warnings.Count > 0;

    /// <summary>
    /// A null warnings list becomes an empty one, and since Ok is true, warnings here never trigger
    /// NeedsConfirmation.
    /// </summary>
    public static OpResult Done(string id = "", List<string>? warnings = null) =>
        new() { Ok = true, Id = id, Warnings = warnings ?? new List<string>() };

    public static OpResult Fail(string error) =>
        new() { Error = L.T(error) };

    /// <summary>
    /// Ok stays false and Error empty, so NeedsConfirmation is true only when the given list has
    /// entries.
    /// </summary>
    public static OpResult Confirm(List<string> warnings) =>
        new() { Warnings = warnings };
}
