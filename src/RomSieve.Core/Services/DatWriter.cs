/*
 * Serializes a DatCatalog to disk in one of two DAT dialects. Detect picks the dialect from the
 * first non-whitespace character of an existing file, and WriteAsync branches on it. ClrMamePro
 * text is built in memory by ToClrMamePro with Kv and Quote, while Logiqx XML is assembled as an
 * XDocument from Header and Game. El and At return null for empty values, and XElement
 * construction skips null content, so empty fields produce no element or attribute. Status maps
 * only bad, missing and verified dumps to a flag.
 */
using System.Text;
using System.Xml.Linq;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>Writes a <see cref="DatCatalog"/> as a Logiqx XML or a ClrMamePro DAT.</summary>
internal static class DatWriter
{
    /// <summary>The format of an existing DAT file: XML when it starts with '&lt;', else ClrMamePro; Logiqx XML when there is none.</summary>
    public static DatExportFormat Detect(string? sourceFile)
    {
        // A null, blank or nonexistent path falls back to Logiqx XML without opening anything.
        if (string.IsNullOrWhiteSpace(sourceFile) || !File.Exists(sourceFile)) return DatExportFormat.LogiqxXml;
        using var reader = new StreamReader(sourceFile);
        int c;
        // Skips leading whitespace one character at a time. An empty or all-whitespace file ends
        // with c at -1, which is not '<', so it is reported as ClrMamePro.
        while ((c = reader.Read()) >= 0 && char.IsWhiteSpace((char)c)) { }
        return c == '<' ? DatExportFormat.LogiqxXml : DatExportFormat.ClrMamePro;
    }

    /// <summary>Writes the catalog; Auto counts as Logiqx XML here (callers resolve it with <see cref="Detect"/>).</summary>
    public static async Task WriteAsync(DatCatalog catalog, string path, DatExportFormat format, CancellationToken cancellationToken = default)
    {
        // GetDirectoryName returns null for a root path, and then nothing is created. Otherwise
        // any missing parent folders are created before either writer opens the file.
        if (Path.GetDirectoryName(Path.GetFullPath(path)) is { } dir) Directory.CreateDirectory(dir);
        if (format == DatExportFormat.ClrMamePro)
        {
            // The whole ClrMamePro text is built in memory before the write, and an existing file
            // is overwritten.
            await File.WriteAllTextAsync(path, ToClrMamePro(catalog), cancellationToken).ConfigureAwait(false);
            return;
        }
        // Every format other than ClrMamePro, Auto included, falls through to this XML branch.
        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null),
            new XDocumentType("datafile", "-//Logiqx//DTD ROM Management Datafile//EN", "http://www.logiqx.com/Dats/datafile.dtd", null),
            new XElement("datafile", Header(catalog.Header), catalog.Games.Select(Game)));
        // File.Create truncates an existing file, so a shorter export leaves no tail of the
        // previous one.
        await using var stream = File.Create(path);
        await doc.SaveAsync(stream, SaveOptions.None, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The description falls back to the name when empty, so that element is always present; the
    /// other optional fields vanish through El when empty.
    /// </summary>
    private static XElement Header(DatHeader h) => new("header",
        new XElement("name", h.Name), new XElement("description", h.Description.Length > 0 ? h.Description : h.Name),
        El("version", h.Version), El("author", h.Author), El("homepage", h.Homepage), El("url", h.Url), El("comment", h.Comment));

    // Logiqx order: description, year, manufacturer, then rom and disk entries.
    private static XElement Game(DatGame g) => new("game",
        new XAttribute("name", g.Name), At("cloneof", g.CloneOf), At("romof", g.RomOf),
        g.IsBios ? new XAttribute("isbios", "yes") : null, g.IsDevice ? new XAttribute("isdevice", "yes") : null,
        new XElement("description", g.Description.Length > 0 ? g.Description : g.Name),
        El("year", g.Year), El("manufacturer", g.Manufacturer ?? g.Publisher),
        g.Roms.Where(r => !r.IsDisk).Select(r => new XElement("rom", new XAttribute("name", r.Name), new XAttribute("size", r.Size),
            At("crc", r.Crc.ToLowerInvariant()), At("md5", r.Md5), At("sha1", r.Sha1), At("merge", r.Merge), At("status", Status(r.Status)))),
        g.Roms.Where(r => r.IsDisk).Select(r => new XElement("disk", new XAttribute("name", r.Name),
            At("sha1", r.Sha1), At("merge", r.Merge), At("status", Status(r.Status)))));

    /// <summary>
    /// Emits one clrmamepro header block, then one game block per game, each key line tab-indented
    /// and ending in a bare newline. The isbios and isdevice flags and the merge name are not
    /// written in this dialect. Disks here may carry crc and md5 when they are set.
    /// </summary>
    private static string ToClrMamePro(DatCatalog catalog)
    {
        var sb = new StringBuilder();
        var h = catalog.Header;
        sb.Append("clrmamepro (\n");
        Kv(sb, "name", h.Name);
        Kv(sb, "description", h.Description.Length > 0 ? h.Description : h.Name);
        Kv(sb, "version", h.Version);
        Kv(sb, "author", h.Author);
        Kv(sb, "homepage", h.Homepage);
        Kv(sb, "url", h.Url);
        Kv(sb, "comment", h.Comment);
        sb.Append(")\n");
        foreach (var g in catalog.Games)
        {
            sb.Append("\ngame (\n");
            Kv(sb, "name", g.Name);
            Kv(sb, "description", g.Description.Length > 0 ? g.Description : g.Name);
            Kv(sb, "cloneof", g.CloneOf);
            Kv(sb, "romof", g.RomOf);
            Kv(sb, "year", g.Year);
            Kv(sb, "manufacturer", g.Manufacturer ?? g.Publisher);
            foreach (var r in g.Roms)
            {
                // Example: a ROM a.bin of 1024 bytes with CRC ABCD1234 and Verified status is
                // written as a tab, then rom ( name "a.bin" size 1024 crc abcd1234 flags verified
                // ). A disk line has no size.
                sb.Append(r.IsDisk ? "\tdisk ( name " : "\trom ( name ").Append(Quote(r.Name));
                if (!r.IsDisk) sb.Append(" size ").Append(r.Size);
                if (!string.IsNullOrEmpty(r.Crc)) sb.Append(" crc ").Append(r.Crc.ToLowerInvariant());
                if (!string.IsNullOrEmpty(r.Md5)) sb.Append(" md5 ").Append(r.Md5);
                if (!string.IsNullOrEmpty(r.Sha1)) sb.Append(" sha1 ").Append(r.Sha1);
                if (Status(r.Status) is { } flag) sb.Append(" flags ").Append(flag);
                sb.Append(" )\n");
            }
            sb.Append(")\n");
        }
        return sb.ToString();
    }

    private static void Kv(StringBuilder sb, string key, string? value)
    {
        // A null or empty value drops the whole line, so an optional key never appears with an
        // empty string.
        if (!string.IsNullOrEmpty(value)) sb.Append('\t').Append(key).Append(' ').Append(Quote(value)).Append('\n');
    }

    // ClrMamePro has no escape for a double quote inside a value.
    private static string Quote(string value) => "\"" + value.Replace('"', '\'') + "\"";

    /// <summary>
    /// Any other status yields null. That omits the XML status attribute and the ClrMamePro flags
    /// token.
    /// </summary>
    private static string? Status(DatRomStatus status) => status switch
    {
        DatRomStatus.BadDump => "baddump",
        DatRomStatus.NoDump => "nodump",
        DatRomStatus.Verified => "verified",
        _ => null,
    };

    private static XElement? El(string name, string? value) => string.IsNullOrEmpty(value) ? null : new XElement(name, value);

    private static XAttribute? At(string name, string? value) => string.IsNullOrEmpty(value) ? null : new XAttribute(name, value);
}
