/*
 * Describes each seasonal hat as rows of characters, one character per pixel, with a table mapping
 * characters to colours, and paints it into a rectangle. For picks the hat for a costume, or null
 * when the costume has none. SizeOf gives the height that keeps cells square for a chosen width.
 * Draw paints the outline first and then the coloured cells over it, using the same cell size for
 * both passes.
 */
using System.Drawing.Drawing2D;
using AldaLor.Services;

namespace AldaLor.UI;

/// <summary>Pixel-art hats the mascot wears during seasonal events.</summary>
internal static class EventHats
{
    /// <summary>
    /// Rows may differ in length, so Columns is the longest one, and when drawing, a shorter row
    /// counts as empty past its end.
    /// </summary>
    internal sealed record Hat(string[] Rows, Dictionary<char, Color> Colours, int BrimRow, float Width, float Sink)
    {
        internal int Columns { get; } = Rows.Max(r => r.Length);
    }

    private static readonly Color Outline = Color.FromArgb(24, 18, 28);

    /// <summary>
    /// Takes the red, green and blue bytes from a packed 0xRRGGBB value with full alpha, so
    /// 0x102030 gives 16, 32 and 48.
    /// </summary>
    private static Color Rgb(int rgb) => Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);

    internal static Hat? For(EventCostume costume) => costume switch
    {
        EventCostume.WitchHat => Witch,
        EventCostume.TopHat => Top,
        EventCostume.SantaHat => Santa,
        _ => null,
    };

    /// <summary>
    /// Divides the width by the column count and multiplies by the row count so that cells stay
    /// square. The witch hat has 26 columns and 17 rows, so a width of 52 gives 2 per cell and a
    /// height of 34.
    /// </summary>
    internal static SizeF SizeOf(Hat hat, float width) => new(width, width / hat.Columns * hat.Rows.Length);

    private static readonly Hat Witch = new(new[]
        {
            "............PP............",
            "...........PPPP...........",
            "...........PPqP...........",
            "..........PPPqPP..........",
            "..........PPqqPP..........",
            ".........PPPqqPPP.........",
            ".........PPqqqPPP.........",
            "........PPPqqqPPPP........",
            "........PPqqqqPPPP........",
            ".......PPPqqqqPPPPP.......",
            ".......OOOOOYYOOOOO.......",
            ".......OOOOOYYOOOOO.......",
            "......PPPPqqqqqPPPPP......",
            "..PPPPPPPPPPPPPPPPPPPPPP..",
            "PPPPPPPPPPPPPPPPPPPPPPPPPP",
            "PPPqqqqqqqqqqqqqqqqqqqqPPP",
            "..PPPPPPPPPPPPPPPPPPPPPP..",
        }, new()
        {
            ['P'] = Rgb(0x3A2A5E),
            ['q'] = Rgb(0x5B429A),
            ['O'] = Rgb(0xF08A24),
            ['Y'] = Rgb(0xFFD75A),
        }, BrimRow: 17, Width: 1.45f, Sink: 0.16f);

    private static readonly Hat Top = new(new[]
        {
            "......GGGGGGGGGGGGGG......",
            "......GhGGGGGGGGGGGG......",
            "......GhGGGGGGGGGGGG......",
            "......GhGGGGGGGGGGGG......",
            "......GhGGGGGGGGGGGG......",
            "......GhGGGGGGGGGGGG......",
            "......BBBBBBBBBBBBBB......",
            "......BBBBBBBBBBBBBB......",
            "......GGGGGGGGGGGGdd......",
            "..GGGGGGGGGGGGGGGGGGGGGG..",
            "GGGGGGGGGGGGGGGGGGGGGGGGGG",
            ".ddddddddddddddddddddddd..",
            "......................s...",
            ".....................TTT..",
            "....................TTTTT.",
            "....................TkTTT.",
            "....................TTTkT.",
            "....................TTTTT.",
        }, new()
        {
            ['G'] = Rgb(0xF6C343),
            ['h'] = Rgb(0xFFE9A6),
            ['d'] = Rgb(0xC9972A),
            ['B'] = Rgb(0x1D1D24),
            ['T'] = Rgb(0xF4F4F4),
            ['k'] = Rgb(0x1D1D24),
            ['s'] = Rgb(0xB9BCC6),
        }, BrimRow: 12, Width: 1.35f, Sink: 0.17f);

    private static readonly Hat Santa = new(new[]
        {
            "................RRRR......",
            "..............RRRRRRR.....",
            "............RRRRRRRRRR....",
            "..........RRRRRRRRRRRRR...",
            ".........RRRRRRRRRRRdRRR..",
            "........RRRRRRRRRRRRddRRR.",
            ".......RRRRRRRRRRRRRdd.RRR",
            "......RRRRRRRRRRRRRRdd..RR",
            ".....RRRRRRRRRRRRRRRdd..WW",
            "....RRRRRRRRRRRRRRRRdd.WWW",
            "...RRRRRRRRRRRRRRRRRdd.WWW",
            "..WWWWWWWWWWWWWWWWWWWW..W.",
            ".WWWWWWWWWWWWWWWWWWWWWW...",
            ".WWWWWWWWWWWWWWWWWWWWsW...",
            "..ssssssssssssssssssss....",
        }, new()
        {
            ['R'] = Rgb(0xD92B2B),
            ['d'] = Rgb(0xA81E24),
            ['W'] = Rgb(0xFAFAFA),
            ['s'] = Rgb(0xCFD3DA),
        }, BrimRow: 15, Width: 1.3f, Sink: 0.19f);

    /// <summary>Paints the hat pixel by pixel, with a one-pixel outline around its filled cells; the pixels stay square.</summary>
    internal static void Draw(Graphics g, Hat hat, RectangleF bounds)
    {
        // The cell size comes from the width alone and is also used for rows. With a cell of 2.5,
        // Math.Round's round-to-even puts column edges at 0, 2, 5, 8 and 10, so widths alternate
        // between 2 and 3 while neighbouring cells still share each edge.
        float cell = bounds.Width / hat.Columns;

        // Cells outside the grid and '.' cells count as empty.
        bool Filled(int row, int column) => row >= 0 && row < hat.Rows.Length && column >= 0 && column < hat.Rows[row].Length
            && hat.Rows[row][column] != '.';

        // Rounding each pixel by itself leaves gaps along the slanted edges, so every corner is shared with its neighbours.
        RectangleF Square(int row, int column) => RectangleF.FromLTRB(
            (float)Math.Round(bounds.X + column * cell), (float)Math.Round(bounds.Y + row * cell),
            (float)Math.Round(bounds.X + (column + 1) * cell), (float)Math.Round(bounds.Y + (row + 1) * cell));

        // A zero or negative width leaves no usable cells, so nothing is drawn and the graphics
        // settings stay untouched.
        if (cell <= 0) return;
        var mode = g.SmoothingMode; var offset = g.PixelOffsetMode;
        // Antialiasing is turned off so the cells keep hard edges, and the previous smoothing and
        // pixel offset modes are restored at the end.
        g.SmoothingMode = SmoothingMode.None; g.PixelOffsetMode = PixelOffsetMode.Half;

        using var brush = new SolidBrush(Outline);

        // Walks one cell beyond the grid on every side so that border cells get an outline too. An
        // empty cell takes the outline colour only when a filled cell touches it above, below,
        // left or right, so corners touched only diagonally stay empty.
        for (int r = -1; r <= hat.Rows.Length; r++)
            for (int c = -1; c <= hat.Columns; c++)
            {
                if (Filled(r, c)) continue;
                if (Filled(r - 1, c) || Filled(r + 1, c) || Filled(r, c - 1) || Filled(r, c + 1))
                    g.FillRectangle(brush, Square(r, c));
            }

        // Runs after the outline so the coloured cells sit on top. A character with no entry in
        // Colours still counts as filled, so it gets neither a colour nor an outline.
        for (int r = 0; r < hat.Rows.Length; r++)
            for (int c = 0; c < hat.Rows[r].Length; c++)
            {
                if (!hat.Colours.TryGetValue(hat.Rows[r][c], out var colour)) continue;
                // A single brush is reused, with its colour changed for each cell.
                brush.Color = colour;
                g.FillRectangle(brush, Square(r, c));
            }

        g.SmoothingMode = mode; g.PixelOffsetMode = offset;
    }
}
