/*
 * Loads DAT files into a DatCatalog. LoadAsync sniffs the first 4096 characters. XML goes to
 * LoadXmlAsync, which streams one top-level element at a time into Add and ReadGame. Text that
 * opens with a clrmamepro, game, machine or resource block goes through Tokenize, ReadBlock and
 * ToElement, which rebuild each block as the XML element Logiqx would write, so both formats meet
 * in Add. After reading, DetectConvention picks the naming style from the header, Finish fills the
 * clone-to-parent map, and a MAME listxml also loads the software lists its machines name. Any
 * other file throws DatFolderException through NotADat.
 */
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using RomSieve.Core.Abstractions;
using RomSieve.Core.Models;

namespace RomSieve.Core.Services;

/// <summary>
/// Reads Logiqx XML, ClrMamePro text, MAME listxml and software-list XML into a <see cref="DatCatalog"/>.
/// ClrMamePro blocks are turned into the XML elements Logiqx would write, so one reader fills every game.
/// </summary>
public sealed partial class DatService : IDatService
{
    /// <summary>
    /// Without Multiline, ^ anchors only at the start of the text, so the text counts as ClrMamePro
    /// only when its first non-blank word opens one of these blocks.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:clrmamepro|game|machine|resource)\s*\(")]
    private static partial Regex ClrMameProStartRegex();

    /// <summary>
    /// Matches MAME only as a whole word, so MAME inside a longer word does not count. It is the
    /// last test in DetectConvention.
    /// </summary>
    [GeneratedRegex(@"\bMAME\b", RegexOptions.IgnoreCase)]
    private static partial Regex MameWordRegex();

    /// <summary>Reads a DAT; a file that is not one throws <see cref="DatFolderException"/> with the reason.</summary>
    public async Task<DatCatalog> LoadAsync(string path, CancellationToken cancellationToken = default)
    {
        string head;
        using (var reader = new StreamReader(path))
        {
            var buffer = new char[4096];
            // ReadBlockAsync fills up to 4096 characters and returns fewer only at end of file, so
            // a short file is sniffed whole.
            int read = await reader.ReadBlockAsync(buffer, cancellationToken).ConfigureAwait(false);
            head = new string(buffer, 0, read);
        }

        try
        {
            // Leading whitespace is ignored, and StreamReader has already consumed any byte order
            // mark.
            if (head.TrimStart().StartsWith('<'))
                return await LoadXmlAsync(path, cancellationToken).ConfigureAwait(false);
            if (ClrMameProStartRegex().IsMatch(head))
                return LoadClrMamePro(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), path);
        }
        catch (XmlException)
        {
            // Malformed XML is reported like any other file that is not a DAT.
        }
        // Reached when neither format matched or the XML was malformed.
        throw NotADat(path);
    }

    private static DatFolderException NotADat(string path) =>
        new(LocalizedMessage.Create("reason.not_a_dat", ("file", Path.GetFileName(path))));

    private static async Task<DatCatalog> LoadXmlAsync(string path, CancellationToken ct)
    {
        // DTDs are ignored and no resolver is set, so no DTD or external entity is fetched while
        // reading.
        var settings = new XmlReaderSettings
        {
            Async = true, DtdProcessing = DtdProcessing.Ignore, XmlResolver = null,
            IgnoreComments = true, IgnoreWhitespace = true,
        };
        await using var stream = File.OpenRead(path);
        using var reader = XmlReader.Create(stream, settings);
        await reader.MoveToContentAsync().ConfigureAwait(false);

        // The root element's name picks the format, and each case fills the header fields that
        // this root carries as attributes.
        string root = reader.LocalName;
        var catalog = new DatCatalog();
        var header = catalog.Header;
        header.SourceFile = path;
        switch (root)
        {
            case "datafile":
                break;
            case "mame":
                header.Name = "MAME";
                header.Version = reader.GetAttribute("build") ?? string.Empty;
                break;
            case "softwarelist":
                header.Name = reader.GetAttribute("name") ?? string.Empty;
                header.Description = reader.GetAttribute("description") ?? string.Empty;
                header.SoftwareListFile = path;
                break;
            default:
                throw NotADat(path);
        }

        // Elements are read one game at a time, so a listxml of every machine never sits whole in memory.
        var listRefs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Steps off the root's start tag so the loop sees its children.
        await reader.ReadAsync().ConfigureAwait(false);
        while (!reader.EOF)
        {
            ct.ThrowIfCancellationRequested();
            // Only direct children of the root, at depth 1, are read as elements. End tags and
            // other nodes are stepped past one at a time.
            if (reader.NodeType != XmlNodeType.Element || reader.Depth != 1)
            {
                await reader.ReadAsync().ConfigureAwait(false);
                continue;
            }
            // ReadFromAsync consumes the whole element and leaves the reader on the next node, so
            // the loop must not read again after it.
            var element = (XElement)await XNode.ReadFromAsync(reader, ct).ConfigureAwait(false);
            // Software-list entries are tagged with the list's name, and other games get null.
            Add(catalog, element, root == "softwarelist" ? header.Name : null, listRefs);
        }

        // This runs after the loop because a Logiqx header element fills the name and description
        // it inspects.
        header.Convention = DetectConvention(header, root);
        Finish(catalog);
        if (root == "mame")
            catalog.SoftwareLists = await LoadSoftwareListsAsync(path, listRefs, ct).ConfigureAwait(false);
        return catalog;
    }

    // The software lists a listxml names, read from its folder or the "hash" folder beside it;
    // null when none of them is there.
    private static async Task<IReadOnlyDictionary<string, DatCatalog>?> LoadSoftwareListsAsync(
        string path, IEnumerable<string> names, CancellationToken ct)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        var lists = new Dictionary<string, DatCatalog>(StringComparer.OrdinalIgnoreCase);
        foreach (string name in names)
        {
            // The hash subfolder is checked first, so when both files exist hash/name.xml wins.
            // Each list is read by LoadXmlAsync as its own catalog.
            string? file = new[] { Path.Combine(dir, "hash", name + ".xml"), Path.Combine(dir, name + ".xml") }.FirstOrDefault(File.Exists);
            if (file is not null)
                lists[name] = await LoadXmlAsync(file, ct).ConfigureAwait(false);
        }
        // Example: a listxml naming nes and snes, with only hash/nes.xml present, yields one entry
        // keyed nes.
        return lists.Count > 0 ? lists : null;
    }

    private static void Add(DatCatalog catalog, XElement element, string? softwareList, ISet<string> listRefs)
    {
        switch (element.Name.LocalName)
        {
            case "header":
                var h = catalog.Header;
                // Each header field is overwritten only when the element has a value for it.
                // Otherwise the value set from the root stays.
                h.Name = Text(element, "name") ?? h.Name;
                h.Description = Text(element, "description") ?? h.Description;
                h.Version = Text(element, "version") ?? h.Version;
                h.Author = Text(element, "author") ?? h.Author;
                h.Comment = Text(element, "comment") ?? h.Comment;
                h.Homepage = Text(element, "homepage") ?? h.Homepage;
                h.Url = Text(element, "url") ?? h.Url;
                break;
            // Other top-level elements are ignored.
            case "game" or "machine" or "software":
                catalog.Games.Add(ReadGame(element, softwareList, listRefs));
                break;
        }
    }

    private static DatGame ReadGame(XElement e, string? softwareList, ISet<string> listRefs)
    {
        // Missing attributes fall back: name and description become empty, the flags become false,
        // and runnable stays true unless it is exactly no.
        var game = new DatGame
        {
            Name = Attr(e, "name") ?? string.Empty,
            Id = Attr(e, "id"),
            CloneOf = Attr(e, "cloneof"),
            CloneOfId = Attr(e, "cloneofid"),
            RomOf = Attr(e, "romof"),
            IsBios = Attr(e, "isbios") == "yes",
            IsDevice = Attr(e, "isdevice") == "yes",
            IsMechanical = Attr(e, "ismechanical") == "yes",
            IsRunnable = Attr(e, "runnable") != "no",
            Description = Text(e, "description") ?? string.Empty,
            Year = Text(e, "year"),
            Manufacturer = Text(e, "manufacturer"),
            Publisher = Text(e, "publisher"),
            SoftwareList = softwareList,
        };

        // Software-list entries nest their ROMs in part/dataarea and part/diskarea; nameless
        // entries there continue the previous ROM.
        foreach (var r in e.Descendants().Where(d => d.Name.LocalName is "rom" or "disk"))
        {
            string? name = Attr(r, "name");
            // A rom or disk element without a name attribute adds no entry.
            if (name is null)
                continue;
            // A missing or non-numeric size becomes 0 and a missing crc becomes an empty string.
            // Each entry also records its game's name and description.
            game.Roms.Add(new DatRomEntry(name, long.TryParse(Attr(r, "size"), out long size) ? size : 0, Attr(r, "crc") ?? string.Empty,
                Attr(r, "md5"), Attr(r, "sha1"), game.Name, game.Description)
            {
                // Disks and ROMs share one list and are told apart by IsDisk. An absent or unknown
                // status counts as Good.
                IsDisk = r.Name.LocalName == "disk",
                Merge = Attr(r, "merge"),
                Status = Attr(r, "status") switch
                {
                    "baddump" => DatRomStatus.BadDump,
                    "nodump" => DatRomStatus.NoDump,
                    "verified" => DatRomStatus.Verified,
                    _ => DatRomStatus.Good,
                },
            });
        }

        if (e.Element("driver") is { } driver)
        {
            // A driver element supplies the MAME statuses. StatusOf maps missing or unrecognised
            // values to Unknown.
            game.DriverStatus = StatusOf(Attr(driver, "status"));
            game.EmulationStatus = StatusOf(Attr(driver, "emulation"));
            game.RequiresArtwork = Attr(driver, "requiresartwork") == "yes";
        }
        else if (e.Name.LocalName == "software")
        {
            // Software entries with no driver element use their supported attribute instead. No
            // maps to Preliminary, partial to Imperfect, and anything else, including an absent
            // value, to Good.
            game.DriverStatus = Attr(e, "supported") switch
            {
                "no" => MameDriverStatus.Preliminary,
                "partial" => MameDriverStatus.Imperfect,
                _ => MameDriverStatus.Good,
            };
        }

        foreach (var feature in e.Elements("feature"))
        {
            // A feature counts when its status, or its overall value if status is absent, is
            // unemulated, and its type names a MameFeatures member, ignoring case. Each matching
            // type is OR-ed into the flags, and unknown types are dropped.
            if ((Attr(feature, "status") ?? Attr(feature, "overall")) == "unemulated"
                && Enum.TryParse(Attr(feature, "type"), true, out MameFeatures f))
                game.UnemulatedFeatures |= f;
        }
        // device_ref elements without a name are dropped by OfType<string>.
        game.DeviceRefs.AddRange(e.Elements("device_ref").Select(d => Attr(d, "name")).OfType<string>());
        // The names go into a shared set that ignores case and duplicates, so each list is loaded
        // only once.
        foreach (var list in e.Elements("softwarelist"))
            if (Attr(list, "name") is { } listName)
                listRefs.Add(listName);
        game.Cabinet = ReadCabinet(e.Element("display"), e.Element("input"));
        return game;
    }

    private static MameCabinet? ReadCabinet(XElement? display, XElement? input)
    {
        // A game with neither a display nor an input element has no cabinet.
        if (display is null && input is null)
            return null;
        // Rotation is given in degrees: 0 and 180 are horizontal, 90 and 270 are vertical. A
        // missing display or any other value gives Unknown.
        var orientation = Attr(display, "rotate") switch
        {
            "0" or "180" => MameOrientation.Horizontal,
            "90" or "270" => MameOrientation.Vertical,
            _ => MameOrientation.Unknown,
        };
        var screen = Attr(display, "type") switch
        {
            "raster" => MameScreenType.Raster,
            "vector" => MameScreenType.Vector,
            "lcd" or "svg" => MameScreenType.Lcd,
            _ => MameScreenType.Unknown,
        };
        int players = int.TryParse(Attr(input, "players"), out int p) ? p : 0;
        // Older listxml puts the button count on <input>, newer on each <control>.
        int buttons = int.TryParse(Attr(input, "buttons"), out int b) ? b : 0;
        var controls = MameControls.None;
        foreach (var control in input?.Elements("control") ?? [])
        {
            // The largest count wins: an input with buttons 2 and controls with 4 and 6 buttons
            // gives 6.
            if (int.TryParse(Attr(control, "buttons"), out int cb))
                buttons = Math.Max(buttons, cb);
            // The joystick variants fold into one flag and keyboard-like panels into Keyboard.
            // Unknown types add nothing.
            controls |= Attr(control, "type") switch
            {
                "joy" or "doublejoy" or "triplejoy" => MameControls.Joystick,
                "stick" => MameControls.AnalogStick,
                "trackball" or "mouse" => MameControls.Trackball,
                "dial" => MameControls.Spinner,
                "paddle" => MameControls.Paddle,
                "pedal" => MameControls.Pedal,
                "lightgun" => MameControls.Lightgun,
                "keyboard" or "keypad" or "mahjong" or "hanafuda" => MameControls.Keyboard,
                "gambling" => MameControls.GamblingPanel,
                _ => MameControls.None,
            };
        }
        return new MameCabinet(orientation, screen, players, buttons, controls);
    }

    private static MameDriverStatus StatusOf(string? status) => status switch
    {
        "good" => MameDriverStatus.Good,
        "imperfect" => MameDriverStatus.Imperfect,
        "preliminary" => MameDriverStatus.Preliminary,
        _ => MameDriverStatus.Unknown,
    };

    private static NamingConvention DetectConvention(DatHeader h, string root)
    {
        // The root decides for MAME files. Otherwise the header text is searched in this order:
        // TOSEC, Redump, No-Intro, then the word MAME. A header that mentions both TOSEC and
        // Redump therefore counts as TOSEC.
        if (root == "mame") return NamingConvention.Mame;
        if (root == "softwarelist") return NamingConvention.MameSoftwareList;
        string text = string.Join(' ', h.Name, h.Description, h.Homepage, h.Url, h.Comment);
        if (text.Contains("TOSEC", StringComparison.OrdinalIgnoreCase)) return NamingConvention.Tosec;
        if (text.Contains("Redump", StringComparison.OrdinalIgnoreCase)) return NamingConvention.Redump;
        if (text.Contains("No-Intro", StringComparison.OrdinalIgnoreCase) || text.Contains("nointro", StringComparison.OrdinalIgnoreCase))
            return NamingConvention.NoIntro;
        return MameWordRegex().IsMatch(text) ? NamingConvention.Mame : NamingConvention.Auto;
    }

    // Clones by name, or by id where (newer No-Intro) only cloneofid names the parent.
    private static void Finish(DatCatalog catalog)
    {
        // When several games share an id, the first game's name is used.
        var byId = catalog.Games.Where(g => g.Id is not null).GroupBy(g => g.Id!).ToDictionary(g => g.Key, g => g.First().Name);
        foreach (var game in catalog.Games)
        {
            // cloneof takes priority over cloneofid. An id that matches no game gives no parent,
            // and a game that names itself is left out. Example: game B with cloneofid 0005 and
            // game A with id 0005 maps B to A.
            string? parent = game.CloneOf ?? (game.CloneOfId is { } id ? byId.GetValueOrDefault(id) : null);
            if (parent is not null && parent != game.Name)
                catalog.CloneToParent[game.Name] = parent;
        }
    }

    private static DatCatalog LoadClrMamePro(string text, string path)
    {
        var tokens = Tokenize(text);
        var catalog = new DatCatalog();
        catalog.Header.SourceFile = path;
        int i = 0;
        bool any = false;
        while (i < tokens.Count)
        {
            // Each pass reads top-level key and value pairs until a ) or the end of the text. Only
            // block values become elements.
            foreach (var (key, value) in ReadBlock(tokens, ref i))
            {
                if (value is not List<(string, object)> block)
                    continue;
                // A clrmamepro block becomes the header, with its text fields as child elements.
                // Game and machine blocks become games, and a resource becomes a game marked
                // isbios.
                XElement? element = key switch
                {
                    "clrmamepro" => ToElement("header", block, true),
                    "game" or "machine" => ToElement("game", block, false),
                    "resource" => ToElement("game", block, false, new XAttribute("isbios", "yes")),
                    _ => null,
                };
                if (element is null)
                    continue;
                any = true;
                // A fresh set is passed because these files carry no software-list references.
                Add(catalog, element, null, new HashSet<string>());
            }
            i++; // a stray ")"
        }
        // A file with no recognised block is not a DAT, even though its opening matched the
        // pattern.
        if (!any)
            throw NotADat(path);
        catalog.Header.Convention = DetectConvention(catalog.Header, "clrmamepro");
        Finish(catalog);
        return catalog;
    }

    // A ClrMamePro block as Logiqx writes it: nested blocks become child elements; text fields
    // become child elements in the header and for description/year/manufacturer, attributes otherwise.
    private static XElement ToElement(string name, List<(string Key, object Value)> block, bool fieldsAsElements, params object[] extra)
    {
        // extra carries attributes such as isbios for resources.
        var element = new XElement(name, extra);
        foreach (var (key, value) in block)
        {
            // Nested blocks are always converted with their fields as attributes, so rom ( name
            // a.bin size 16 ) becomes a rom element with name and size attributes. A flags field
            // is written as status, which ReadGame reads.
            if (value is List<(string, object)> child)
                element.Add(ToElement(key, child, false));
            else if (fieldsAsElements || key is "description" or "year" or "manufacturer" or "publisher")
                element.Add(new XElement(key, value));
            else
                element.SetAttributeValue(key == "flags" ? "status" : key, value);
        }
        return element;
    }

    private static List<(string Key, object Value)> ReadBlock(List<(string Text, bool Quoted)> tokens, ref int i)
    {
        var block = new List<(string, object)>();
        // Quoted tokens never count as brackets, so a quoted ) inside a name does not close the
        // block.
        while (i < tokens.Count && tokens[i] is not (")", false))
        {
            string key = tokens[i++].Text;
            // A trailing key with no value ends the block without being added.
            if (i >= tokens.Count)
                break;
            if (tokens[i] is ("(", false))
            {
                i++;
                // Recurses into the nested block, then the next line skips that block's closing ).
                block.Add((key, ReadBlock(tokens, ref i)));
                i++;
            }
            else
                block.Add((key, tokens[i++].Text));
        }
        return block;
    }

    private static List<(string Text, bool Quoted)> Tokenize(string text)
    {
        var tokens = new List<(string, bool)>();
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c))
                i++;
            else if (c is '(' or ')')
            {
                tokens.Add((c.ToString(), false));
                i++;
            }
            else if (c == '"')
            {
                // Quoted text has no escape handling. It runs to the next quote, or to the end if
                // unclosed, and may hold spaces and brackets.
                int end = text.IndexOf('"', i + 1);
                if (end < 0)
                    end = text.Length;
                tokens.Add((text[(i + 1)..end], true));
                i = end + 1;
            }
            else
            {
                int start = i;
                // Bare words stop at whitespace or a bracket, so name(x) splits into name, (, x
                // and ).
                while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] is not '(' and not ')')
                    i++;
                tokens.Add((text[start..i], false));
            }
        }
        return tokens;
    }

    /// <summary>
    /// Accepts a null element, so an absent display or input element yields null attributes.
    /// </summary>
    private static string? Attr(XElement? e, string name) => e?.Attribute(name)?.Value;

    private static string? Text(XElement e, string name) => e.Element(name)?.Value;
}
