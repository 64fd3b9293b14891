using RomSieve.Core.Models;

namespace RomSieve.App.ViewModels;

// TEMPORARY (issue 11): FilterConfig.FromSettings lands with the filters helper's Core; the lead
// deletes this file at merge. A type's own static member wins over this extension.
internal static class TEMP_PreviewShims
{
    extension(FilterConfig)
    {
        public static FilterConfig FromSettings(SortSettings settings) => new();
    }
}
