/*
 * Turns Breevy's XML snippet document into Snippet records. Parse checks that the root element is
 * named Breevy, then Walk recurses through nested "f" folder elements, building a slash-joined
 * folder path, and ReadAbbreviation turns each "a" element into a Snippet. Missing attributes fall
 * back to empty text or zero, and ParseDate decodes the created and modified stamps.
 */
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Dravifen.Core.Security;

namespace Dravifen.Core.Import.Breevy;

/// <summary>
/// Reads Breevy's .bvy snippet file.
/// </summary>
public static class BvyParser
{
    /// <summary>
    /// Read a .bvy file from disk.
    /// </summary>
    /// <param name="path">The file to read.</param>
    public static IReadOnlyList<Snippet> ParseFile(string path) => Parse(File.ReadAllText(path));

    /// <summary>
    /// Read a .bvy document.
    /// </summary>
    /// <param name="xml">The document text.</param>
    /// <exception cref="FormatException">Thrown if the document is not Breevy's.</exception>
    public static IReadOnlyList<Snippet> Parse(string xml)
    {
        var document = XDocument.Parse(xml, LoadOptions.PreserveWhitespace);
        var root = document.Root ?? throw new FormatException("Empty .bvy document.");
        if (root.Name.LocalName != "Breevy")
        {
            throw new FormatException($"Unexpected root element <{root.Name.LocalName}>.");
        }

        var snippets = new List<Snippet>();
        // Snippets directly under the root get the empty folder path.
        Walk(root, "", snippets);
        return snippets;
    }

    private static void Walk(XElement container, string folder, List<Snippet> output)
    {
        foreach (var element in container.Elements())
        {
            switch (element.Name.LocalName)
            {
                case "f":
                    var name = (string?)element.Attribute("n") ?? "";
                    // Nested names join with '/', so "Mail" inside "Work" gives "Work/Mail", while
                    // a top-level folder gets its bare name with no leading slash.
                    Walk(element, folder.Length == 0 ? name : folder + '/' + name, output);
                    break;
                case "a":
                    output.Add(ReadAbbreviation(element, folder));
                    break;
                // Other elements are skipped.
            }
        }
    }

    /// <summary>
    /// Splitting on '|' drops empty pieces, so "a||b" yields two abbreviations, and each call makes
    /// a new Guid.
    /// </summary>
    private static Snippet ReadAbbreviation(XElement element, string folder) =>
        new(
            Abbreviations: ((string?)element.Attribute("a") ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries),
            Expansion: (string?)element.Attribute("e") ?? "",
            Description: (string?)element.Attribute("d") ?? "",
            Case: (CaseMode)ReadInt(element, "c"),
            Trigger: (TriggerFlags)ReadInt(element, "t"),
            Folder: folder,
            Created: ParseDate((string?)element.Attribute("x")),
            Modified: ParseDate((string?)element.Attribute("y")),
            false,
            null,
            Guid.NewGuid(),
            null);

    /// <summary>
    /// An absent or non-numeric attribute reads as 0 before it is cast to CaseMode or TriggerFlags.
    /// </summary>
    private static int ReadInt(XElement element, string attribute) =>
        int.TryParse((string?)element.Attribute(attribute), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;

    /// <summary>
    /// Read a date Breevy wrote as a 14-digit hex string.
    /// </summary>
    /// <param name="hex">The hex text.</param>
    public static DateTime? ParseDate(string? hex)
    {
        if (hex is null || hex.Length != 14)
        {
            return null;
        }
        try
        {
            var b = Convert.FromHexString(hex);
            // The 7 decoded bytes are month, day, the year as a big-endian high and low byte, then
            // hour, minute and second.
            return new DateTime(b[2] << 8 | b[3], b[0], b[1], b[4], b[5], b[6]);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentOutOfRangeException)
        {
            // Bad hex digits or an impossible date give null instead of an exception.
            return null;
        }
    }
}
