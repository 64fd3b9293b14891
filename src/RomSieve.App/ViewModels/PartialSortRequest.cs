/*
 * Bundles a SortSelection with a summary string into one immutable record.
 */
using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

public sealed record PartialSortRequest(SortSelection Selection, string SummaryText);
