namespace RomSieve.Core.Models;

/// <summary>
/// Post-parse filtering and 1G1R settings of one run, built from <see cref="SortSettings"/>.
/// </summary>
public sealed class FilterConfig
{
}
