/*
 * Builds the medals page: a level card, a summary with the shiny-theme switch, a seasonal-event
 * shelf and a grid holding one tile per achievement from AchievementService.All. The constructor
 * subscribes to AchievementService.Unlocked, and that event only marks the page dirty. The next
 * OnActivated then calls Refresh with animation, which re-reads a stats snapshot, updates every
 * tile and replays the staggered cascade. A quiet refresh instead flashes tiles whose unlock it
 * has not yet recorded. The nested cards paint themselves from LevelService, EventService,
 * ThemeStore and LicenseService on each OnPaint, so invalidating them is how they pick up new
 * values.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using AldaLor.Services;
using AldaLor.UI.Animation;
using AldaLor.UI.Controls;
using AldaLor.UI.Dialogs;
using Text = AldaLor.Services.Text;

namespace AldaLor.UI.Pages;

/// <summary>
/// The achievements that already exist and are earned just by using the app —
/// shown so people know what they are working towards, since earning all of them
/// is what unlocks the shiny theme.
/// </summary>
internal sealed class AchievementsPage : PageBase
{
    /// <summary>
    /// Tile size in pixels, shared by the grid tiles and by MedalTile, which sizes its labels from
    /// these constants.
    /// </summary>
    private const int TileWidth = 252;
    private const int TileHeight = 146;

    private readonly TileGrid _grid;
    private readonly LevelCard _level;
    private readonly SummaryCard _summary;
    private readonly EventShelf _events;
    private readonly List<MedalTile> _tiles = new();
    /// <summary>
    /// Ids already accounted for by a refresh, compared ordinally. A quiet refresh flashes a tile
    /// only when its id enters this set for the first time.
    /// </summary>
    private readonly HashSet<string> _seenUnlocked = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts true, so the first activation always plays the cascade. After that it is set again
    /// only by an unlock event.
    /// </summary>
    private bool _dirty = true;

    /// <summary>
    /// Wraps an English/Portuguese pair in a Text and returns its Value. Every user-facing string
    /// on this page goes through it.
    /// </summary>
    private static string L(string en, string pt) => new Text(en, pt).Value;

    private static bool ShinyOpen => ThemeStore.IsUnlocked(ThemeCatalog.Shiny);

    /// <summary>
    /// The intro line; while the shiny theme is still locked it also says that
    /// this page shows what is missing for it.
    /// </summary>
    internal static string Intro() => ShinyOpen
        ? L("What you've already done with the app. Each medal is worth XP for the mascot's level.",
            "O que você já fez com o app. Cada conquista vale XP pro nível do mascote.")
        : L("What you've already done with the app — and what is missing for the shiny theme.",
            "O que você já fez com o app — e o que falta pro tema shiny.");

    /// <summary>
    /// Intro() is evaluated once, here, so the header keeps the wording chosen at construction
    /// time.
    /// </summary>
    internal AchievementsPage() : base(L("Medals", "Conquistas"), Intro())
    {
        _grid = new TileGrid();
        _summary = new SummaryCard { Dock = DockStyle.Fill };
        var summaryHost = new Panel
        {
            Dock = DockStyle.Top,
            Height = 168,
            BackColor = Theme.Background,
            Padding = new Padding(0, 0, 16, 14),
        };
        summaryHost.Controls.Add(_summary);

        _level = new LevelCard { Dock = DockStyle.Fill };
        var levelHost = new Panel
        {
            Dock = DockStyle.Top,
            Height = 112,
            BackColor = Theme.Background,
            Padding = new Padding(0, 0, 16, 12),
        };
        levelHost.Controls.Add(_level);

        foreach (var achievement in AchievementService.All)
        {
            var tile = new MedalTile(achievement)
            {
                Width = TileWidth,
                Height = TileHeight,
                Margin = new Padding(0, 0, 10, 10),
            };
            _tiles.Add(tile);
            _grid.Controls.Add(tile);
        }

        _events = new EventShelf { Dock = DockStyle.Fill };
        var eventsHost = new Panel
        {
            Dock = DockStyle.Top,
            Height = 76,
            BackColor = Theme.Background,
            Padding = new Padding(0, 0, 16, 12),
        };
        eventsHost.Controls.Add(_events);

        // Docked controls added later are laid out first. The Header therefore takes the top edge,
        // and the Top-docked hosts stack under it as level card, summary, then event shelf.
        Controls.Add(_grid);
        Controls.Add(eventsHost);
        Controls.Add(summaryHost);
        Controls.Add(levelHost);
        Controls.Add(Header);

        // The service raises this for each new unlock. The handler removes itself on dispose so
        // the service does not keep a closed page alive.
        AchievementService.Unlocked += OnUnlocked;
        Disposed += (_, _) => AchievementService.Unlocked -= OnUnlocked;
    }

    private void OnUnlocked(object? sender, Achievement achievement) => _dirty = true;

    internal override void OnActivated()
    {
        // The badges should land one by one, not pop in all at once.
        Refresh(animate: _dirty);
        _dirty = false;
    }

    private void Refresh(bool animate)
    {
        // One snapshot is shared by every tile, so all progress texts and arcs come from the same
        // numbers.
        AchievementStats stats = AchievementService.Snapshot();
        _level.Invalidate();
        _events.Invalidate();
        // Sync restarts the ring animation and rewrites the summary texts, while the other two
        // cards just repaint.
        _summary.Sync();

        var fresh = new List<MedalTile>();
        foreach (var tile in _tiles)
        {
            // This reads the current unlock state; Update below reads the same value.
            bool wasUnlocked = AchievementService.IsUnlocked(tile.Achievement.Id);
            tile.Update(stats);

            // Short-circuit order matters. Add runs only for unlocked tiles, and it runs even when
            // animate is true, which records them without flashing. A tile joins fresh only if it
            // is unlocked, newly recorded and the refresh is quiet.
            if (wasUnlocked && _seenUnlocked.Add(tile.Achievement.Id) && !animate)
                fresh.Add(tile);
        }

        if (animate)
        {
            // Records every tile's id, locked ones included, so none of them will flash on a later
            // quiet refresh.
            foreach (var tile in _tiles) _seenUnlocked.Add(tile.Achievement.Id);
            PlayCascade();
        }
        else
        {
            foreach (var tile in fresh) tile.Flash(Theme.Success);
        }
    }

    private void PlayCascade()
    {
        // With animation off, tiles just become visible in place and nothing is scheduled.
        if (!Animator.Enabled)
        {
            foreach (var tile in _tiles) tile.Visible = true;
            _grid.KeepOrder(_tiles);
            return;
        }

        // All tiles are hidden first so each delayed callback can bring its own tile in.
        foreach (var tile in _tiles) tile.Visible = false;

        for (int i = 0; i < _tiles.Count; i++)
        {
            var tile = _tiles[i];
            // Each tile appears 32 ms after the one before it, starting at 40 ms. With 12 tiles
            // the last one shows at 40 + 11 × 32 = 392 ms. The key pairs the tile with "cascade",
            // and the tile is passed as the callback's owner.
            Animator.Delay((tile, "cascade"), 40 + i * 32, () =>
            {
                tile.Visible = true;
                _grid.KeepOrder(_tiles);

                // Once visible, the tile slides in and its medal pops from small to full size.
                tile.Reveal(0, 12);
                tile.PlayPop();
            }, tile);
        }
    }

    // --- Summary ---------------------------------------------------------------

    private sealed class EventShelf : CardPanel
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // Text gets the card width minus 16 px on each side, but never less than 60 px.
            int textWidth = Math.Max(Width - 32, 60);

            SeasonalEvent? onAir = EventService.Current;
            string headline, detail;
            Color headlineColor = Theme.Text;

            // An event that is running takes the shelf, in accent colour. Otherwise the shelf
            // announces the next event that EventService.Next() reports.
            if (onAir is not null)
            {
                // The detail line depends on whether this event's medal is already earned.
                bool earned = EventService.HasMedal(onAir);
                headlineColor = Theme.Accent;
                headline = L($"Event on now: {onAir.Name.En} — until {onAir.Last:dd/MM}",
                             $"Evento no ar: {onAir.Name.Pt} — até {onAir.Last:dd/MM}");
                detail = earned
                    ? L($"You earned the event medal “{onAir.Medal.En}”.",
                        $"Você ganhou a conquista do evento: “{onAir.Medal.Pt}”.")
                    : L("Open the app during the event to earn its medal.",
                        "Abra o app durante o evento pra ganhar a conquista dele.");
            }
            else
            {
                SeasonalEvent next = EventService.Next();
                headline = L($"Next event: {next.Name.En}, {next.First:dd/MM} to {next.Last:dd/MM}",
                             $"Próximo evento: {next.Name.Pt}, de {next.First:dd/MM} a {next.Last:dd/MM}");
                detail = L("The mascot dresses up and there is a medal that can only be earned on those days.",
                           "O mascote se fantasia e tem uma conquista que só dá pra ganhar nesses dias.");
            }

            // Event medals earned before are listed by name after the detail. Both lines are
            // single-line with an end ellipsis, so a long list is cut off rather than wrapped.
            IReadOnlyList<(string, DateTime)> remembered = EventService.Medals();
            if (remembered.Count > 0)
            {
                detail += L("   ·   On your shelf: ", "   ·   Na sua estante: ") +
                          string.Join(", ", remembered.Select(m => m.Item1));
            }

            TextRenderer.DrawText(e.Graphics, headline, Theme.FontHeading,
                new Rectangle(16, 10, textWidth, 22), headlineColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);

            TextRenderer.DrawText(e.Graphics, detail, Theme.FontSmall,
                new Rectangle(16, 34, textWidth, 18), Theme.TextMuted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
        }
    }

    private sealed class LevelCard : CardPanel
    {
        internal LevelCard()
        {
            // The button is anchored right. The Resize handler also recomputes its position, 18 px
            // from the right edge and vertically centred.
            var card = Theme.CreatePrimaryButton(L("PC card", "Cartão do PC"));
            card.Width = 140;
            card.Height = 34;
            card.TabStop = false;
            card.Anchor = AnchorStyles.Right | AnchorStyles.Top;
            card.Click += (_, _) => PcCardDialog.Open(this);
            Controls.Add(card);
            Resize += (_, _) => card.Location = new Point(Width - card.Width - 18, (Height - card.Height) / 2);

            LevelService.Changed += OnLevelChanged;
            Disposed += (_, _) => LevelService.Changed -= OnLevelChanged;
        }

        private void OnLevelChanged(object? sender, EventArgs e)
        {
            // BeginInvoke needs a window handle, so a card that is disposed or not yet shown skips
            // the repaint. The Changed event may come from another thread, so the repaint is
            // queued onto the UI thread.
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(() => { if (!IsDisposed) Invalidate(); });
        }

        /// <summary>
        /// Returns a suffix for the progress line, or an empty string when there is nothing more to
        /// announce. It checks the first reward in Rewards order that is above the current level
        /// and whose theme pack is still locked. Failing that, it scans upward for the first level
        /// whose English title differs. For example, at level 4 with the same title through level 6
        /// and a new one at 7, it returns the level-7 text.
        /// </summary>
        internal static string NextRewardText()
        {
            int level = LevelService.Level;

            LevelReward? nextTheme = LevelService.Rewards.FirstOrDefault(
                r => r.Level > level && !ThemeStore.IsUnlocked(r.Pack));
            if (nextTheme is not null)
                return L($"   ·   next: “{nextTheme.Pack.Name.En}” theme at level {nextTheme.Level}",
                         $"   ·   próxima: tema “{nextTheme.Pack.Name.Pt}” no nível {nextTheme.Level}");

            Text title = LevelService.TitleFor(level);
            for (int next = level + 1; next <= LevelService.MaxLevel; next++)
            {
                Text future = LevelService.TitleFor(next);
                if (future.En != title.En)
                    return L($"   ·   at level {next} the mascot becomes “{future.En}”",
                             $"   ·   no nível {next} o mascote vira “{future.Pt}”");
            }

            return string.Empty;
        }

        private static readonly Font Number = new("Segoe UI Semibold", 20f);
        private static readonly Font Heading = new("Segoe UI Semibold", 13f);

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int level = LevelService.Level;
            (int xp, int span) = LevelService.Progress;
            // A zero or negative span counts as a full ring. Otherwise xp is clamped to a share of
            // span, so 150 of 600 XP gives 0.25.
            double fraction = span <= 0 ? 1 : Math.Clamp(xp / (double)span, 0, 1);
            bool capped = level >= LevelService.MaxLevel;

            const int ringSize = 66;
            // The 66-px ring sits 22 px from the left, centred vertically.
            var ringRect = new Rectangle(22, (Height - ringSize) / 2, ringSize, ringSize);

            using (var track = new Pen(Theme.Border, 6f)) g.DrawEllipse(track, ringRect);
            if (fraction > 0)
            {
                using var arc = new Pen(Theme.Accent, 6f)
                {
                    StartCap = LineCap.Round,
                    EndCap = LineCap.Round,
                };
                // The arc starts at -90°, which is the top, and runs clockwise. A fraction of 0.25
                // sweeps 90°, up to three o'clock.
                g.DrawArc(arc, ringRect, -90, (float)(360 * fraction));
            }

            TextRenderer.DrawText(g, level.ToString(), Number, ringRect, Theme.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            int textLeft = ringRect.Right + 20;
            // The right 180 px are kept clear for the 140-px card button and its 18-px margin. The
            // text block is at least 120 px wide even when that overlaps.
            int textRight = Width - 180;
            int width = Math.Max(textRight - textLeft, 120);

            string title = L($"Level {level} · {LevelService.Title.En}", $"Nível {level} · {LevelService.Title.Pt}");
            TextRenderer.DrawText(g, title, Heading, new Point(textLeft, 14), Theme.Text,
                TextFormatFlags.NoPadding);

            ThemePack theme = ThemeStore.Active;
            // The theme-level note is placed just after the measured title width plus 14 px. Its
            // width is clamped at 0, so on a narrow card it disappears instead of drawing
            // backwards.
            int titleWidth = TextRenderer.MeasureText(g, title, Heading, Size.Empty,
                TextFormatFlags.NoPadding).Width;
            TextRenderer.DrawText(g,
                L($"theme {theme.Name.En}: level {LevelService.ThemeLevel(theme)}",
                  $"tema {theme.Name.Pt}: nível {LevelService.ThemeLevel(theme)}"),
                Theme.FontSmall, new Rectangle(textLeft + titleWidth + 14, 18,
                    Math.Max(textRight - textLeft - titleWidth - 14, 0), 18),
                Theme.Accent, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            string progress = capped
                ? L("Top level — nothing left to prove.", "Nível máximo — não falta mais nada.")
                : L($"{xp} / {span} XP to level {level + 1}", $"{xp} / {span} XP pro nível {level + 1}");
            TextRenderer.DrawText(g, progress + NextRewardText(), Theme.FontSmall,
                new Rectangle(textLeft, 38, width, 18), Theme.TextMuted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);

            var barRect = new Rectangle(textLeft, 60, width, 6);
            using (GraphicsPath track = Theme.RoundedRect(barRect, 3))
            using (var brush = new SolidBrush(Theme.Border)) g.FillPath(brush, track);

            // Bars narrower than 6 px are skipped, because a rounded rectangle with radius 3 needs
            // at least that width. On a 300-px bar, a fraction of 0.01 rounds to 3 and draws
            // nothing.
            int fill = (int)Math.Round(barRect.Width * fraction);
            if (fill >= 6)
            {
                using GraphicsPath path = Theme.RoundedRect(new Rectangle(barRect.X, barRect.Y, fill, barRect.Height), 3);
                // The gradient spans the whole bar, not just the filled part. A half-full bar
                // therefore shows only the first half of the Accent-to-Accent2 blend.
                using var gradient = new LinearGradientBrush(
                    new Rectangle(barRect.X - 1, barRect.Y, barRect.Width + 2, barRect.Height),
                    Theme.Accent, Theme.Accent2, LinearGradientMode.Horizontal);
                g.FillPath(gradient, path);
            }

            // This line is fixed text. It is not computed from LevelService values.
            TextRenderer.DrawText(g,
                L("Medal +100 · new day +25 · health check +30 · speed test +20 · each change +8",
                  "Conquista +100 · dia novo +25 · análise de saúde +30 · teste de internet +20 · cada ajuste +8"),
                Theme.FontSmall, new Rectangle(textLeft, 72, width, 18), Theme.TextFaint,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        }
    }

    private sealed class SummaryCard : CardPanel
    {
        private readonly ScoreRing _ring;
        private readonly Label _title;
        private readonly Label _detail;
        private readonly Label _shinyTitle;
        private readonly Label _shinyDetail;
        private readonly ToggleSwitch _shiny;

        internal SummaryCard()
        {
            // The ring counts medals against the total and turns Warning-coloured once the value
            // reaches the full count.
            _ring = new ScoreRing
            {
                Maximum = AchievementService.All.Count,
                Location = new Point(22, 36),
                Size = new Size(84, 84),
                ColorFor = value => value >= AchievementService.All.Count ? Theme.Warning : Theme.Accent,
            };

            _title = new Label
            {
                Font = new Font("Segoe UI Semibold", 15f),
                ForeColor = Theme.Text,
                AutoSize = true,
                Location = new Point(122, 36),
            };
            _detail = new Label
            {
                Font = Theme.FontBody,
                ForeColor = Theme.TextMuted,
                AutoSize = false,
                Location = new Point(124, 66),
                Size = new Size(320, 40),
            };

            // The shiny column's positions are provisional; Place() moves these controls on every
            // resize.
            _shinyTitle = new Label
            {
                Text = L("Shiny theme", "Tema shiny"),
                Font = Theme.FontHeading,
                ForeColor = Theme.Warning,
                AutoSize = true,
                Location = new Point(0, 40),
            };
            _shinyDetail = new Label
            {
                Font = Theme.FontSmall,
                ForeColor = Theme.TextMuted,
                AutoSize = false,
                Size = new Size(230, 36),
                Location = new Point(0, 62),
            };
            _shiny = new ToggleSwitch { Location = new Point(0, 100) };
            _shiny.CheckedChanged += (_, _) =>
            {
                // Sync() sets `Checked` to match the active theme; a change that
                // already matches it is not a request to switch themes.
                bool wanted = _shiny.Checked;
                if (wanted == (ThemeStore.Active.Id == ThemeCatalog.Shiny.Id)) return;
                ThemeStore.Apply(wanted ? ThemeCatalog.Shiny : ThemeCatalog.Default);
            };

            Controls.Add(_ring);
            Controls.Add(_title);
            Controls.Add(_detail);
            Controls.Add(_shinyTitle);
            Controls.Add(_shinyDetail);
            Controls.Add(_shiny);

            // Every resize re-lays out the shiny column and the detail label.
            Resize += (_, _) => Place();
        }

        // The sprite only gets the right-hand part of the card, and the right side is
        // fixed — so on a narrow window the "Shiny theme" column is what is missing
        // from the screen. Give it priority there and let the sprite go first.
        private int ShinyLeft => Math.Max(Width - 262, 380);

        /// <summary>
        /// The card's height inside its host is 168 − 14 = 154 px, so the sprite is normally 124 px
        /// square, and never less than 40.
        /// </summary>
        private int SpriteSize => Math.Max(Height - 30, 40);
        /// <summary>
        /// The sprite ends 16 px before the shiny column, so it gives way first as the card
        /// narrows.
        /// </summary>
        private int SpriteLeft => ShinyLeft - SpriteSize - 16;

        private void Place()
        {
            int shinyLeft = ShinyLeft;
            _shinyTitle.Location = new Point(shinyLeft, 36);
            _shinyDetail.Location = new Point(shinyLeft, 60);
            _shinyDetail.Width = Math.Max(Width - shinyLeft - 20, 100);
            _shiny.Location = new Point(shinyLeft, 104);

            // The wording always gets the part of the card the mascot does not need;
            // the sprite keeps its corner only while it has room for itself.
            bool shown = SpriteLeft >= 300;
            // The detail text runs up to the sprite, or up to the shiny column when the sprite is
            // hidden, minus 18 px, with a floor of 150. With SpriteLeft at 498 it is 498 − 124 −
            // 18 = 356 px wide.
            _detail.Width = Math.Max((shown ? SpriteLeft : shinyLeft) - _detail.Left - 18, 150);
            _detail.Height = Height - _detail.Top - 12;
        }

        internal void Sync()
        {
            int unlocked = AchievementService.UnlockedCount;
            int total = AchievementService.All.Count;

            // The ring animates to the new count over 1.1 s instead of jumping.
            _ring.AnimateTo(unlocked, durationMs: 1100);
            _title.Text = L($"{unlocked} of {total} medals", $"{unlocked} de {total} conquistas");
            (_detail.Text, _shinyDetail.Text) = Words(total);

            // The switch can be used only once the shiny theme is unlocked. Setting Checked fires
            // CheckedChanged, which the handler ignores when it already matches the active theme.
            _shiny.Enabled = ShinyOpen;
            _shiny.Checked = ThemeStore.Active.Id == ThemeCatalog.Shiny.Id;

            // Texts changed, so layout is redone before the repaint.
            Place();
            Invalidate();
        }

        /// <summary>
        /// Returns a pair: the detail depends on all medals and the licence, and the shiny detail
        /// depends on the theme unlock and the licence. Having all medals without a licence is the
        /// case that names the golden theme as the reward.
        /// </summary>
        internal static (string detail, string shinyDetail) Words(int total)
        {
            bool allMedals = AchievementService.AllUnlocked;
            bool bought = LicenseService.IsActivated;

            string detail = !allMedals
                ? L("Medals come from using the app: cleaning, tweaking, checking the PC's health.",
                    "As conquistas vêm de usar o app: limpar, ajustar, olhar a saúde do PC.")
                : bought
                    ? L("Every single one. Nothing left to earn.", "Todas. Não falta nenhuma.")
                    : L("Every single one. The golden theme is yours.", "Todas. O tema dourado é seu.");

            string shinyDetail = !ShinyOpen
                ? L($"Unlock all {total} medals and it shows up in the store.",
                    $"Desbloqueie as {total} conquistas e ele aparece na Loja.")
                : bought
                    ? L("It comes with your licence. Turn it on to wear the golden mascot and colours.",
                        "Já vem com a sua licença. Liga aqui pra usar o mascote e as cores douradas.")
                    : L("Unlocked! Turn it on to wear the golden mascot and colours.",
                        "Desbloqueado! Liga aqui pra usar o mascote e as cores douradas.");

            return (detail, shinyDetail);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int size = SpriteSize;
            int left = SpriteLeft;
            // Same 300-px rule as Place: with no room, the sprite is simply not drawn.
            if (left < 300) return;

            var rect = new Rectangle(left, (Height - size) / 2, size, size);

            bool earned = ShinyOpen;

            // The art always comes from the Shiny theme, whether or not it is earned. If no bitmap
            // is available, nothing is drawn.
            Bitmap? art = MascotArt.At(size, 100, MascotAnimator.Pose, ThemeCatalog.Shiny);
            if (art is null) return;

            int x = rect.X + (rect.Width - art.Width) / 2;
            // The image is centred horizontally in the sprite box and bobs vertically with
            // MascotAnimator.Float.
            int y = rect.Y + MascotAnimator.Float(3);

            if (earned)
            {
                using (var glow = new GraphicsPath())
                {
                    var circle = new RectangleF(x - 18, y - 10, art.Width + 36, art.Height + 20);
                    glow.AddEllipse(circle);
                    // A radial halo 18 px wider and 10 px taller than the art on each side. Its
                    // centre alpha is 40 plus 60 × Glow, and it fades to fully transparent at the
                    // rim.
                    using var halo = new PathGradientBrush(glow)
                    {
                        CenterColor = Color.FromArgb((int)(40 + MascotAnimator.Glow * 60), Theme.Warning),
                        SurroundColors = new[] { Color.FromArgb(0, Theme.Warning) },
                    };
                    g.FillEllipse(halo, circle);
                }

                g.DrawImageUnscaled(art, x, y);
                MascotArt.PaintSparkles(g, new Rectangle(x, y, art.Width, art.Height), MascotAnimator.Glow * 6);
                return;
            }

            // Silhouetted, not just dimmed: the point is that there is something here to find.
            using (var dim = new ImageAttributes())
            {
                // The zeros drop every source colour channel, and the fourth row adds a fixed dark
                // bluish grey. Every pixel becomes that grey, the shape survives through alpha,
                // and alpha is scaled to 90 %.
                dim.SetColorMatrix(new ColorMatrix
                {
                    Matrix00 = 0f, Matrix11 = 0f, Matrix22 = 0f,
                    Matrix40 = 0.13f, Matrix41 = 0.13f, Matrix42 = 0.15f, Matrix33 = 0.9f,
                });
                g.DrawImage(art, new Rectangle(x, y, art.Width, art.Height),
                    0, 0, art.Width, art.Height, GraphicsUnit.Pixel, dim);
            }

            // The "?" is drawn over the silhouette only while the theme is locked, since the
            // earned branch returns earlier. The font is created on each paint.
            TextRenderer.DrawText(g, "?", new Font("Segoe UI Semibold", 22f),
                new Rectangle(x, y, art.Width, art.Height), Theme.TextFaint,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    // --- A single medal --------------------------------------------------------

    private sealed class MedalTile : CardPanel
    {
        private const int MedalSize = 48;

        private readonly Label _title;
        private readonly Label _description;
        private readonly Label _progress;
        private double _fill;
        private bool _unlocked;
        /// <summary>
        /// Scale factor for the medal disc. It starts at 1, so tiles that never pop draw at full
        /// size.
        /// </summary>
        private double _pop = 1;

        internal MedalTile(Achievement achievement)
        {
            Achievement = achievement;
            Hoverable = true;

            _title = new Label
            {
                Font = Theme.FontHeading,
                ForeColor = Theme.Text,
                AutoSize = false,
                Location = new Point(72, 18),
                Size = new Size(TileWidth - 88, 22),
                AutoEllipsis = true,
            };
            _description = new Label
            {
                Font = Theme.FontSmall,
                ForeColor = Theme.TextMuted,
                AutoSize = false,
                Location = new Point(72, 42),
                Size = new Size(TileWidth - 88, 48),
            };
            _progress = new Label
            {
                Font = Theme.FontSmall,
                ForeColor = Theme.TextFaint,
                AutoSize = false,
                Location = new Point(18, TileHeight - 32),
                Size = new Size(TileWidth - 36, 18),
                TextAlign = ContentAlignment.MiddleLeft,
            };

            Controls.Add(_title);
            Controls.Add(_description);
            Controls.Add(_progress);

            // Clicking a medal lets the assistant explain it.
            Cursor = Cursors.Hand;
            // The tile and each label added to it open the same assistant explanation.
            Click += (_, _) => AssistantService.ExplainAchievement(Achievement);
        }

        /// <summary>
        /// This runs for each child added, the three labels included, giving every child the hand
        /// cursor and the click forwarding.
        /// </summary>
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);

            if (e.Control is null) return;
            e.Control.Cursor = Cursors.Hand;

            // The labels cover most of the tile, so they forward the click too.
            e.Control.Click += (_, _) => AssistantService.ExplainAchievement(Achievement);
        }

        internal Achievement Achievement { get; }

        internal void Update(AchievementStats stats)
        {
            // Unlock state and progress are cached here for OnPaint, which reads only these
            // fields.
            _unlocked = AchievementService.IsUnlocked(Achievement.Id);
            _fill = AchievementService.Progress(Achievement, stats);
            // A secret medal keeps its title, description and progress hidden until it is
            // unlocked.
            bool hidden = Achievement.Secret && !_unlocked;

            _title.Text = hidden ? "???" : Achievement.Title.Value;
            _title.ForeColor = _unlocked ? Theme.Text : Theme.TextMuted;
            _description.Text = hidden ? L("Secret medal.", "Conquista secreta.") : Achievement.Description.Value;

            if (_unlocked)
            {
                DateTime? when = AchievementService.UnlockedAt(Achievement.Id);
                // Shows the unlock date when the service has one. Otherwise it just says unlocked.
                _progress.Text = when is { } at
                    ? L($"Unlocked on {at:dd/MM/yyyy}", $"Desbloqueada em {at:dd/MM/yyyy}")
                    : L("Unlocked", "Desbloqueada");
                _progress.ForeColor = Theme.Success;
            }
            else
            {
                _progress.Text = hidden
                    ? L("Keep looking", "Continue procurando")
                    : AchievementService.ProgressText(Achievement, stats);
                _progress.ForeColor = Theme.TextFaint;
            }

            Invalidate();
        }

        internal void PlayPop()
        {
            if (!Animator.Enabled) return;

            // Drives _pop from 0 to 1 over 420 ms with OutBack easing. That easing overshoots past
            // 1 before settling, which OnPaint's 1.2 clamp allows for.
            Animator.Run((this, "pop"), 420, p =>
            {
                _pop = p;
                Invalidate();
            }, Easing.OutBack, null, 0, this);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            // Diameter is 48 × _pop, clamped to 0.1–1.2 and at least 8 px. At _pop 0.5 it is 24
            // px; at 1.1 it is 52 px.
            int size = Math.Max((int)(MedalSize * Math.Clamp(_pop, 0.1, 1.2)), 8);
            // Keeps the disc centred in its 48-px slot at (16, 22). At 24 px the offset is 12,
            // giving (28, 34); at 52 px it is −2.
            var medal = new Rectangle(16 + (MedalSize - size) / 2, 22 + (MedalSize - size) / 2, size, size);

            if (_unlocked)
            {
                using (var fill = new LinearGradientBrush(medal, Theme.Warning, Theme.Accent, LinearGradientMode.ForwardDiagonal))
                    g.FillEllipse(fill, medal);
                // A translucent white ellipse over the upper half of the disc, inset 5 px on each
                // side and 4 px from the top.
                using (var sheen = new SolidBrush(Color.FromArgb(46, Color.White)))
                    g.FillEllipse(sheen, medal.X + 5, medal.Y + 4, medal.Width - 10, medal.Height / 2);
            }
            else
            {
                using (var back = new SolidBrush(Theme.Background)) g.FillEllipse(back, medal);
                using (var ring = new Pen(Theme.Border, 3f)) g.DrawEllipse(ring, medal);

                // Locked medals show progress as an arc from the top. A fill of 0.5 sweeps 180°.
                // Values at or below 0.01 leave only the grey ring.
                if (_fill > 0.01)
                {
                    using var arc = new Pen(Theme.Accent, 3f)
                    {
                        StartCap = LineCap.Round,
                        EndCap = LineCap.Round,
                    };
                    g.DrawArc(arc, medal, -90, (float)(360 * _fill));
                }
            }

            string glyph = Achievement.Secret && !_unlocked ? "\uE72E" : Achievement.Glyph;
            // Unlocked glyphs use a fixed near-black that reads on the gold gradient, whatever the
            // theme.
            Color glyphColor = _unlocked ? Color.FromArgb(24, 18, 18) : Theme.TextFaint;

            TextRenderer.DrawText(g, glyph, Theme.FontIcon, medal, glyphColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
