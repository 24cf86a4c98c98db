/*
 * Exercises the macro renderer and the preview on texts that mix %(...) macros. Input questions
 * are gathered first, and rendering then turns the text into a plan of typed text, key presses,
 * waits and launches. Malformed macros stay literal. The last case shows that abbreviations which
 * expand to each other stop after one round instead of recursing.
 */
using Dravifen.Core.Macros;

namespace Dravifen.Core.Tests;

public class MacroTests
{
    [Fact]
    public void Render_asks_for_inputs_then_plans_text_keys_waits_and_launches()
    {
        const string text = "Hi %(Input name), due %(addmonths 1)%(subdays 2)%(Year)-%(Month)-%(Day)"
            + " %(clipboard) %(Input) %(Input)%(cursor)!%(key enter)\n%(delay 1s 500ms)"
            + "%(launch \"C:\\My App\\app.exe\" -x)%(Abbrev sig)%(Abbrev nope) %%(x)";
        var context = new MacroContext
        {
            Now = new DateTime(2024, 1, 31, 9, 0, 0),
            Clipboard = () => "a\r\nb",
            Inputs = new Dictionary<string, string> { ["Name"] = "Ann", ["#1"] = "one", ["#2"] = "two" },
            FindAbbreviation = name => name == "sig" ? "-- %(input NAME)" : null,
        };

        Assert.Equal(
            [new InputRequest("name", "name"), new InputRequest("#1", "Text"), new InputRequest("#2", "Text 2")],
            MacroRenderer.InputsNeeded(text, context));

        var plan = MacroRenderer.Render(text, context);
        // There are five steps: the text up to the key, the Enter press, one wait summing 1s and
        // 500ms into 1.5 s, the launch, and the remaining text.
        Assert.Equal(5, plan.Steps.Count);
        // Jan 31 plus a month clamps to Feb 29 (2024 is a leap year), and the later shift stacks.
        Assert.Equal("Hi Ann, due 2024-02-27 a\nb one two!", Assert.IsType<TypeText>(plan.Steps[0]).Text);
        var enter = Assert.IsType<PressKeys>(plan.Steps[1]);
        Assert.Equal(["enter"], enter.Keys);
        Assert.Equal(KeyAction.Press, enter.Action);
        Assert.Equal(TimeSpan.FromMilliseconds(1500), Assert.IsType<Wait>(plan.Steps[2]).Duration);
        // The quoted launch path keeps its space, and whatever follows it becomes the arguments.
        Assert.Equal(new LaunchTarget(@"C:\My App\app.exe", "-x"), plan.Steps[3]);
        // The line break after the Enter press is swallowed; the unknown abbreviation is typed back.
        Assert.Equal("-- Ann%(Abbrev nope) %(x)", Assert.IsType<TypeText>(plan.Steps[4]).Text);
        // CursorBack counts the characters typed after the cursor mark: the "!" plus the whole
        // final text step.
        Assert.Equal(1 + "-- Ann%(Abbrev nope) %(x)".Length, plan.CursorBack);
    }

    [Fact]
    public void Preview_describes_each_step_without_running_it()
    {
        var preview = MacroPreview.Describe(
            "%(key ctrl+shift+f12)%(keydown shift)x%(Input)%(cursor)%(delay 2)%(launch calc)%(keyup shift)%(clipboard)",
            _ => null, new DateTime(2024, 5, 6));

        Assert.True(preview.HasMacros);
        // A delay with no unit reads as milliseconds, and an unnamed input shows as its prompt in
        // brackets. The cursor adds no part; it only sets CursorBack to the length of the
        // clipboard placeholder after it.
        Assert.Equal(
            [
                new PreviewPart("key", "Ctrl+Shift+F12"), new PreviewPart("key", "hold Shift"),
                new PreviewPart("text", "x[Text]"), new PreviewPart("wait", "wait 2 ms"),
                new PreviewPart("launch", "open calc"), new PreviewPart("key", "release Shift"),
                new PreviewPart("text", "[clipboard]"),
            ],
            preview.Parts);
        Assert.Equal("[clipboard]".Length, preview.CursorBack);
        Assert.Equal(["Text"], preview.Inputs);
    }

    /// <summary>
    /// Unknown key names, F25, delays out of range or negative, a bad day argument and a line break
    /// inside the parentheses all leave the text to be typed as is.
    /// </summary>
    [Theory]
    [InlineData("%(key hyper+a)")]
    [InlineData("%(key f25)")]
    [InlineData("%(delay 99999999999ms)")]
    [InlineData("%(delay 1m1ms)")]
    [InlineData("%(delay 2147483647m2147483647m2147483647m2147483647m2147483647m2147483647m2147483647m2147483647m)")]
    [InlineData("%(delay -5)")]
    [InlineData("%(day x)")]
    [InlineData("%(cursor\n)")]
    public void Text_that_is_no_known_macro_stays_plain(string text)
    {
        Assert.Equal(text, MacroRenderer.Render(text, new MacroContext()).TypedText);
        Assert.False(MacroPreview.Describe(text, _ => null).HasMacros);
    }

    [Fact]
    public void Abbreviations_that_name_each_other_stop_instead_of_looping()
    {
        var context = new MacroContext { FindAbbreviation = name => name == "a" ? "A%(Abbrev b)" : "B%(Abbrev a)" };

        // a expands to b, which names a again; that second a is typed back literally.
        Assert.Equal("AB%(Abbrev a)", MacroRenderer.Render("%(Abbrev a)", context).TypedText);
    }
}
