namespace RomSieve.Core.Models;

/// <summary>
/// A message the screen renders in its own language: a string-table key with named arguments, or
/// verbatim text (an OS error, say) that is shown as it stands.
/// </summary>
public sealed record LocalizedMessage(string Key, IReadOnlyList<(string Name, object? Value)> Args, string? Text = null)
{
    /// <summary>A message looked up by key, its <c>{name}</c> placeholders filled from args.</summary>
    public static LocalizedMessage Create(string key, params (string Name, object? Value)[] args) => new(key, args);

    /// <summary>Text shown as it stands, in every language.</summary>
    public static LocalizedMessage Verbatim(string text) => new(string.Empty, [], text);
}
