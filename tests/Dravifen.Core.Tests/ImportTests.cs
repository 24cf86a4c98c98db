/*
 * Checks each importer on small files written into a fresh temporary folder: a JSON combo list, a
 * folder holding an abbreviation file and a preferences file, CSV with and without its own
 * placeholder codes, and a folder of YAML match files. Each test reads the counts of skipped and
 * adjusted entries and compares the converted expansions, folders, triggers and case modes.
 * Together they show foreign placeholders mapping onto the %(...) macro syntax, and a literal %(
 * being escaped as %%(.
 */
using Dravifen.Core.Import;
using Dravifen.Core.Import.Breevy;

namespace Dravifen.Core.Tests;

public class ImportTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    private string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        // Parent folders are created so that nested names such as match/Sub/extra.yaml can be
        // written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void Beeftext_combos_become_snippets_in_their_group_folders()
    {
        // Group ids match without regard to case ({G1} and {g1}), and an unknown group falls back
        // to the root folder. The disabled combo and the one with an empty keyword make up the two
        // skipped entries.
        var file = Write("comboList.json", """
            {"groups": [{"uuid": "{G1}", "name": "Mail"}],
             "combos": [
               {"name": "Sig", "keyword": "sig", "snippet": "#{input:Who}, #{clipboard} #{dateTime:yyyy-MM} #{combo:x}#{cursor} 50%(", "group": "{g1}"},
               {"keyword": "lo", "snippet": "#{foo}", "matchingMode": "loose", "group": "{nope}"},
               {"keyword": "off", "snippet": "x", "enabled": false},
               {"keyword": "", "snippet": "x"}]}
            """);

        var library = BeeftextImporter.Load(file);

        Assert.Equal((2, 1), (library.Skipped, library.Adjusted));
        var (sig, loose) = (library.Snippets[0], library.Snippets[1]);
        Assert.Equal(["sig"], sig.Abbreviations);
        // dateTime:yyyy-MM becomes Year and Month macros joined by the literal dash, and the bare
        // %( is doubled so that it isn't read as a macro.
        Assert.Equal("%(Input Who), %(clipboard) %(Year)-%(Month) %(Abbrev x)%(cursor) 50%%(", sig.Expansion);
        // Default matching gives WordStart plus Instant, while loose matching gives Instant alone.
        Assert.Equal(("Sig", "Beeftext/Mail", TriggerFlags.WordStart | TriggerFlags.Instant), (sig.Description, sig.Folder, sig.Trigger));
        Assert.Equal(("#{foo}", "Beeftext", TriggerFlags.Instant), (loose.Expansion, loose.Folder, loose.Trigger));
    }

    [Fact]
    public void Breevy_folder_gives_nested_snippets_and_its_settings()
    {
        // The nested f elements become the folder path Work/Mail, and the inner abbreviation,
        // which has no other attributes, gets the default case and trigger.
        Write("abbreviations.bvy", """
            <Breevy><a a="brb|b4" e="be right back" d="Back" c="1" t="6" x="0C1907E80E1E00" y="zz"/>
            <f n="Work"><f n="Mail"><a a="sig" e="Regards"/></f></f></Breevy>
            """);
        // Preferences are quoted key = quoted value lines separated by CRLF, and the threshold is
        // parsed as a number.
        Write("prefs.lt", "\"delim_chars\" = \" .,\"\r\n\"clipboard_more_than_chars\" = \"100\"");

        var import = BreevyImporter.Load(_dir);

        var (brb, sig) = (import.Snippets[0], import.Snippets[1]);
        Assert.Equal(["brb", "b4"], brb.Abbreviations);
        Assert.Equal(("be right back", "Back", CaseMode.Exact, TriggerFlags.Delimited), (brb.Expansion, brb.Description, brb.Case, brb.Trigger));
        Assert.Equal((new DateTime(2024, 12, 25, 14, 30, 0), null), (brb.Created, brb.Modified));
        Assert.Equal(("Work/Mail", CaseMode.Adapt, TriggerFlags.Default), (sig.Folder, sig.Case, sig.Trigger));
        Assert.Equal((" .,", 100), (import.Settings.Delimiters, import.Settings.ClipboardThreshold));
    }

    /// <summary>
    /// Parse throws FormatException for XML whose root element is not the expected one.
    /// </summary>
    [Fact]
    public void Breevy_file_with_another_root_is_refused() =>
        Assert.Throws<FormatException>(() => BvyParser.Parse("<Other/>"));

    [Fact]
    public void Csv_imports_with_and_without_TextExpander_codes()
    {
        // The file is semicolon-separated, with a byte-order mark and a header row, and one quoted
        // field spans a CRLF. The two rows without an abbreviation yield no snippet, and Skipped
        // ends at 1.
        var coded = Write("te.csv", "\uFEFFAbbreviation;Snippet;Label;Group\r\n"
            + "sig;\"Hi %filltext:name=Who%,\r\n%Y %| %% %%(x\";Sig;/Work/\r\n"
            + "pick;%fillpopup:name=Pick:a:b%;;\r\n"
            + ";orphan;;\r\n"
            + ";;;\r\n");
        var plain = Write("plain.csv", "brb,\"be \"\"right\"\" %(back)\"\nlonely\n");

        // The same loader reads both the semicolon file and the comma file.
        var te = CsvImporter.Load(coded, "Imported", TriggerFlags.Instant, textExpanderCodes: true);
        var raw = CsvImporter.Load(plain, "Imported", TriggerFlags.Delimited, textExpanderCodes: false);

        Assert.Equal((1, 1), (te.Skipped, te.Adjusted));
        // The fill field becomes an input, %Y the year, %| the cursor and %% one percent sign. The
        // CRLF inside the quoted field becomes \n, and the group /Work/ is trimmed and placed
        // under the root folder.
        Assert.Equal(("Hi %(Input Who),\n%(Year) %(cursor) % %%(x", "Sig", "Imported/Work"),
            (te.Snippets[0].Expansion, te.Snippets[0].Description, te.Snippets[0].Folder));
        // A popup fill becomes a plain input named after it, and its choices are dropped.
        Assert.Equal("%(Input Pick)", te.Snippets[1].Expansion);
        Assert.Equal((1, 0), (raw.Skipped, raw.Adjusted));
        // Without codes the text is kept but %( is still doubled, and the CSV quote doubling is
        // undone; the single-field row "lonely" is the skipped one.
        Assert.Equal(("be \"right\" %%(back)", "Imported", TriggerFlags.Delimited),
            (raw.Snippets[0].Expansion, raw.Snippets[0].Folder, raw.Snippets[0].Trigger));
    }

    [Fact]
    public void Espanso_match_folder_converts_vars_and_skips_what_has_no_abbreviation()
    {
        // The clipboard-type global var maps to %(clipboard) and $|$ maps to the cursor. The
        // duplicate :a trigger collapses into one, the shell var stays as {{out}}, and the
        // regex-only match has no abbreviation.
        Write("match/base.yml", """
            global_vars:
              - name: clip
                type: clipboard
            matches:
              - trigger: ":sig"
                replace: "Hi {{clip}} $|$ %("
                label: Signature
              - triggers: [":a", ":b", ":a"]
                word: true
                propagate_case: true
                replace: "{{now}} {{out}}"
                vars:
                  - name: now
                    type: date
                    params: {format: "%Y-%m %%(x"}
                  - name: out
                    type: shell
                    params: {cmd: "echo hi"}
              - regex: "x\\d"
                replace: "y"
            """);
        Write("match/Sub/extra.yaml", "matches:\n  - trigger: ':e'\n    markdown: '**e**'\n");

        var library = EspansoImporter.Load(Path.Combine(_dir, "match"));

        Assert.Equal((1, 1), (library.Skipped, library.Adjusted));
        var (sig, ab, extra) = (library.Snippets[0], library.Snippets[1], library.Snippets[2]);
        // The folder comes from the file path under match, minus the extension. A plain match gets
        // the Instant trigger and exact case.
        Assert.Equal(("Hi %(clipboard) %(cursor) %%(", "Signature", "Espanso/base", TriggerFlags.Instant, CaseMode.Exact),
            (sig.Expansion, sig.Description, sig.Folder, sig.Trigger, sig.Case));
        Assert.Equal([":a", ":b"], ab.Abbreviations);
        // word: true gives Delimited, and propagate_case gives Adapt.
        Assert.Equal(("%(Year)-%(Month) %%(x {{out}}", TriggerFlags.Delimited, CaseMode.Adapt), (ab.Expansion, ab.Trigger, ab.Case));
        // A markdown match keeps its text exactly as written.
        Assert.Equal(("**e**", "Espanso/Sub/extra"), (extra.Expansion, extra.Folder));
    }
}
