namespace RomSieve.Core.Models;

/// <summary>What the filters screen needs to know of a loaded MAME DAT: its mechanical machines' driver states.</summary>
public sealed class MameDatSummary
{
    private readonly List<(MameDriverStatus Status, MameDriverStatus Emulation)> _mechanical;

    private MameDatSummary(List<(MameDriverStatus, MameDriverStatus)> mechanical) => _mechanical = mechanical;

    /// <summary>The summary of a catalog.</summary>
    public static MameDatSummary From(DatCatalog catalog) =>
        new(catalog.Games.Where(g => g.IsMechanical).Select(g => (g.DriverStatus, g.EmulationStatus)).ToList());

    /// <summary>
    /// True when the DAT has mechanical machines and the driver filter keeps none of them: a machine
    /// passes when its driver status is kept (no status counts as kept) or, with keep-playable on,
    /// when its emulation is good or imperfect.
    /// </summary>
    public bool KeepsNoMechanicalMachine(MameDriverStatuses statuses, bool keepPlayable) =>
        _mechanical.Count > 0 && !_mechanical.Any(m =>
            m.Status switch
            {
                MameDriverStatus.Good => statuses.HasFlag(MameDriverStatuses.Good),
                MameDriverStatus.Imperfect => statuses.HasFlag(MameDriverStatuses.Imperfect),
                MameDriverStatus.Preliminary => statuses.HasFlag(MameDriverStatuses.Preliminary),
                _ => true,
            }
            || (keepPlayable && m.Emulation is MameDriverStatus.Good or MameDriverStatus.Imperfect));
}
