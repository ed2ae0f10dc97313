/*
 * Holds the visual layer: Theme gives colors, fonts, a DPI factor and path-drawing helpers, and
 * Icons loads embedded icon and logo resources or draws a substitute with Theme.FillBell.
 * CardPanel paints a rounded white card, and StatusCard and RowsCard call its OnPaint first before
 * drawing their own content on top. Every offset and size goes through Theme.S, which reads
 * Theme.Dpi at paint time, so a new Dpi value changes all later layouts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace SilentPresenter
{
    // ------------------------------------------------------------------
    // 디자인 시스템 — 색상·글꼴·도형 그리기 도우미와 카드형 패널
    // ------------------------------------------------------------------
    static class Theme
    {
        /// <summary>
        /// A scale factor where 1 means no scaling; only S reads it.
        /// </summary>
        public static float Dpi = 1f;

        public static readonly Color Bg = ColorTranslator.FromHtml("#f6f7f9");
        public static readonly Color Card = Color.White;
        public static readonly Color Line = ColorTranslator.FromHtml("#e4e7ec");
        public static readonly Color TextColor = ColorTranslator.FromHtml("#1c1f24");
        public static readonly Color Muted = ColorTranslator.FromHtml("#667085");
        public static readonly Color Blue = ColorTranslator.FromHtml("#3b6fd9");
        public static readonly Color Red = ColorTranslator.FromHtml("#c0473b");
        public static readonly Color Green = ColorTranslator.FromHtml("#1f9a72");
        public static readonly Color Off = ColorTranslator.FromHtml("#8a94a6");
        public static readonly Color Soft = ColorTranslator.FromHtml("#f0f1f4");
        public static readonly Color TrackOff = ColorTranslator.FromHtml("#d0d5dd");

        /// <summary>
        /// These Font objects are shared by every card and never recreated at paint time.
        /// </summary>
        public static readonly Font H1 = new Font("Malgun Gothic", 18f, FontStyle.Bold);
        public static readonly Font H2 = new Font("Malgun Gothic", 12.5f, FontStyle.Bold);
        public static readonly Font Body = new Font("Malgun Gothic", 9.5f);
        public static readonly Font Small = new Font("Malgun Gothic", 8.5f);
        public static readonly Font SmallBold = new Font("Malgun Gothic", 9f, FontStyle.Bold);
        public static readonly Font Tiny = new Font("Malgun Gothic", 8f);
        public static readonly Font ButtonFont = new Font("Malgun Gothic", 11.5f, FontStyle.Bold);

        /// <summary>DPI 배율을 적용한 픽셀 값.</summary>
        public static int S(int value) { return (int)Math.Round(value * Dpi); }

        /// <summary>
        /// Builds a rectangle whose corners are arcs of the given radius; a radius of 1 or less
        /// gives a plain rectangle.
        /// </summary>
        public static GraphicsPath Round(Rectangle bounds, int radius)
        {
            var path = new GraphicsPath();
            if (radius <= 1)
            {
                path.AddRectangle(bounds);
                return path;
            }
            // Each corner arc is drawn inside a square of side 2×radius.
            int d = radius * 2;
            // Arcs go clockwise (top-left, top-right, bottom-right, bottom-left), and CloseFigure
            // adds the straight edges between them. Example: a badge 26 high with radius 13 gets
            // fully round ends, a pill shape.
            path.AddArc(bounds.X, bounds.Y, d, d, 180f, 90f);
            path.AddArc(bounds.Right - d, bounds.Y, d, d, 270f, 90f);
            path.AddArc(bounds.Right - d, bounds.Bottom - d, d, d, 0f, 90f);
            path.AddArc(bounds.X, bounds.Bottom - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// All measurements are fractions of r, so the bell scales with any rectangle: the body is
        /// 54% wide and 48% high and starts 22% from the top, centred horizontally.
        /// </summary>
        public static void FillBell(Graphics g, RectangleF r, Color color)
        {
            float cx = r.X + r.Width / 2f;
            float bodyW = r.Width * 0.54f;
            float bodyH = r.Height * 0.48f;
            float top = r.Y + r.Height * 0.22f;
            using (var path = new GraphicsPath())
            {
                // Two mirrored cubic curves rise from the bottom-left corner of the body to its
                // top centre and fall again to the bottom-right corner, forming the dome.
                path.AddBezier(cx - bodyW / 2f, top + bodyH, cx - bodyW / 2f, top + bodyH * 0.34f, cx - bodyW * 0.33f, top, cx, top);
                path.AddBezier(cx, top, cx + bodyW * 0.33f, top, cx + bodyW / 2f, top + bodyH * 0.34f, cx + bodyW / 2f, top + bodyH);
                path.CloseFigure();
                using (var brush = new SolidBrush(color)) g.FillPath(brush, path);
            }
            using (var brush = new SolidBrush(color))
            {
                // Three ellipses add, in order, a small knob above the dome, a rim 1.6 times the
                // body width along its base, and a clapper below it.
                g.FillEllipse(brush, cx - r.Width * 0.05f, top - r.Height * 0.08f, r.Width * 0.1f, r.Height * 0.1f);
                g.FillEllipse(brush, cx - bodyW * 0.8f, top + bodyH - r.Height * 0.04f, bodyW * 1.6f, r.Height * 0.09f);
                g.FillEllipse(brush, cx - r.Width * 0.08f, top + bodyH + r.Height * 0.03f, r.Width * 0.16f, r.Height * 0.16f);
            }
        }

        /// <summary>
        /// Draws a two-stroke tick from three points that are fractions of r, with rounded caps and
        /// joins.
        /// </summary>
        public static void DrawCheck(Graphics g, RectangleF r, Color color, float thickness)
        {
            float left = r.X + r.Width * 0.18f;
            float mid = r.X + r.Width * 0.42f;
            float right = r.X + r.Width * 0.84f;
            float top = r.Y + r.Height * 0.28f;
            float bottom = r.Y + r.Height * 0.72f;
            using (var pen = new Pen(color, thickness))
            {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                pen.LineJoin = LineJoin.Round;
                // The stroke starts at the left at 52% of the height, dips to 72% at the mid
                // point, and rises to 28% on the right.
                g.DrawLines(pen, new[]
                {
                    new PointF(left, top + r.Height * 0.24f),
                    new PointF(mid, bottom),
                    new PointF(right, top)
                });
            }
        }
    }

    // ------------------------------------------------------------------
    // 아이콘 — 내장 리소스를 우선 쓰고, 없으면 직접 그린다
    // ------------------------------------------------------------------
    static class Icons
    {
        /// <summary>
        /// Picks the embedded icon by state. A missing resource returns a null stream, and a load
        /// error is logged; both cases end in the drawn substitute.
        /// </summary>
        public static Icon Create(bool active)
        {
            string name = active ? "app-active.ico" : "app-idle.ico";
            try
            {
                using (Stream s = typeof(Icons).Assembly.GetManifestResourceStream(name))
                {
                    if (s != null) return new Icon(s);
                }
            }
            catch (Exception e)
            {
                Log.Write("내장 아이콘 로드 실패(" + name + "): " + e.Message);
            }
            return CreateFallback(active);
        }

        public static Image LoadLogo(bool active)
        {
            string name = active ? "app-logo-active.png" : "app-logo.png";
            try
            {
                using (Stream s = typeof(Icons).Assembly.GetManifestResourceStream(name))
                {
                    if (s != null)
                    {
                        // The image is copied into a new Bitmap, because an image made by
                        // Image.FromStream needs its stream kept open, and this stream is disposed
                        // here.
                        using (Image img = Image.FromStream(s))
                            return new Bitmap(img);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("로고 이미지 로드 실패(" + name + "): " + e.Message);
            }
            // When no logo resource can be loaded, the state icon is converted to a bitmap, and
            // that icon may itself be the drawn substitute.
            using (Icon icon = Create(active))
                return icon.ToBitmap();
        }

        /// <summary>
        /// Draws a 32×32 substitute icon: a filled circle, a white bell and a diagonal slash.
        /// </summary>
        static Icon CreateFallback(bool active)
        {
            int size = 32;
            using (var bmp = new Bitmap(size, size))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    // The active state uses the theme blue; the idle state uses a fixed color.
                    Color fill = active ? Theme.Blue : ColorTranslator.FromHtml("#4F46E5");
                    using (var brush = new SolidBrush(fill))
                        g.FillEllipse(brush, 1, 1, size - 2, size - 2);
                    // The bell is inset 6 px on each side, so it fills a 20×20 area.
                    Theme.FillBell(g, new RectangleF(6f, 6f, size - 12, size - 12), Color.White);
                    using (var pen = new Pen(ColorTranslator.FromHtml("#e8554a"), 3.2f))
                    {
                        pen.StartCap = LineCap.Round;
                        pen.EndCap = LineCap.Round;
                        // The slash runs from bottom-left (7,25) to top-right (25,7).
                        g.DrawLine(pen, 7, 25, 25, 7);
                    }
                }
                // GetHicon creates an unmanaged icon handle that must be freed with DestroyIcon.
                IntPtr hIcon = bmp.GetHicon();
                try
                {
                    // An Icon made by FromHandle does not own the handle, so it is cloned into an
                    // owned copy before the finally block destroys the handle.
                    using (Icon icon = Icon.FromHandle(hIcon))
                        return (Icon)icon.Clone();
                }
                finally
                {
                    Native.DestroyIcon(hIcon);
                }
            }
        }
    }

    // ------------------------------------------------------------------
    // 카드 패널 — 둥근 모서리 흰 카드
    // ------------------------------------------------------------------
    class CardPanel : Panel
    {
        public CardPanel()
        {
            // User painting with double buffering; ResizeRedraw repaints the whole card after a
            // resize so the corners keep their shape.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Clearing to the page color makes the area outside the rounded corners look like the
            // surrounding background.
            e.Graphics.Clear(Theme.Bg);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Width−1 and Height−1 keep the right and bottom border strokes inside the client
            // area.
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = Theme.Round(rect, Theme.S(14)))
            using (var brush = new SolidBrush(Theme.Card))
            using (var pen = new Pen(Theme.Line))
            {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
        }
    }

    /// <summary>현재 상태를 크게 보여 주는 카드 — 아이콘, 제목, 설명, 단축키 배지.</summary>
    class StatusCard : CardPanel
    {
        bool _active;
        /// <summary>
        /// Setting these fields directly does not repaint; SetText does.
        /// </summary>
        public string Headline = "";
        public string Detail = "";

        public bool Active
        {
            get { return _active; }
            set
            {
                // Setting the same value again does nothing, which avoids needless repaints.
                if (_active == value) return;
                _active = value;
                Invalidate();
            }
        }

        public void SetText(string headline, string detail)
        {
            // Repaints only when the headline or the detail text has actually changed.
            if (Headline == headline && Detail == detail) return;
            Headline = headline;
            Detail = detail;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The base class draws the card first, and the content goes on top of it.
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color accent = _active ? Theme.Blue : Theme.Off;
            int pad = Theme.S(18);
            int size = Theme.S(46);
            var circle = new Rectangle(pad, (Height - size) / 2, size, size);
            // The active state uses a slightly stronger tint (alpha 28 instead of 18) of the
            // accent color behind the icon.
            using (var brush = new SolidBrush(Color.FromArgb(_active ? 28 : 18, accent)))
                g.FillEllipse(brush, circle);

            // At Dpi 1 the circle is 46 px, so the glyph area is 22 wide and 24 high, offset 12
            // and 11 px into the circle.
            var glyph = new Rectangle(circle.X + Theme.S(12), circle.Y + Theme.S(11), size - Theme.S(24), size - Theme.S(22));
            // The line thickness never goes below 2 px, even when the scaled value is smaller.
            if (_active) Theme.DrawCheck(g, glyph, accent, Math.Max(2f, Theme.S(2)));
            else Theme.FillBell(g, glyph, accent);

            // At Dpi 1 the text starts at 18 + 46 + 14 = 78 px.
            int textX = circle.Right + Theme.S(14);
            int badgeW = Theme.S(84);
            TextRenderer.DrawText(g, Headline, Theme.H2, new Point(textX, Theme.S(22)), Theme.TextColor, TextFormatFlags.NoPrefix);

            // The detail text fills the space left of the badge. Example: at Dpi 1 a 400 px wide
            // card gives 400 − 78 − 18 − 84 − 10 = 210 px, and the width never drops below 80 px.
            var detailRect = new Rectangle(textX, Theme.S(47),
                Math.Max(Theme.S(80), Width - textX - pad - badgeW - Theme.S(10)), Theme.S(38));
            TextRenderer.DrawText(g, Detail, Theme.Small, detailRect, Theme.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

            // At Dpi 1 the badge starts at Width − 88, is 70 px wide and 26 px high, and its right
            // edge lines up with the right padding.
            var badge = new Rectangle(Width - pad - badgeW + Theme.S(14), Theme.S(24), badgeW - Theme.S(14), Theme.S(26));
            // A radius of half the height gives the badge fully rounded ends.
            using (GraphicsPath path = Theme.Round(badge, badge.Height / 2))
            using (var brush = new SolidBrush(Theme.Soft))
            using (var pen = new Pen(Theme.Line))
            {
                g.FillPath(brush, path);
                g.DrawPath(pen, path);
            }
            TextRenderer.DrawText(g, "Ctrl+Alt+P", Theme.Tiny, badge, Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }
    }

    /// <summary>항목·값 행 목록 카드.</summary>
    class RowsCard : CardPanel
    {
        public string Heading = "적용 상태";
        public readonly List<Row> Rows = new List<Row>();

        /// <summary>
        /// One row: a label on the left, a value on the right, and Highlight turns both the dot and
        /// the value blue.
        /// </summary>
        internal sealed class Row
        {
            public string Label;
            public string Value;
            public bool Highlight;
        }

        /// <summary>
        /// The given rows are copied into the card's own list, and passing null clears the card.
        /// </summary>
        public void SetRows(List<Row> rows)
        {
            Rows.Clear();
            if (rows != null) Rows.AddRange(rows);
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int pad = Theme.S(18);
            TextRenderer.DrawText(g, Heading, Theme.SmallBold, new Point(pad, Theme.S(13)), Theme.TextColor, TextFormatFlags.NoPrefix);

            // At Dpi 1 the rows start 40 px from the top, each 24 px high, with the dot placed 8
            // px down inside its row.
            int y = Theme.S(40);
            int rowH = Theme.S(24);
            foreach (Row row in Rows)
            {
                Color dot = row.Highlight ? Theme.Blue : Theme.TrackOff;
                using (var brush = new SolidBrush(dot))
                    g.FillEllipse(brush, pad, y + Theme.S(8), Theme.S(7), Theme.S(7));
                TextRenderer.DrawText(g, row.Label, Theme.Small, new Point(pad + Theme.S(14), y), Theme.Muted, TextFormatFlags.NoPrefix);
                // The value rectangle spans the full inner width of the card and is drawn
                // right-aligned, on the same line as the label.
                var valueRect = new Rectangle(pad, y, Width - pad * 2, rowH);
                TextRenderer.DrawText(g, row.Value, Theme.Small, valueRect, row.Highlight ? Theme.Blue : Theme.Muted,
                    TextFormatFlags.NoPrefix | TextFormatFlags.Right);
                y += rowH;
            }
        }
    }
}
