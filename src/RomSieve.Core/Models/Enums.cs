/*
 * Declares the enumerations the core models share: log outcomes, naming conventions, path overlap
 * cases, tiebreak criteria, transfer modes, MAME machine attributes, and journal and undo kinds.
 * Three of them are bit flags that combine with bitwise OR.
 */
namespace RomSieve.Core.Models;
public enum LogLevel { Ok, Skip, Unmatched, Info, Warn, Error, Planned }
/// <summary>
/// Auto has value 0, so a default-initialized field of this type reads as Auto.
/// </summary>
public enum NamingConvention { Auto, Tosec, NoIntro, Redump, Mame, MameSoftwareList, Goodtools }
public enum M3uPlacementMode { Parent, ParentHidden, Subfolder }
public enum PathOverlap { None, Identical, DestinationContainsSource, DestinationInsideSource }
public enum RegionPriorityMode { LanguageFirst, CountryFirst }
public enum TiebreakCriterion { None, LanguageRank, CompleteMultidiskSet, AmigaChipset, GoodDump, OriginalRelease, DriverStatus, CountryRank, VideoStandard, PreferredMediaType, MediaFidelity, LanguageCount, RegionAffinity, Version, Revision, Date, Completeness, ParentClone, Name, DatFilePath, DrdPath, DatName }
public enum MediaPreference { None, Floppy, Tape, Cartridge, Cd, Hd }
public enum VideoPreference { None, Pal, Ntsc }
public enum TransferMode { Copy, Move, HardLink, SymbolicLink, Zip }
public enum UiTheme { Light, Dark, System }
public enum MameDriverStatus { Unknown, Good, Imperfect, Preliminary }
public enum MameOrientation { Unknown, Horizontal, Vertical }
public enum MameOrientationRequirement { Any, Horizontal, Vertical }
public enum MameScreenType { Unknown, Raster, Vector, Lcd }
/// <summary>
/// All is 7, the union of Good, Imperfect and Preliminary, so it equals Good | Imperfect |
/// Preliminary.
/// </summary>
[System.Flags] public enum MameDriverStatuses { None=0, Good=1, Imperfect=2, Preliminary=4, All=7 }
/// <summary>
/// Each feature is a distinct power of two from 1 to 1048576, so any set fits in one int; for
/// example Sound | Rom is 16 + 131072 = 131088.
/// </summary>
[System.Flags] public enum MameFeatures { None=0, Protection=1, Timing=2, Graphics=4, Palette=8, Sound=16, Capture=32, Camera=64, Microphone=128, Controls=256, Keyboard=512, Mouse=1024, Media=2048, Disk=4096, Printer=8192, Tape=16384, Punch=32768, Drum=65536, Rom=131072, Comms=262144, Lan=524288, Wan=1048576 }
/// <summary>
/// Joystick | Trackball gives 1 + 4 = 5, one value holding both controls.
/// </summary>
[System.Flags] public enum MameControls { None=0, Joystick=1, AnalogStick=2, Trackball=4, Spinner=8, Paddle=16, Pedal=32, Lightgun=64, Keyboard=128, GamblingPanel=256 }
public enum JournalOperationKind { Move, Copy, Extract, HardLink, SymbolicLink, DescriptorRewrite, ZipArchive, Playlist, Quarantine, Marker }
public enum UndoIssueKind { TargetMissing, TargetModified, OriginOccupied, LinkSourceMissing, NotTheCreatedLink, OverwrittenFileLost, Failed }
