namespace RomSieve.App.Abstractions;

/// <summary>One file type a picker offers: its shown name and glob patterns such as <c>*.dat</c>.</summary>
public sealed record FileDialogFilter(string Name, IReadOnlyList<string> Patterns);
