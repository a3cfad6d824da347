/*
 * Paints each setup page from a View. Paint draws either a splash (mark, wordmark, status line,
 * progress bar and step) or a page (header, eyebrow, wrapped heading, body cut to three lines).
 * Every coordinate is a unit in a 500 by 320 space multiplied by the scale s. Paint does not draw
 * buttons: callers place them with ButtonRects, LinkRect and CloseRect, then draw each one with
 * PaintButton, passing in its hover, press and focus state. State holds the animated values, which
 * the caller advances and Paint only reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;

namespace SolvaRo.Setup.Ui
{
    /// <summary>One dialog button.</summary>
    internal sealed class ButtonSpec
    {
        /// <summary>
        /// Text is upper-cased both when it is measured and when it is drawn, so widths match what
        /// appears on screen.
        /// </summary>
        public ButtonSpec(string text, ButtonStyle style, Action click, bool isDefault = false)
        {
            Text = text;
            Style = style;
            Click = click;
            Default = isDefault;
        }

        public string Text { get; }
        public ButtonStyle Style { get; }
        public Action Click { get; }
        public bool Default { get; }
    }

    /// <summary>What one page of the setup shows, and what it currently does.</summary>
    internal sealed class View
    {
        /// <summary>Progress instead of a page.</summary>
        public bool Splash;
        /// <summary>The splash's status line above its progress bar.</summary>
        public string Status;
        /// <summary>
        /// The job the splash reports on. Version is drawn at the bottom right of the splash when
        /// it is not empty.
        /// </summary>
        public Job Job;
        public string Version;

        public string Eyebrow;          // folded to caps when drawn
        /// <summary>
        /// Colours the small dot before the eyebrow. The dot is drawn only when Eyebrow is not
        /// empty.
        /// </summary>
        public Color Dot = Theme.Amber;
        public string Heading;          // display font, folded to caps when drawn
        public string Body;
        public ButtonSpec Link;
        /// <summary>
        /// Created here so that object initializers can fill it with the collection syntax "Buttons
        /// = { ... }".
        /// </summary>
        public List<ButtonSpec> Buttons = new List<ButtonSpec>();

        public bool Closable = true;
    }

    /// <summary>
    /// Paints every page of the setup, top down, in one place, at the scale it is given.
    /// </summary>
    internal static class Scene
    {
        /// <summary>
        /// Design units. At scale 1.5 the scene measures 750 by 480.
        /// </summary>
        public const int Width  = 500;
        public const int Height = 320;

        /// <summary>
        /// Applied on both sides, which leaves 428 units for text on a page.
        /// </summary>
        private const float Margin = 36;

        public const float RingRoom = 4;

        /// <summary>Draw the page at scale <paramref name="s"/>, everything animated read from <paramref name="st"/>.</summary>
        public static void Paint(Graphics g, float s, View v, State st)
        {
            // A null view draws nothing.
            if (v == null) return;

            if (v.Splash) { PaintSplash(g, s, v, st); return; }
            PaintPage(g, s, v, st);
        }

        // ---------------------------------------------------------------- the splash

        /// <summary>Mark, wordmark and a status line with its bar.</summary>
        private static void PaintSplash(Graphics g, float s, View v, State st)
        {
            // With Intro at 1, depth is 1, the mark is 60 units wide and sits at y 64. With Intro
            // at 0 it is 56.4 units wide, 6 units lower and invisible.
            float depth = Ease(st.Intro);

            const float MarkSide = 60;
            float side = MarkSide * s * (0.94f + 0.06f * depth);
            // The offset keeps the shrinking mark centred inside its 60-unit slot.
            RectangleF mark = new RectangleF((Width * s - side) / 2, (64 + (1 - depth) * 6) * s + (MarkSide * s - side) / 2, side, side);
            Theme.DrawMark(g, mark, st.Alpha * depth);

            const float WordmarkSize = 19;
            // The wordmark fades in over the last three quarters of Intro. At Intro 0.625 the
            // ratio is 0.5, which eases to 0.875.
            float wordmarkAlpha = st.Alpha * Ease(Math.Max(0, (st.Intro - 0.25f) / 0.75f));
            using (Font display = Theme.Display(WordmarkSize * s))
            {
                float w = Theme.WordmarkWidth(g, display);
                Theme.DrawWordmark(g, display, (Width * s - w) / 2, 160 * s, wordmarkAlpha);
            }

            // Without a status, the splash shows only the mark and the wordmark.
            if (v.Status == null) return;

            // The status line and the bar sharing one area.
            float barA = st.Alpha * st.Bar;
            // Gives a bar from 48 to 452 units, 404 wide.
            float left = Margin * s + 12 * s, right = 452 * s;

            using (Font status = Theme.Body(13.5f * s))
                Theme.DrawText(g, v.Status, status, Theme.Fade(Theme.Text, barA), left, 238 * s, 0);

            using (Font pct = Theme.Mono(11 * s))
            {
                // The tiny epsilon lets a product such as 28.9999 from floating rounding still
                // read 29%. The Min caps the label at 100%.
                string text = string.Format("{0}%", (int)Math.Floor(Math.Min(1, st.Progress) * 100 + 1e-6));
                float w = Theme.MeasureText(g, text, pct, 0);
                Theme.DrawText(g, text, pct, Theme.Fade(Theme.Muted, barA), right - w, 238 * s);
            }

            RectangleF track = new RectangleF(left, 250 * s, right - left, 4 * s);
            Theme.FillRounded(g, Theme.Fade(Theme.Line, barA), track, 2 * s);
            // Progress is clamped to 0..1 for the fill, even though the label only caps it at the
            // top.
            float fill = (float)(track.Width * Math.Max(0, Math.Min(1, st.Progress)));
            // The fill is drawn only once it exceeds half a pixel, and never narrower than 4 units
            // so that its 2-unit round ends fit. At s 1 and progress 0.005 the fill is 2.02, drawn
            // 4 wide.
            if (fill > 0.5f) Theme.FillRounded(g, Theme.Fade(Theme.Amber, barA), new RectangleF(track.X, track.Y, Math.Max(fill, 4 * s), track.Height), 2 * s);

            // The step beside the package's version.
            using (Font step = Theme.Mono(10 * s))
            {
                // A null Step draws as empty text. The step is spaced at 0.14 of the font size.
                Theme.DrawText(g, (st.Step ?? "").ToUpperInvariant(), step, Theme.Fade(Theme.Dim, barA), left, 276 * s, 0.14f * step.Size);
                if (!string.IsNullOrEmpty(v.Version))
                {
                    float w = Theme.MeasureText(g, v.Version, step, 0);
                    Theme.DrawText(g, v.Version, step, Theme.Fade(Theme.Dim, barA), right - w, 276 * s);
                }
            }
        }

        // ---------------------------------------------------------------- the pages

        private static void PaintPage(Graphics g, float s, View v, State st)
        {
            float a = st.Alpha;

            // Header: the mark and the wordmark, top left
            Theme.DrawMark(g, new RectangleF(Margin * s, 28 * s, 26 * s, 26 * s), a);
            // Adding half the cap height puts the wordmark's capitals on the vertical centre of
            // the 26-unit mark.
            using (Font display = Theme.Display(14 * s))
                Theme.DrawWordmark(g, display, Margin * s + 36 * s, 28 * s + 26 * s / 2 + Theme.CapHeight(display) / 2, a);

            float width = (Width - 2 * Margin) * s;
            // y is the baseline cursor. Each block that follows draws at y and then moves it down.
            float y = 116 * s;

            // Eyebrow
            if (!string.IsNullOrEmpty(v.Eyebrow))
            {
                using (Font eye = Theme.Mono(11 * s))
                {
                    float cap = Theme.CapHeight(eye);
                    // A 6-unit dot, centred on the middle of the eyebrow's capitals.
                    Theme.FillRounded(g, Theme.Fade(v.Dot, a), new RectangleF(Margin * s, y - cap / 2 - 3 * s, 6 * s, 6 * s), 3 * s);
                    Theme.DrawText(g, v.Eyebrow.ToUpperInvariant(), eye, Theme.Fade(Theme.Muted, a), Margin * s + 15 * s, y, 0.16f * eye.Size);
                }
                // Without an eyebrow the heading starts at 116 instead of 154.
                y += 38 * s;
            }

            // Heading: display face, tracked, wrapped
            using (Font heading = Theme.Display(26 * s))
            {
                // A null heading wraps as empty text. Each line is drawn 1 unit left of the margin
                // and is 26 units tall.
                foreach (string line in Theme.Wrap(g, (v.Heading ?? "").ToUpperInvariant(), heading, width, -0.02f * heading.Size))
                {
                    Theme.DrawText(g, line, heading, Theme.Fade(Theme.Text, a), Margin * s - 1 * s, y, -0.02f * heading.Size);
                    y += 26 * s;
                }
            }

            y += 7 * s;

            // Body: 3 lines, ending "…" when it runs past them
            using (Font body = Theme.Body(14 * s))
            {
                // Past three lines, whole words are dropped from the end of the third line until
                // it fits with "…", or only one word is left. Trailing punctuation is then trimmed
                // before the ellipsis is added.
                List<string> lines = Theme.Wrap(g, v.Body, body, width, 0);
                if (lines.Count > 3)
                {
                    lines = lines.Take(3).ToList();
                    string last = lines[2];
                    while (last.Contains(" ") && Theme.MeasureText(g, last + "…", body, 0) > width)
                        last = last.Substring(0, last.LastIndexOf(' '));
                    lines[2] = last.TrimEnd('.', ',', ';', ':') + "…";
                }
                foreach (string line in lines)
                {
                    Theme.DrawText(g, line, body, Theme.Fade(Theme.Muted, a), Margin * s, y);
                    // Body lines are 21.5 units apart.
                    y += 21.5f * s;
                }
            }
        }

        // ---------------------------------------------------------------- the buttons

        /// <summary>Where the pill buttons sit, against the right margin.</summary>
        public static List<RectangleF> ButtonRects(Graphics g, float s, View v)
        {
            var rects = new List<RectangleF>();

            const float H = 38;
            // Buttons are 38 units tall and end at y 290, so their top is at 252. Their right edge
            // is at 464.
            float top = 290 * s - H * s, right = (Width - Margin) * s;
            var widths = v.Buttons.Select(b => ButtonWidth(g, s, b)).ToList();
            // Starts x so that the widths plus 8-unit gaps end exactly at the right margin. Widths
            // 100 and 120 at s 1 give x 236, with rects at 236 to 336 and 344 to 464.
            float x = right - widths.Sum() - 8 * s * Math.Max(0, widths.Count - 1);
            foreach (float w in widths) { rects.Add(new RectangleF(x, top, w, H * s)); x += w + 8 * s; }

            return rects;
        }

        /// <summary>Where the standalone link in the actions row sits: left margin, the buttons' height.</summary>
        public static RectangleF LinkRect(Graphics g, float s, View v)
        {
            float h = 38 * s, top = 290 * s - h;
            // Moved 8 units left, which cancels the link's 8-unit padding so its text starts on
            // the margin. v.Link must not be null, since ButtonWidth reads its Text.
            return new RectangleF(Margin * s - 8 * s, top, ButtonWidth(g, s, v.Link), h);
        }

        // The close box, top right.
        public static RectangleF CloseRect(float s) { return new RectangleF(448 * s, 18 * s, 34 * s, 34 * s); }

        private static float ButtonWidth(Graphics g, float s, ButtonSpec b)
        {
            using (Font f = Theme.MonoSemi(11 * s))
            {
                float text = Theme.MeasureText(g, b.Text.ToUpperInvariant(), f, 0.09f * f.Size);
                // Links get 8 units of padding on each side and no minimum. Other styles get 16 on
                // each side and at least 92 units, so text 40 units wide gives 72, raised to 92.
                float width = text + (b.Style == ButtonStyle.Link ? 16 : 32) * s;
                return b.Style == ButtonStyle.Link ? width : Math.Max(width, 92 * s);
            }
        }

        public static void PaintButton(Graphics g, float s, RectangleF box, ButtonSpec b, bool hover, bool pressed, bool focus, bool enabled, float alpha)
        {
            // Disabled buttons draw at 45 percent of the given alpha.
            float a = alpha * (enabled ? 1 : 0.45f);

            // RectangleF is a struct, so pushing the pressed button down 1 unit leaves the
            // caller's rect unchanged.
            if (pressed) box.Offset(0, 1 * s);

            const float Radius = 10;
            Color fg;
            switch (b.Style)
            {
                case ButtonStyle.Primary:
                    Theme.FillRounded(g, Theme.Fade(hover ? Theme.AmberHover : Theme.Amber, a), box, Radius * s);
                    fg = Theme.AmberInk;
                    break;
                case ButtonStyle.Danger:
                    // A red tint blended over the window colour at 8 percent, or 14 on hover, with
                    // a 32 percent red border.
                    Theme.FillRounded(g, Theme.Fade(Theme.Over(Theme.Red, hover ? 0.14f : 0.08f, Theme.Window), a), box, Radius * s);
                    using (GraphicsPath p = Theme.Rounded(box, Radius * s))
                    using (Pen pen = new Pen(Theme.Fade(Theme.Over(Theme.Red, 0.32f, Theme.Window), a), 1 * s)) g.DrawPath(pen, p);
                    fg = Theme.Red;
                    break;
                case ButtonStyle.Outline:
                    Theme.FillRounded(g, Theme.Fade(hover ? Theme.Hex(0x1D1D22) : Theme.Panel2, a), box, Radius * s);
                    using (GraphicsPath p = Theme.Rounded(box, Radius * s))
                    using (Pen pen = new Pen(Theme.Fade(hover ? Theme.Line2 : Theme.Line, a), 1 * s)) g.DrawPath(pen, p);
                    fg = Theme.Text;
                    break;
                // The close box draws an X with 5.5-unit arms instead of text. It returns early
                // with its own 8-unit focus ring.
                case ButtonStyle.Close:
                    if (hover) Theme.FillRounded(g, Theme.Fade(Theme.Raised, a), box, 8 * s);
                    using (Pen p = new Pen(Theme.Fade(hover ? Theme.Text : Theme.Muted, a), 1.5f * s) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    {
                        float k = 5.5f * s, cx = box.X + box.Width / 2, cy = box.Y + box.Height / 2;
                        g.DrawLine(p, cx - k, cy - k, cx + k, cy + k);
                        g.DrawLine(p, cx - k, cy + k, cx + k, cy - k);
                    }
                    if (focus) FocusRing(g, s, box, 8 * s, a);
                    return;
                // Link style draws no background, only amber text.
                default:
                    fg = hover ? Theme.AmberHover : Theme.Amber;
                    break;
            }

            using (Font f = Theme.MonoSemi(11 * s))
            {
                string text = b.Text.ToUpperInvariant();
                float spacing = 0.09f * f.Size;
                float w = Theme.MeasureText(g, text, f, spacing);
                // Half the cap height below the box centre centres the capitals vertically.
                float baseline = box.Y + box.Height / 2 + Theme.CapHeight(f) / 2;
                Theme.DrawText(g, text, f, Theme.Fade(fg, a), box.X + (box.Width - w) / 2, baseline, spacing);

                // Links are underlined only on hover, 3 units under the baseline and as wide as
                // the text.
                if (b.Style == ButtonStyle.Link && hover)
                    using (Pen p = new Pen(Theme.Fade(fg, a), 1 * s))
                        g.DrawLine(p, box.X + (box.Width - w) / 2, baseline + 3 * s, box.X + (box.Width + w) / 2, baseline + 3 * s);
            }

            if (focus) FocusRing(g, s, box, Radius * s, a);
        }

        private static void FocusRing(Graphics g, float s, RectangleF box, float radius, float a)
        {
            // The ring sits 3 units outside the box, and its radius grows by the same 3 so the
            // corners stay parallel.
            using (GraphicsPath p = Theme.Rounded(RectangleF.Inflate(box, 3 * s, 3 * s), radius + 3 * s))
            using (Pen pen = new Pen(Theme.Fade(Theme.Amber, a), 2 * s)) g.DrawPath(pen, p);
        }

        // ---------------------------------------------------------------- the current state

        /// <summary>Everything <see cref="Paint"/> animates, kept by whoever calls it, advanced with the clock.</summary>
        public sealed class State
        {
            /// <summary>
            /// Progress is clamped when it is drawn, so values outside 0..1 are allowed here.
            /// </summary>
            public double Progress;
            public float Alpha = 1;
            /// <summary>
            /// Intro and Bar start at 1, so a fresh State draws everything fully shown.
            /// </summary>
            public float Intro = 1;   // the splash arriving
            public float Bar = 1;     // the progress and its label
            public string Step = "";
        }

        /// Cubic ease-out.
        public static float Ease(float t)
        {
            // The input is clamped first. An input of 0.5 gives 1 − 0.125 = 0.875.
            t = Theme.Clamp01(t);
            return 1 - (float)Math.Pow(1 - t, 3);
        }
    }
}
