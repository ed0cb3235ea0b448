/*
 * Drives the custom controls SwitchRow, TabStrip and GameList by calling their protected OnClick
 * and mouse handlers through reflection, as Windows Forms would on real input, and checks the
 * events and state that follow. It also saves an accent colour through Theme and SettingsService
 * and reads it back, including the case where the saved text is no colour. All three classes shown
 * are in the settings collection and share SettingsService.Current, so each accent test calls Load
 * first.
 */
using System.Reflection;
using AldaLor.Services;
using AldaLor.UI;
using AldaLor.UI.Controls;

namespace AldaLor.Tests;

[Collection("settings")]
public class ThemeTests : TestHost
{
    /// <summary>A click as Windows Forms delivers it to the control.</summary>
    private static void Click(Control control) =>
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(control, [EventArgs.Empty]);

    [Fact]
    public void SwitchRowReportsAClickAndStagesTheChange()
    {
        // Using declarations are disposed in reverse order, so the form is gone before this
        // thread's context is restored.
        using var thread = new ThisThread();
        using var form = new Form { Width = 600, Height = 200 };
        var row = new SwitchRow("Context menu entry", "Adds it to the right-click menu.", initialState: false) { Width = 500 };
        form.Controls.Add(row);
        form.Show();
        var raised = 0;
        row.StateChanged += (_, _) => raised++;

        Click(row);

        Assert.Equal(1, raised);
        Assert.True(row.DesiredState);
        Assert.True(row.HasChanged);
        // A staged change marks the row with the theme accent. The rolled-back row below ends with
        // a null AccentBar.
        Assert.Equal(Theme.Accent, row.AccentBar);
    }

    [Fact]
    public void SetCheckedPutsTheSwitchBackWithoutRaisingTheEvent()
    {
        // A page that rolls a failed change back must not be told of it as a new click.
        using var row = new SwitchRow("Startup app", "Opens with Windows.", initialState: true) { Staged = false };
        var raised = 0;
        row.StateChanged += (_, _) => raised++;

        // Staged is false here, and AccentBar ends up null.
        row.SetChecked(false);

        Assert.Equal(0, raised);
        Assert.False(row.DesiredState);
        Assert.Null(row.AccentBar);
    }

    [Fact]
    public void TabStripReportsTheTabClicked()
    {
        using var strip = new TabStrip();
        strip.SetTabs(["Tweaks", "Health", "History"]);
        strip.Active = 0;
        var clicked = -1;
        strip.TabClicked += (_, index) => clicked = index;

        // Controls[2] is taken as the third tab's control, in the order SetTabs received the
        // titles.
        Click(strip.Controls[2]);

        Assert.Equal(2, clicked);
        // Setting Active from the reported index reads back the same value.
        strip.Active = clicked;
        Assert.Equal(2, strip.Active);
    }

    /// <summary>
    /// Calls a protected mouse handler by name, such as OnMouseDown, with a left-button event at
    /// (x, y) and a click count of one.
    /// </summary>
    private static void Mouse(Control control, string what, int x, int y) =>
        typeof(Control).GetMethod(what, BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(control, [new MouseEventArgs(MouseButtons.Left, 1, x, y, 0)]);

    [Fact]
    public void PaintedSwitchFlipsOnlyWhenReleasedOverIt()
    {
        // With a width of 700, x 680 is 20 pixels in from the right edge.
        using var list = new GameList("Your games", "Add", "Auto", auto: false, note: "") { Width = 700 };
        var toggled = new List<bool>();
        list.AutoToggled += toggled.Add;

        // The switch sits at the right end of the header line.
        Mouse(list, "OnMouseDown", 680, 16);
        Mouse(list, "OnMouseUp", 680, 16);
        // Pressed on the switch, let go somewhere else: no click.
        Mouse(list, "OnMouseDown", 680, 16);
        Mouse(list, "OnMouseUp", 300, 80);

        // Only the first press-and-release toggles, from auto false to true. The second press,
        // released at (300, 80), adds nothing.
        Assert.Equal([true], toggled);
    }

    [Fact]
    public void AccentIsSavedAndLoadedAgain()
    {
        SettingsService.Load();
        var picked = Color.FromArgb(0x22, 0xB8, 0xF5);

        Theme.SetAccent(picked);
        // Reapplying the default colours overwrites Theme.Accent, so the check below passes only
        // if LoadAccent reads the saved value back.
        Theme.Apply(ThemeCatalog.Default.Colors);   // the colours change in between
        SettingsService.Load();
        Theme.LoadAccent();

        // The channels 0x22, 0xB8 and 0xF5 are saved as #22B8F5.
        Assert.Equal("#22B8F5", SettingsService.Current.AccentColor);
        // ToArgb compares the numbers, because Color equality also compares names, so two Colors
        // with the same value can differ.
        Assert.Equal(picked.ToArgb(), Theme.Accent.ToArgb());
    }

    [Fact]
    public void AnUnreadableSavedAccentFallsBackToTheThemes()
    {
        SettingsService.Load();
        SettingsService.Current.AccentColor = "not a colour";

        Theme.LoadAccent();

        // The fallback is the accent of the active theme colours, not whatever Theme.Accent held
        // before.
        Assert.Equal(ThemeStore.ActiveColors.Accent.ToArgb(), Theme.Accent.ToArgb());
    }
}
