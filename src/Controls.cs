/*
 * The window's own controls, painted in Theme's colours: PillButton, the main on/off button;
 * SwitchRow, one option with a caption, a description and an on/off switch; and
 * ModernMenuRenderer, which draws the tray menu. A click raises the control's event; setting a
 * value from code only repaints.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SilentPresenter
{
    /// <summary>알약 모양 주 버튼 — 파랑(켜기), 빨강(끄기), 회색(작업 중).</summary>
    class PillButton : Control
    {
        public bool Grayed;
        public bool Danger;
        public event EventHandler Activated;

        public PillButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            Cursor = Cursors.Hand;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // A grayed button is busy with a change, so the click does nothing.
            if (!Grayed && Activated != null) Activated(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Bg);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Color fill = Grayed ? Theme.Off : Danger ? Theme.Red : Theme.Blue;
            var rect = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = Theme.Round(rect, rect.Height / 2))
            using (var brush = new SolidBrush(fill))
                g.FillPath(brush, path);
            TextRenderer.DrawText(g, Text, Theme.ButtonFont, rect, Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>옵션 한 줄 — 제목·설명과 오른쪽 스위치.</summary>
    class SwitchRow : Control
    {
        bool _checked;
        public string Caption = "";
        public string Description = "";
        /// <summary>Raised only by a user's click, after Checked has flipped.</summary>
        public event EventHandler CheckedChanged;

        public SwitchRow()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Card;
            Cursor = Cursors.Hand;
        }

        public bool Checked
        {
            get { return _checked; }
            set
            {
                if (_checked == value) return;
                _checked = value;
                Invalidate();
            }
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            Checked = !Checked;
            if (CheckedChanged != null) CheckedChanged(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(Theme.Card);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int pad = Theme.S(16);
            TextRenderer.DrawText(g, Caption, Theme.SmallBold, new Point(pad, Theme.S(10)), Theme.TextColor, TextFormatFlags.NoPrefix);
            TextRenderer.DrawText(g, Description, Theme.Small, new Point(pad, Theme.S(31)), Theme.Muted, TextFormatFlags.NoPrefix);

            // At Dpi 1 the track is 40×22 at the right padding, and the knob sits 3 px inside it.
            var track = new Rectangle(Width - pad - Theme.S(40), (Height - Theme.S(22)) / 2, Theme.S(40), Theme.S(22));
            using (GraphicsPath path = Theme.Round(track, track.Height / 2))
            using (var brush = new SolidBrush(_checked ? Theme.Blue : Theme.TrackOff))
                g.FillPath(brush, path);
            int knob = track.Height - Theme.S(6);
            int knobX = _checked ? track.Right - Theme.S(3) - knob : track.X + Theme.S(3);
            using (var brush = new SolidBrush(Color.White))
                g.FillEllipse(brush, knobX, track.Y + Theme.S(3), knob, knob);
        }
    }

    /// <summary>트레이 메뉴 그리기 — 흰 바탕, 옅은 강조, Theme 체크 표시.</summary>
    class ModernMenuRenderer : ToolStripRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            e.Graphics.Clear(Color.White);
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            using (var pen = new Pen(Theme.Line))
                e.Graphics.DrawRectangle(pen, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            if (!e.Item.Selected || !e.Item.Enabled) return;
            var rect = new Rectangle(Theme.S(4), 0, e.Item.Width - Theme.S(8), e.Item.Height);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Theme.Round(rect, Theme.S(6)))
            using (var brush = new SolidBrush(Theme.Soft))
                e.Graphics.FillPath(brush, path);
        }

        protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Theme.DrawCheck(e.Graphics, e.ImageRectangle, Theme.Blue, Math.Max(2f, Theme.S(2)));
        }

        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            e.TextColor = e.Item.Enabled ? Theme.TextColor : Theme.Muted;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            int y = e.Item.Height / 2;
            using (var pen = new Pen(Theme.Line))
                e.Graphics.DrawLine(pen, Theme.S(10), y, e.Item.Width - Theme.S(10), y);
        }
    }
}
