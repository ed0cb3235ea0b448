using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AldaLor.Core;
using AldaLor.Services;

namespace AldaLor.UI;

/// <summary>
/// The mascot artwork: one embedded picture per look, from which the body, the
/// head, the eyes alone and the blink frames are made, and copies of them scaled
/// per size are cached for the watermark, the window icon and the other surfaces.
/// </summary>
internal static class MascotArt
{
    /// <summary>The artwork used where a look's own picture is missing.</summary>
    private const string FallbackResource = "AldaLor.Art.Marshadow.png";

    /// <summary>The share of the picture's height taken as the head when a look names none.</summary>
    private const double HeadShare = 0.62;

    /// <summary>The watermark's opacity, in percent.</summary>
    private const int WatermarkOpacity = 14;

    /// <summary>How far the watermark floats up and down, in pixels.</summary>
    private const int WatermarkFloat = 4;

    /// <summary>The pictures of one look, each made when it is first asked for.</summary>
    private sealed class Frames
    {
        internal Bitmap? Body;

        /// <summary>The picture as loaded, hat included but without a tint —
        /// what the blink and the eyes-only frames are made from.</summary>
        internal Bitmap? Original;

        internal EyeSpot? Spot;

        /// <summary>The head's share of the picture.</summary>
        internal RectangleF? HeadArea;

        internal MascotTint? Tint;

        private Bitmap? _blink;

        internal Bitmap? BodyBlink => _blink ??= MakeBlinkFrame();

        private Bitmap? _eyes;

        internal Bitmap? Eyes => _eyes ??= Original is null ? null : MascotArt.MakeEyesOnly(Original, IsEye);

        /// <summary>Which pixels are the eyes in this picture.</summary>
        internal EyeTest IsEye;

        private Bitmap? _head;

        internal Bitmap? Head => _head ??= MascotArt.CropHead(Body, HeadArea);

        private Bitmap? _headBlink;

        internal Bitmap? HeadBlink => _headBlink ??= MascotArt.CropHead(BodyBlink, HeadArea);

        /// <summary>What share of the picture's height was added on top to make
        /// room for a hat; 0 without one.</summary>
        internal float TopPad;

        /// <summary>Draws the hat onto a frame — null where there is no hat.</summary>
        internal Action<Bitmap>? Dress;

        private Bitmap? MakeBlinkFrame()
        {
            if (Original is null)
            {
                return null;
            }

            // Looks with an eye spot get their eyes painted over as lids; looks without one get
            // the red-eye blink.
            Bitmap closed = Spot is null
                ? MakeBlink(Original, IsEye)
                : CloseEyes(Original, IsEye, Spot.Unlit);

            // the blink frame gets the same tint as the body
            if (Tint is { } tint)
            {
                Bitmap recoloured = Recolor(closed, tint, IsEye);
                closed.Dispose();
                closed = recoloured;
            }

            // the blink shuts the eyes, not the hat above them
            Dress?.Invoke(closed);

            return closed;
        }
    }

    private static readonly Dictionary<string, Frames> Sets = [];

    /// <summary>
    /// One scaled copy per look, layer, size and opacity — scaling the artwork
    /// takes milliseconds, and the watermark asks for the same size every frame.
    /// </summary>
    private static readonly Dictionary<(string Key, Layer Layer, int Height, int Opacity), Bitmap> Scaled = [];

    private enum Layer
    {
        Body,

        BodyBlink,

        Head,

        HeadBlink,

        Eyes,
    }

    /// <summary>The active look's picture.</summary>
    internal static Bitmap? Image => FramesFor(ThemeStore.ActiveLook).Body;

    internal static bool Sparkle => ThemeStore.ActiveLook.Sparkles;

    /// <summary>
    /// Where the eyes' glow is centred, as shares of the picture — the active
    /// look's eye spot, or a fixed point without one. With a hat that grew the
    /// picture upwards, the point moves down with the rest of the figure.
    /// </summary>
    internal static PointF EyeCentre
    {
        get
        {
            EyeSpot? spot = ThemeStore.ActiveLook.Eyes;
            PointF centre = spot is null
                ? new PointF(0.5F, 0.42F)
                : new PointF(spot.Area.X + (spot.Area.Width / 2F), spot.Area.Y + (spot.Area.Height / 2F));
            float pad = FramesFor(ThemeStore.ActiveLook).TopPad;
            // Same mapping as the hat padding: with a pad of 0.2, a centre at 0.42 moves to 0.2 +
            // 0.42 * 0.8 = 0.536.
            return pad <= 0F ? centre : new PointF(centre.X, pad + (centre.Y * (1F - pad)));
        }
    }

    private static string KeyOf(MascotLook look)
    {
        // An event costume makes its own set of pictures
        EventCostume? costume = EventService.Costume == EventCostume.None ? null : EventService.Costume;
        return costume is null ? look.Key : $"{look.Key}+{costume}";
    }

    internal static float EyeGlowShare =>
        ThemeStore.ActiveLook.Eyes is null
            ? 0.42F
            : 0.18F;

    /// <summary>A theme's own look, or the active one.</summary>
    private static MascotLook LookFor(ThemePack? theme) => theme is null ? ThemeStore.ActiveLook : ThemeStore.LookOf(theme);

    /// <summary>
    /// Called when the theme changes or configuration is reloaded — drops the
    /// scaled copies so the next draw scales them again.
    /// </summary>
    internal static void Refresh()
    {
        lock (Scaled)
        {
            foreach (Bitmap bitmap in Scaled.Values)
            {
                bitmap.Dispose();
            }

            Scaled.Clear();
        }

        MascotAnimator.RefreshAll();
    }

    /// <summary>
    /// A copy of the art scaled to <paramref name="height"/> pixels tall, cached
    /// per look and size. The copy belongs to the cache.
    /// </summary>
    internal static Bitmap? At(int height, int opacity = 100, MascotPose pose = MascotPose.Open, ThemePack? theme = null) =>
        Scale(LookFor(theme), pose == MascotPose.Blink ? Layer.BodyBlink : Layer.Body, height, opacity);

    /// <summary>A look's own picture, whether or not it is the active one.</summary>
    internal static Bitmap? LookAt(MascotLook look, int height, MascotPose pose = MascotPose.Open) =>
        Scale(look, pose == MascotPose.Blink ? Layer.BodyBlink : Layer.Body, height, 100);

    /// <summary>Just the head.</summary>
    internal static Bitmap? HeadAt(int height, MascotPose pose = MascotPose.Open, ThemePack? theme = null) =>
        Scale(LookFor(theme), pose == MascotPose.Blink ? Layer.HeadBlink : Layer.Head, height, 100);

    /// <summary>The eyes alone, at the given opacity.</summary>
    internal static Bitmap? EyesAt(int height, int opacity, ThemePack? theme = null) =>
        Scale(LookFor(theme), Layer.Eyes, height, opacity);

    /// <summary>
    /// The watermark's height — half the window's, clamped and rounded down to
    /// a 20 px step, so it is only scaled again when the step changes.
    /// </summary>
    private static int WatermarkHeight(Control control) =>
        Math.Clamp(control.ClientSize.Height / 2, 160, 300) / 20 * 20;

    /// <summary>Where the watermark sits: the bottom-right corner.</summary>
    private static Point WatermarkOrigin(Control control, Size sprite) =>
        new(control.ClientSize.Width - sprite.Width - 28, control.ClientSize.Height - sprite.Height - 10);

    /// <summary>
    /// The watermark in the corner, drawn only where the page's content leaves
    /// room for it.
    /// </summary>
    internal static void PaintWatermark(Control control, Graphics g, int contentBottom)
    {
        int height = WatermarkHeight(control);
        MascotPose pose = MascotAnimator.Pose;
        Bitmap? figure = At(height, WatermarkOpacity, pose);
        if (figure is null)
        {
            return;
        }

        Point origin = WatermarkOrigin(control, figure.Size);
        // The check runs before the float offset, so the watermark does not flicker on and off as
        // it drifts.
        if (origin.X < 0 || origin.Y < 0 || !HasRoomForWatermark(origin, figure.Height, contentBottom))
        {
            return;
        }

        origin.Y += MascotAnimator.Float(WatermarkFloat);
        g.DrawImageUnscaled(figure, origin);

        if (pose == MascotPose.Blink)
        {
            return;
        }

        // the eyes alone, on top, so they can glow
        int opacity = 22 + (int)(MascotAnimator.Glow * 48);
        if (EyesAt(height, opacity) is { } eyes)
        {
            g.DrawImageUnscaled(eyes, origin);
        }
    }

    /// <summary>Where the watermark is drawn, including the room it floats in.</summary>
    internal static Rectangle WatermarkBounds(Control control, int contentBottom)
    {
        Bitmap? figure = At(WatermarkHeight(control), WatermarkOpacity);
        if (figure is null)
        {
            return Rectangle.Empty;
        }

        Point origin = WatermarkOrigin(control, figure.Size);
        return HasRoomForWatermark(origin, figure.Height, contentBottom)
            ? new Rectangle(origin.X, origin.Y - WatermarkFloat - 1, figure.Width, figure.Height + 2 * WatermarkFloat + 2)
            : Rectangle.Empty;
    }

    private static bool HasRoomForWatermark(Point origin, int spriteHeight, int contentBottom) =>
        contentBottom <= origin.Y + (spriteHeight / 4);

    /// <summary>
    /// The head as an icon of the given size. The caller destroys the handle
    /// and disposes the icon.
    /// </summary>
    internal static Icon? CreateIcon(int size)
    {
        Bitmap? head;
        // The head is read under the lock because the frames build their pictures lazily.
        lock (Sets)
        {
            head = FramesFor(ThemeStore.ActiveLook).Head;
        }

        if (head is null)
        {
            return null;
        }

        try
        {
            using Bitmap scaled = new(size, size, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(scaled))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                double fit = Math.Min((double)size / head.Width, (double)size / head.Height);
                int w = (int)(head.Width * fit);
                int h = (int)(head.Height * fit);
                g.DrawImage(head, (size - w) / 2, (size - h) / 2, w, h);
            }

            // The icon does not own the handle from GetHicon; the caller destroys it, as the
            // summary says.
            return Icon.FromHandle(scaled.GetHicon());
        }
        catch (Exception ex)
        {
            Logger.Error("MascotArt.CreateIcon", ex);
            return null;
        }
    }

    /// <summary>A few softly pulsing gold sparks.</summary>
    /// <remarks>
    /// Four-pointed stars at fixed places in the bounds; the phases differ so
    /// they do not pulse as one.
    /// </remarks>
    internal static void PaintSparkles(Graphics g, Rectangle bounds, double seconds)
    {
        (double X, double Y, double Scale, double Phase)[] spots =
        [
            (0.12, 0.22, 1.0, 0.0),
            (0.88, 0.34, 0.75, 1.9),
            (0.28, 0.8, 0.6, 3.4),
            (0.74, 0.72, 0.9, 4.8),
        ];

        SmoothingMode mode = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        foreach ((double x, double y, double scale, double phase) in spots)
        {
            // The pulse runs from 0 to 1, so alpha runs from 0 to 210; near the trough the star is
            // skipped rather than drawn almost invisible.
            double pulse = 0.5 + (0.5 * Math.Sin((seconds * 2.2) + phase));
            int alpha = (int)(pulse * 210);
            if (alpha < 12)
            {
                continue;
            }

            float cx = bounds.X + (float)(bounds.Width * x);
            float cy = bounds.Y + (float)(bounds.Height * y);
            float arm = (float)(bounds.Width * 0.055 * scale * (0.6 + (pulse * 0.7)));
            using SolidBrush brush = new(Color.FromArgb(alpha, 255, 240, 190));
            using GraphicsPath path = new();
            path.AddPolygon([
                new PointF(cx, cy - arm),
                new PointF(cx + (arm * 0.28F), cy - (arm * 0.28F)),
                new PointF(cx + arm, cy),
                new PointF(cx + (arm * 0.28F), cy + (arm * 0.28F)),
                new PointF(cx, cy + arm),
                new PointF(cx - (arm * 0.28F), cy + (arm * 0.28F)),
                new PointF(cx - arm, cy),
                new PointF(cx - (arm * 0.28F), cy - (arm * 0.28F)),
            ]);
            g.FillPath(brush, path);
        }

        g.SmoothingMode = mode;
    }

    private static Frames FramesFor(MascotLook look)
    {
        string key = KeyOf(look);
        lock (Sets)
        {
            if (Sets.TryGetValue(key, out Frames? frames))
            {
                return frames;
            }

            frames = new Frames();
            Bitmap? full = Load(look, out bool fallback);
            if (full is not null)
            {
                // The stock picture does not match a look's own eye spot or head area, so a
                // fallback picture uses the red-eye test and the default head share instead.
                EyeSpot? spot = fallback ? null : look.Eyes;
                RectangleF? region = fallback ? null : look.Head;

                // The costume's hat is planned here, so the eye spot and the
                // head follow a picture that grew to make room for it
                EventHats.Hat? hat = EventHats.For(EventService.Costume);
                if (hat is not null)
                {
                    // PutOnHat may dispose the bitmap passed in and return a grown one, so only
                    // the returned bitmap is used from here on.
                    full = PutOnHat(frames, full, hat, ref spot, ref region);
                }

                frames.Spot = spot;
                frames.HeadArea = region;
                frames.Tint = look.Tint;
                frames.IsEye = EyeTestFor(frames.Spot, full.Width, full.Height);
                frames.Original = full;

                // Recolor returns a new bitmap, so with a tint Body and Original are separate
                // bitmaps; without one they start as the same bitmap until the clone below.
                Bitmap picture = look.Tint is { } tint ? Recolor(full, tint, frames.IsEye) : full;

                if (frames.Dress is { } dress)
                {
                    // Without a tint, dressing the picture would draw the hat onto Original too,
                    // and then the blink and the eyes-only frames would carry a second hat.
                    if (ReferenceEquals(picture, full))
                    {
                        // The original stays without the hat, so the blink frame
                        // made from it can be dressed on its own
                        picture = full.Clone(new Rectangle(0, 0, full.Width, full.Height), PixelFormat.Format32bppArgb);
                    }
                    dress(picture);
                }

                frames.Body = picture;
            }

            // A look whose picture failed to load is cached too, with empty frames, so it is not
            // loaded again on every draw.
            Sets[key] = frames;
            return frames;
        }
    }

    /// <summary>
    /// Grows the picture upwards where the hat reaches past its top, and sets up
    /// the drawing of the hat — the eye spot and the head area follow the grown
    /// picture.
    /// </summary>
    private static Bitmap PutOnHat(Frames frames, Bitmap original, EventHats.Hat hat, ref EyeSpot? spot, ref RectangleF? head)
    {
        RectangleF headShare = head ?? new RectangleF(0, 0, 1, (float)HeadShare);

        // where the hat goes, in the old picture's own pixels
        RectangleF where = PlaceHat(original, headShare, hat);
        // The two extra pixels keep the hat's top edge off the picture's border after rounding up;
        // a hat at or below the top adds no padding.
        int pad = where.Top < 0 ? (int)Math.Ceiling(-where.Top) + 2 : 0;
        if (pad > 0)
        {
            Bitmap grown = new(original.Width, original.Height + pad, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(grown))
            {
                g.DrawImageUnscaled(original, 0, pad);
            }

            original.Dispose();
            original = grown;
            where.Offset(0, pad);
        }

        // The share is taken of the grown height; with a 100 px picture and 20 px of padding, 20 /
        // 120 ≈ 0.167.
        float share = (float)pad / original.Height;
        frames.TopPad = share;
        if (spot is not null)
        {
            spot = spot with { Area = Grew(spot.Area) };
        }

        // The head area is widened to take in the hat, then held inside the picture, so the
        // cropped head keeps the hat.
        head = RectangleF.Intersect(RectangleF.Union(
            Grew(headShare),
            new RectangleF(
                where.X / original.Width,
                where.Y / original.Height,
                where.Width / original.Width,
                where.Height / original.Height)), new RectangleF(0, 0, 1, 1));

        // The hat's place is captured in the grown picture's pixels, so the drawing only fits
        // bitmaps of the grown size: the body and the blink frame.
        frames.Dress = bitmap =>
        {
            using Graphics g = Graphics.FromImage(bitmap);
            EventHats.Draw(g, hat, where);
        };
        return original;

        // Maps a share of the old picture onto the grown one: with a pad share of 0.2, a Y of 0.5
        // becomes 0.2 + 0.5 * 0.8 = 0.6, and heights shrink by the same 0.8.
        RectangleF Grew(RectangleF area) =>
            new(area.X, share + (area.Y * (1 - share)), area.Width, area.Height * (1 - share));
    }

    /// <summary>Where the hat sits, in the picture's own pixels — sized off the head's width and set on its crown.</summary>
    private static RectangleF PlaceHat(Bitmap sprite, RectangleF headShare, EventHats.Hat hat)
    {
        int w = sprite.Width;
        int h = sprite.Height;
        Rectangle head = Rectangle.Intersect(Rectangle.FromLTRB(
            (int)(headShare.Left * w),
            (int)(headShare.Top * h),
            (int)(headShare.Right * w),
            (int)(headShare.Bottom * h)), new Rectangle(0, 0, w, h));

        int top = head.Top;
        int left = head.Left;
        int right = head.Right;

        EditPixels(sprite, px =>
        {
            // A row counts as the crown once at least a fourteenth of the head's width is opaque,
            // and never less than 3 px.
            int need = Math.Max(head.Width / 14, 3);

            // the crown: the first row of the head with enough of the figure in it
            int crown = -1;
            for (int y = head.Top; y < head.Bottom; y++)
            {
                (int run0, int run1) = RunAt(y);
                if (run0 >= 0 && run1 - run0 + 1 >= need)
                {
                    crown = y;
                    break;
                }
            }

            if (crown >= 0)
            {
                top = crown;
            }

            // then the first row below it that is a third of the head wide
            for (int y = top; y < Math.Min(top + (head.Height * 2 / 5), head.Bottom); y++)
            {
                (int run0, int run1) = RunAt(y);
                if (run0 >= 0 && run1 - run0 + 1 >= head.Width / 3)
                {
                    top = y;
                    break;
                }
            }

            // the head's width is measured where it is widest, in its upper part
            int from = top + (head.Height / 10);
            int to = Math.Min(top + (head.Height / 3), head.Bottom - 1);
            int best = -1;
            for (int y = from; y <= to; y++)
            {
                (int run0, int run1) = RunAt(y);
                if (run0 >= 0 && run1 - run0 > best)
                {
                    best = run1 - run0;
                    left = run0;
                    right = run1 + 1;
                }
            }

            // The first and last opaque pixel of a row inside the head
            (int, int) RunAt(int y)
            {
                int first = -1;
                int last = -1;
                for (int x = head.Left; x < head.Right; x++)
                {
                    // Alpha of 60 or more counts as the figure, so a faint edge or glow does not
                    // set the crown.
                    if (px[(((y * w) + x) * 4) + 3] >= 60)
                    {
                        if (first < 0)
                        {
                            first = x;
                        }

                        last = x;
                    }
                }

                return (first, last);
            }
        });

        // The measured width times the hat's factor is held between 0.6 and 1.35 head widths,
        // after the measure itself is held to 0.45..1 head width.
        float width = Math.Clamp(
            Math.Clamp((float)(right - left), head.Width * 0.45F, (float)head.Width) * hat.Width,
            head.Width * 0.6F,
            head.Width * 1.35F);
        SizeF size = EventHats.SizeOf(hat, width);
        float cell = width / hat.Columns;
        float crownY = top + (head.Height * hat.Sink);
        return new RectangleF(((left + right) / 2F) - (width / 2F), crownY - (cell * hat.BrimRow), size.Width, size.Height);
    }

    private static Bitmap? Load(MascotLook look, out bool fallback)
    {
        fallback = false;

        // The look's own picture, and the stock one where its own is missing
        foreach (string resource in new[] { look.Resource, FallbackResource })
        {
            try
            {
                using Stream? stream = typeof(MascotArt).Assembly.GetManifestResourceStream(resource);
                if (stream is null)
                {
                    continue;
                }

                using Image image = System.Drawing.Image.FromStream(stream);
                // A picture loaded from the fallback resource is marked as such only after it has
                // loaded.
                fallback = resource != look.Resource;
                return new Bitmap(image);
            }
            catch (Exception ex)
            {
                Logger.Error("MascotArt.Load(" + resource + ")", ex);
            }
        }

        return null;
    }

    /// <summary>
    /// The head cut out of the full picture — the look's head area, or the top
    /// of the picture where it names none.
    /// </summary>
    private static Bitmap? CropHead(Bitmap? full, RectangleF? share)
    {
        if (full is null)
        {
            return null;
        }

        RectangleF head = share ?? new RectangleF(0, 0, 1, (float)HeadShare);
        Rectangle inPixels = Rectangle.Intersect(
            Rectangle.FromLTRB(
                (int)Math.Round(head.Left * full.Width),
                (int)Math.Round(head.Top * full.Height),
                (int)Math.Round(head.Right * full.Width),
                (int)Math.Round(head.Bottom * full.Height)),
            new Rectangle(0, 0, full.Width, full.Height));
        if (inPixels.Width <= 0 || inPixels.Height <= 0)
        {
            return null;
        }

        return full.Clone(inPixels, PixelFormat.Format32bppArgb);
    }

    /// <summary>
    /// The widest a picture is drawn relative to its height; a wider picture is
    /// drawn less tall instead. The head layers keep their own shape.
    /// </summary>
    private const double MaxAspect = 0.8;

    /// <param name="opacity">Percent; below 100 the copy is drawn faded.</param>
    private static Bitmap? Scale(MascotLook look, Layer layer, int height, int opacity)
    {
        if (height <= 0)
        {
            return null;
        }

        (string Key, Layer Layer, int Height, int Opacity) entry = (KeyOf(look), layer, height, opacity);

        lock (Scaled)
        {
            if (Scaled.TryGetValue(entry, out Bitmap? cached))
            {
                return cached;
            }
        }

        Frames frames = FramesFor(look);
        Bitmap? source;
        lock (Sets)
        {
            source = layer switch
            {
                Layer.Body => frames.Body,
                Layer.BodyBlink => frames.BodyBlink,
                Layer.Head => frames.Head,
                Layer.HeadBlink => frames.HeadBlink,
                _ => frames.Eyes,
            };
        }

        if (source is null)
        {
            return null;
        }

        // The cache is checked again under the lock because another thread may have scaled the
        // same entry while this one fetched the frames.
        lock (Scaled)
        {
            if (Scaled.TryGetValue(entry, out Bitmap? cached))
            {
                return cached;
            }

            double aspect = (double)source.Width / source.Height;
            // Only the body layers are held to MaxAspect; a picture 1.0 wide per unit of height
            // asked for at 200 px is drawn at 200 * 0.8 / 1.0 = 160 px tall.
            if (layer is not (Layer.Head or Layer.HeadBlink) && aspect > MaxAspect)
            {
                height = Math.Max((int)Math.Round(height * MaxAspect / aspect), 1);
            }

            int scaledWidth = Math.Max((int)Math.Round(source.Width * ((double)height / source.Height)), 1);
            Bitmap image = new(scaledWidth, height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(image))
            {
                // Enlarging keeps the pixel art's hard edges; shrinking is smoothed
                g.InterpolationMode = height >= source.Height ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                using ImageAttributes attributes = new();
                if (opacity < 100)
                {
                    // Only the alpha is scaled; at 14 % opacity each pixel keeps 0.14 of its own
                    // alpha.
                    attributes.SetColorMatrix(new ColorMatrix { Matrix33 = opacity / 100F });
                }

                g.DrawImage(
                    source,
                    new Rectangle(0, 0, scaledWidth, height),
                    0,
                    0,
                    source.Width,
                    source.Height,
                    GraphicsUnit.Pixel,
                    attributes);
            }

            // The copy is owned by the cache and disposed in Refresh; callers must not dispose it.
            Scaled[entry] = image;
            return image;
        }
    }

    /// <summary>
    /// Whether a pixel is part of the eyes, in one picture's convention. Every
    /// edit below works from this, so the eyes are the same pixels in the body,
    /// the blink and the eyes-only frames.
    /// </summary>
    private delegate bool EyeTest(int x, int y, byte b, byte g, byte r, byte a);

    /// <summary>A bright red pixel.</summary>
    private static bool IsRedEye(byte b, byte g, byte r, byte a) =>
        a > 0 && r > 170 && r - b > 80;

    /// <summary>
    /// The eye test for a picture — with an eye spot, the spot's colours inside
    /// its area; without one, bright red anywhere.
    /// </summary>
    private static EyeTest EyeTestFor(EyeSpot? spot, int width, int height)
    {
        if (spot is null)
        {
            return (_, _, b, g, r, a) => IsRedEye(b, g, r, a);
        }

        Rectangle area = Rectangle.FromLTRB(
            (int)Math.Round(spot.Area.Left * width),
            (int)Math.Round(spot.Area.Top * height),
            (int)Math.Round(spot.Area.Right * width),
            (int)Math.Round(spot.Area.Bottom * height));
        return (x, y, b, g, r, a) =>
        {
            // Spot areas are shares of the picture whose size is passed in, so the test only fits
            // the grown picture it was made for.
            if (a == 0 || !area.Contains(x, y))
            {
                return false;
            }

            foreach (Color colour in spot.Colours)
            {
                if (Math.Abs(colour.R - r) + Math.Abs(colour.G - g) + Math.Abs(colour.B - b) <=
                    spot.PaletteMix)
                {
                    return true;
                }
            }

            return false;
        };
    }

    /// <summary>
    /// The closed eyes of a look with an eye spot: every eye pixel is painted in
    /// the lid colour, and a slit one native cell tall is drawn across the middle
    /// of the eyes in the darkest colour found around them.
    /// </summary>
    /// <param name="lid">The lid colour; null takes the commonest light colour around the eyes.</param>
    private static Bitmap CloseEyes(Bitmap source, EyeTest isEye, Color? lid)
    {
        Bitmap picture = source.Clone(new Rectangle(0, 0, source.Width, source.Height), PixelFormat.Format32bppArgb);
        int w = picture.Width;
        int h = picture.Height;

        EditPixels(picture, px =>
        {
            int lx0 = int.MaxValue, ly0 = int.MaxValue, lx1 = -1, ly1 = -1;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = ((y * w) + x) * 4;
                    if (isEye(x, y, px[i], px[i + 1], px[i + 2], px[i + 3]))
                    {
                        lx0 = Math.Min(lx0, x);
                        lx1 = Math.Max(lx1, x);
                        ly0 = Math.Min(ly0, y);
                        ly1 = Math.Max(ly1, y);
                    }
                }
            }

            if (lx1 < 0)
            {
                return;
            }

            Rectangle lens = Rectangle.FromLTRB(lx0, ly0, lx1 + 1, ly1 + 1);
            int cell = NativeCell(px, w, h);

            // The colours in a ring around the eyes: the light ones are counted
            // for the lid, and the darkest is kept for the slit
            Dictionary<int, int> fill = [];
            int darkest = 0;
            int shade = int.MaxValue;
            // The ring reaches two native cells past the eyes, so a larger pixel art samples
            // proportionally further out.
            Rectangle ring = Rectangle.Inflate(lens, cell * 2, cell * 2);
            for (int y = Math.Max(ring.Top, 0); y < Math.Min(ring.Bottom, h); y++)
            {
                for (int x = Math.Max(ring.Left, 0); x < Math.Min(ring.Right, w); x++)
                {
                    int i = ((y * w) + x) * 4;
                    if (lens.Contains(x, y) || px[i + 3] == 0)
                    {
                        continue;
                    }

                    // Colours are packed as B | G << 8 | R << 16 so they match the BGRA byte order
                    // PaintCell writes back; alpha is not part of the key.
                    int colour = px[i] | (px[i + 1] << 8) | (px[i + 2] << 16);

                    int sum = px[i] + px[i + 1] + px[i + 2];
                    if (sum < shade)
                    {
                        shade = sum;
                        darkest = colour;
                    }

                    // Only colours with a channel sum over 150 count toward the lid; the darkest
                    // colour is picked from all opaque ring pixels, light or dark.
                    if (sum > 150)
                    {
                        fill[colour] = fill.GetValueOrDefault(colour) + 1;
                    }
                }
            }

            // Without a lid colour and with no light pixel around the eyes there is nothing to
            // paint them with, so the picture is left as it is.
            if (lid is null && fill.Count == 0)
            {
                return;
            }

            // A given lid colour is packed in the same B, G, R order as the colours read from the
            // ring.
            int lidPacked = lid is { } lidColour
                ? lidColour.B | (lidColour.G << 8) | (lidColour.R << 16)
                : fill.MaxBy(pair => pair.Value).Key;

            // every eye pixel becomes the lid
            for (int y = lens.Top; y < lens.Bottom; y++)
            {
                for (int x = lens.Left; x < lens.Right; x++)
                {
                    int i = ((y * w) + x) * 4;
                    if (isEye(x, y, px[i], px[i + 1], px[i + 2], px[i + 3]))
                    {
                        PaintCell(i, lidPacked);
                    }
                }
            }

            // the shut slit, one cell tall, on the lattice across the middle
            int center = lens.Top + (lens.Height / cell / 2 * cell);
            for (int y = center; y < Math.Min(center + cell, h); y++)
            {
                for (int x = lens.Left; x < lens.Right; x++)
                {
                    int i = ((y * w) + x) * 4;
                    if (px[i + 3] != 0)
                    {
                        PaintCell(i, darkest);
                    }
                }
            }

            return;

            void PaintCell(int i, int colour)
            {
                px[i] = (byte)colour;
                px[i + 1] = (byte)(colour >> 8);
                px[i + 2] = (byte)(colour >> 16);
            }
        });

        return picture;
    }

    /// <summary>
    /// The picture's native pixel size — the shortest run of equal pixels along
    /// every third row, clamped to 1..16.
    /// </summary>
    private static int NativeCell(byte[] px, int w, int h)
    {
        int edge = int.MaxValue;
        for (int y = 0; y < h; y += 3)
        {
            int run = 1;
            for (int x = 1; x <= w; x++)
            {
                // A run ends at each colour change and at the row's end (x == w), so a row of one
                // colour counts as a single run as wide as the picture.
                if (x < w && BitConverter.ToInt32(px, ((y * w) + x) * 4) == BitConverter.ToInt32(px, ((y * w) + x - 1) * 4))
                {
                    run++;
                    continue;
                }

                edge = Math.Min(edge, run);
                run = 1;
            }
        }

        // A picture with no rows to scan keeps edge at int.MaxValue and gets 1; anything else is
        // held to 1..16, so a smooth picture with runs of 1 still gives a cell of 1.
        return edge == int.MaxValue ? 1 : Math.Clamp(edge, 1, 16);
    }

    /// <summary>
    /// The blinking frame of a look without an eye spot: the red eyes are split
    /// into a left and a right eye, their red and its glow are darkened, and a
    /// thin red slit is drawn across the middle of each.
    /// </summary>
    private static Bitmap MakeBlink(Bitmap source, EyeTest isEye)
    {
        Bitmap picture = source.Clone(new Rectangle(0, 0, source.Width, source.Height), PixelFormat.Format32bppArgb);
        int w = picture.Width;
        int h = picture.Height;

        EditPixels(picture, px =>
        {
            List<Rectangle> eyes = [];

            // the bounds of all eye pixels
            (int X0, int Y0, int X1, int Y1)? bounds = null;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = ((y * w) + x) * 4;
                    if (!isEye(x, y, px[i], px[i + 1], px[i + 2], px[i + 3]))
                    {
                        continue;
                    }

                    bounds = bounds is { } found
                        ? (Math.Min(found.X0, x), Math.Min(found.Y0, y), Math.Max(found.X1, x), Math.Max(found.Y1, y))
                        : (x, y, x, y);
                }
            }

            if (bounds is not { } all)
            {
                return;
            }

            // one eye on each side of the middle column
            int middle = (all.X0 + all.X1) / 2;
            // The eyes are split at the middle column of all the eye pixels, so a single eye gives
            // two halves and each gets its own slit.
            foreach ((int from, int to) in new[] { (all.X0, middle), (middle + 1, all.X1) })
            {
                int ex0 = int.MaxValue, ey0 = int.MaxValue, ex1 = -1, ey1 = -1;
                for (int y = all.Y0; y <= all.Y1; y++)
                {
                    for (int x = from; x <= to; x++)
                    {
                        int i = ((y * w) + x) * 4;
                        if (isEye(x, y, px[i], px[i + 1], px[i + 2], px[i + 3]))
                        {
                            ex0 = Math.Min(ex0, x);
                            ex1 = Math.Max(ex1, x);
                            ey0 = Math.Min(ey0, y);
                            ey1 = Math.Max(ey1, y);
                        }
                    }
                }

                if (ex1 >= 0)
                {
                    eyes.Add(Rectangle.FromLTRB(ex0, ey0, ex1 + 1, ey1 + 1));
                }
            }

            // the red and its glow around each eye turn dark
            foreach (Rectangle eye in eyes)
            {
                Rectangle around = Rectangle.Inflate(eye, 6, 6);
                for (int y = Math.Max(around.Top, 0); y < Math.Min(around.Bottom, h); y++)
                {
                    for (int x = Math.Max(around.Left, 0); x < Math.Min(around.Right, w); x++)
                    {
                        int i = ((y * w) + x) * 4;
                        byte b = px[i];
                        byte g = px[i + 1];
                        byte r = px[i + 2];
                        // Halo and bright pixels are darkened in a box 6 px past each eye, where
                        // other reddish parts of the figure go dark as well.
                        bool haloish = r > 60 && r - g > 40;
                        bool bright = r > 150 && g > 120 && r - b > 60;
                        if (px[i + 3] != 0 && (haloish || bright))
                        {
                            px[i] = 20;
                            px[i + 1] = 18;
                            px[i + 2] = 18;
                        }
                    }
                }
            }

            // the closed eyes: a red slit across the middle of each
            foreach (Rectangle e in eyes)
            {
                // The slit is a tenth of the eye's height and never less than 3 px, and it reaches
                // 2 px past the eye on each side.
                int slitHeight = Math.Max(e.Height / 10, 3);
                int slitTop = e.Top + (e.Height / 2) - (slitHeight / 2);
                for (int y = slitTop; y < slitTop + slitHeight && y < h; y++)
                {
                    for (int x = e.Left - 2; x < e.Right + 2; x++)
                    {
                        if (x < 0 || x >= w)
                        {
                            continue;
                        }

                        int i = ((y * w) + x) * 4;
                        if (px[i + 3] != 0)
                        {
                            px[i] = 34;
                            px[i + 1] = 28;
                            px[i + 2] = 214;
                        }
                    }
                }
            }
        });

        return picture;
    }

    /// <summary>
    /// The picture in the look's tint — grey pixels are mapped by brightness
    /// from the shadow over the middle to the highlight colour; the eyes and
    /// coloured pixels keep their own colour.
    /// </summary>
    private static Bitmap Recolor(Bitmap source, MascotTint tint, EyeTest isEye)
    {
        Bitmap picture = source.Clone(new Rectangle(0, 0, source.Width, source.Height), PixelFormat.Format32bppArgb);
        int w = picture.Width;

        EditPixels(picture, px =>
        {
            for (int i = 0; i < px.Length; i += 4)
            {
                byte b = px[i];
                byte g = px[i + 1];
                byte r = px[i + 2];
                byte a = px[i + 3];
                int pixel = i / 4;

                if (a == 0 || isEye(pixel % w, pixel / w, b, g, r, a))
                {
                    continue;
                }

                // only the greys are tinted
                int max = Math.Max(r, Math.Max(g, b));
                int min = Math.Min(r, Math.Min(g, b));
                // Pixels whose channels differ by more than 46 count as coloured and keep their
                // colour.
                if (max - min > 46)
                {
                    continue;
                }

                double brightness = max / 255.0;
                (double Red, double Green, double Blue) picked = brightness < 0.55
                    ? Lerp(tint.Shadow, tint.Middle, brightness / 0.55)
                    : Lerp(tint.Middle, tint.Highlight, (brightness - 0.55) / 0.45);

                px[i] = (byte)Math.Clamp(picked.Blue, 0, 255);
                px[i + 1] = (byte)Math.Clamp(picked.Green, 0, 255);
                px[i + 2] = (byte)Math.Clamp(picked.Red, 0, 255);
            }
        });

        return picture;
    }

    private static (double Red, double Green, double Blue) Lerp(Color from, Color to, double t) =>
        (
            from.R + ((to.R - from.R) * t),
            from.G + ((to.G - from.G) * t),
            from.B + ((to.B - from.B) * t));

    /// <summary>
    /// The eyes alone — every pixel that is not an eye becomes transparent.
    /// </summary>
    private static Bitmap MakeEyesOnly(Bitmap source, EyeTest isEye)
    {
        Bitmap picture = source.Clone(new Rectangle(0, 0, source.Width, source.Height), PixelFormat.Format32bppArgb);
        int w = picture.Width;

        EditPixels(picture, px =>
        {
            for (int i = 0; i < px.Length; i += 4)
            {
                int pixel = i / 4;
                if (!isEye(pixel % w, pixel / w, px[i], px[i + 1], px[i + 2], px[i + 3]))
                {
                    px[i + 3] = 0;
                }
            }
        });

        return picture;
    }

    private static void EditPixels(Bitmap bitmap, Action<byte[]> edit)
    {
        BitmapData data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
        try
        {
            // The buffer is sized from the stride, and every index here is ((y * w) + x) * 4; the
            // two agree only because 32bpp rows carry no padding, so the stride is always w * 4.
            byte[] pixels = new byte[Math.Abs(data.Stride) * bitmap.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            edit(pixels);
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
