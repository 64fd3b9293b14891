using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

// Stand-in so the sort run compiles on its branch; the ratings helper's file replaces it.
public static class MameRatingFile
{
    public static MameRatings Read(string path) => throw new NotImplementedException();
}
