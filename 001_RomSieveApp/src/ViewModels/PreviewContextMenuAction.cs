using System;

namespace RomSieve.App.ViewModels;

/// <summary>
/// One entry of the Preview panel's context menu: a key, the shown text and
/// the action to run.
/// </summary>
public sealed record PreviewContextMenuAction(string Name, string Text, Action Trigger);
