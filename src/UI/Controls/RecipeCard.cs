/*
 * Shows one game recipe: a tick or ring for each step, taken from a map of tweak ids to on/off,
 * and a primary button whose label counts the tweaks still off. ShowStates is the single refresh
 * path: it stores the map, recounts the missing tweaks, sizes the button and the card height, then
 * repaints. Callers pass a fresh map whenever states change. Clicking the button only raises
 * ApplyClicked; the listener does the work and can set Busy meanwhile.
 */
using AldaLor.Services;

namespace AldaLor.UI.Controls;

/// <summary>
/// One game's recipe: its name and kind, each tweak it switches on with why (ticked once it is
/// on), what to set in the game's own menu, and the button that switches on what is missing.
/// </summary>
internal sealed class RecipeCard : CardPanel
{
    private const int Pad = 18;
    private const int StepHeight = 40;

    private readonly SoftButton _apply;
    private IReadOnlyDictionary<string, bool> _states;

    internal RecipeCard(GameRecipe recipe, IReadOnlyDictionary<string, bool> states)
    {
        Recipe = recipe;
        _states = states;
        Margin = new Padding(0, 0, 0, 12);
        _apply = Theme.CreatePrimaryButton(string.Empty);
        _apply.Height = 36;
        _apply.Click += (_, _) => ApplyClicked?.Invoke(this, EventArgs.Empty);
        Controls.Add(_apply);
        AccessibleName = recipe.Name;
        ShowStates(states);
    }

    internal event EventHandler? ApplyClicked;

    internal GameRecipe Recipe { get; }

    /// <summary>Shows the button spinning and takes no clicks while the recipe is applied.</summary>
    internal bool Busy
    {
        get => _apply.Busy;
        set => _apply.Busy = value;
    }

    /// <summary>
    /// A tweak id missing from the map counts as off, because GetValueOrDefault yields false.
    /// </summary>
    private int Missing => Recipe.Steps.Count(step => !_states.GetValueOrDefault(step.Tweak.Id));

    /// <summary>Which of the recipe's tweaks are on now, by tweak id.</summary>
    internal void ShowStates(IReadOnlyDictionary<string, bool> states)
    {
        _states = states;
        var missing = Missing;
        // For example, three steps with one on reads "Switch on 2"; with all on it reads "All on"
        // and the button is disabled.
        _apply.Text = missing == 0 ? new Text("All on", "Tudo ligado").Value
            : new Text($"Switch on {missing}", $"Ligar {missing}").Value;
        _apply.Enabled = missing > 0;
        // The button is as wide as its label plus 40 pixels of padding, so it changes width with
        // the count.
        _apply.Width = ChatStyle.WidthOf(_apply.Text, ChatStyle.TextStrong) + 40;
        // The fixed terms follow OnPaint's layout: 16+24+20+10 puts the first step at y=70. For
        // example, three steps and no menu tips give 16+24+20+10+120+16 = 206.
        Height = 16 + 24 + 20 + 10 + Recipe.Steps.Count * StepHeight + (Recipe.InGame.Count > 0 ? 26 + Recipe.InGame.Count * 20 : 0) + 16;
        Place();
        Invalidate();
    }

    /// <summary>
    /// Keeps the button Pad from the right edge; it runs again on layout because Width can change
    /// after ShowStates.
    /// </summary>
    private void Place() => _apply.Location = new Point(Width - Pad - _apply.Width, 16);

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        Place();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        // Name and kind stop 12 pixels short of the button, but never get narrower than 80.
        var width = Math.Max(_apply.Left - Pad - 12, 80);
        TextRenderer.DrawText(g, Recipe.Name, ChatStyle.Verdict, new Rectangle(Pad, 16, width, 24), Theme.Text, ChatStyle.OneLine);
        TextRenderer.DrawText(g, Recipe.Kind.Value, ChatStyle.Small, new Rectangle(Pad, 40, width, 20), ChatStyle.Soft, ChatStyle.OneLine);

        var y = 70;
        // 28 leaves room for the 18-pixel mark and the gap before the text.
        var textWidth = Math.Max(Width - Pad * 2 - 28, 80);
        foreach (var step in Recipe.Steps)
        {
            var on = _states.GetValueOrDefault(step.Tweak.Id);
            var mark = new Rectangle(Pad, y + 2, 18, 18);
            if (on) ChatStyle.DrawCheck(g, mark, Theme.Success);
            else ChatStyle.DrawRing(g, mark, ChatStyle.Quiet);
            TextRenderer.DrawText(g, step.Tweak.Title.Value, ChatStyle.TextStrong, new Rectangle(Pad + 28, y, textWidth, 20),
                on ? ChatStyle.Soft : Theme.Text, ChatStyle.OneLine);
            TextRenderer.DrawText(g, step.Why.Value, ChatStyle.Small, new Rectangle(Pad + 28, y + 19, textWidth, 18),
                ChatStyle.Quiet, ChatStyle.OneLine);
            y += StepHeight;
        }
        if (Recipe.InGame.Count == 0) return;
        y += 6;
        TextRenderer.DrawText(g, new Text("In the game's menu", "No menu do jogo").Value, ChatStyle.SmallStrong,
            new Rectangle(Pad, y, textWidth, 20), ChatStyle.Soft, ChatStyle.OneLine);
        y += 22;
        foreach (var tip in Recipe.InGame)
        {
            TextRenderer.DrawText(g, "·  " + tip.Value, ChatStyle.Small, new Rectangle(Pad + 4, y, textWidth, 20), ChatStyle.Soft, ChatStyle.OneLine);
            y += 20;
        }
    }
}
