/*
 * Skinned WinForms controls for the app's shell and its diagnostics page, all reading the static
 * Theme state: constructors pick sizes, colours and control styles once from Theme.Custom and
 * Theme.Kind, while paint overrides branch on Theme.Kind on every repaint and draw through the
 * Draw helpers. When Theme.Custom is false most controls fall back to stock WinForms rendering
 * with flat colours. DiagPage builds its layout from Theme factory helpers and hands slow work to
 * MainForm.RunBusy as a pair of delegates, a background action and a completion. The completion
 * then rebuilds the result list, and each fix button it adds reruns the whole check when the fix
 * finishes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using ZapretGui.Win;

namespace ZapretGui.UI {
    /// <summary>Пункт навигации боковой панели.</summary>
    internal sealed class NavButton : SkinButton {
        /// <summary>
        /// Raw caption without the three-space indent that Text gets, so the Matrix style can build
        /// its own prefix from it.
        /// </summary>
        private readonly string title;
        /// <summary>
        /// Both flags are read only by OnPaint; hover is kept up to date by the mouse enter and
        /// leave overrides.
        /// </summary>
        private bool active;
        private bool hover;

        public NavButton(string text) {
            title = text;
            // Leading spaces give the stock renderer a left inset; custom painting instead offsets
            // the text rectangle by 8 px.
            Text = "   " + text;
            TextAlign = ContentAlignment.MiddleLeft;
            FlatStyle = FlatStyle.Flat;
            Width = 200;
            Height = 40;
            Margin = new Padding(0);
            Cursor = Cursors.Hand;
            FlatAppearance.BorderSize = 0;
            // Custom themes shrink the button and add a margin so the footprint stays the same:
            // 184 + 8 + 8 = 200 wide and 36 + 2 + 2 = 40 tall, matching the stock 200x40.
            if (Theme.Custom) {
                SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                BackColor = Color.Transparent;
                FlatAppearance.MouseOverBackColor = Color.Transparent; // ховер рисуем сами, без серого FlatStyle
                FlatAppearance.MouseDownBackColor = Color.Transparent;
                Margin = new Padding(8, 2, 8, 2);
                Width = 184;
                Height = 36;
            } else {
                // On stock themes the flat button paints its own hover in the active sidebar
                // colour.
                FlatAppearance.MouseOverBackColor = Theme.SidebarActive;
            }
            // Goes through the setter, so the inactive colours and font are applied at
            // construction.
            Active = false;
        }

        public bool Active {
            get { return active; }
            set {
                active = value;
                // Classic uses black text on the active item and every other kind uses white;
                // inactive items use SidebarText.
                ForeColor = active ? (Theme.Kind == Kind.Classic ? Color.Black : Color.White) : Theme.SidebarText;
                Font = active ? Theme.Bold : Theme.Base;
                // Custom themes keep a transparent background here; their highlight is drawn in
                // OnPaint from the active flag.
                if (!Theme.Custom) BackColor = active ? Theme.SidebarActive : Theme.Sidebar;
                // Needed so custom painting picks up the new state; the stock path would otherwise
                // only see the colour change.
                Invalidate();
            }
        }

        /// <summary>
        /// Each change of hover state repaints so the custom highlight appears or disappears.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e) {
            // Stock themes use the ordinary button painting and none of the code below.
            if (!Theme.Custom) { base.OnPaint(e); return; }
            Graphics g = e.Graphics;
            // Drawn first so everything after this paints over the parent's background.
            PaintParentBackground(g);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // One-pixel inset for fills; on a 184x36 button this gives (1, 1, 181, 33).
            RectangleF r = new RectangleF(1, 1, Width - 3, Height - 3);
            var fl = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
            // All kinds draw their final text inside this rectangle, starting 8 px from the left
            // edge.
            var tr = new Rectangle(8, 0, Width - 8, Height);
            string txt = Text;
            Color fg = ForeColor;
            switch (Theme.Kind) {
                case Kind.Gloss:
                    // A radius of half the height gives fully round ends; with r.Height 33 the
                    // radius is 16.5.
                    if (active) Draw.Gloss(g, r, Theme.SidebarActive, r.Height / 2, false, false);
                    else if (hover) {
                        using (var p = Draw.Rounded(r, r.Height / 2))
                        using (var b = new SolidBrush(Draw.Alpha(Color.White, 50)))
                            g.FillPath(b, p);
                    }
                    // Dark translucent copy of the text, placed one pixel right and down from the
                    // final text drawn at the end, so it reads as a shadow.
                    TextRenderer.DrawText(g, txt, Font, new Rectangle(9, 1, Width - 8, Height), Color.FromArgb(80, 0, 0, 40), fl);
                    break;
                case Kind.Matrix:
                    // Both prefixes are three characters wide, so the caption does not shift when
                    // an item becomes active.
                    txt = (active ? " > " : "   ") + title;
                    if (active) {
                        using (var b = new SolidBrush(Theme.SidebarActive)) g.FillRectangle(b, 0, 0, Width, Height);
                        // The active row is filled solid, so its text switches to black for
                        // contrast.
                        fg = Color.Black;
                    } else if (hover) using (var b = new SolidBrush(Color.FromArgb(0, 50, 15))) g.FillRectangle(b, 0, 0, Width, Height);
                    break;
                case Kind.Classic:
                    if (active) {
                        using (var b = new SolidBrush(Theme.SidebarActive)) g.FillRectangle(b, 0, 0, Width, Height);
                        // Bevel is drawn over the fill so the active item looks set apart from the
                        // rest.
                        Draw.Bevel(g, new Rectangle(0, 0, Width, Height), true, true);
                    } else if (hover) {
                        // Hover shows a dotted outline instead of a fill.
                        using (var dot = new Pen(Draw.Alpha(Color.White, 160), 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                            g.DrawRectangle(dot, 1, 1, Width - 3, Height - 3);
                    }
                    break;
                case Kind.Neon:
                    // A 4 px inset leaves room around the path for the border glow; on 184x36 this
                    // is (4, 4, 175, 27) with corner radius 8.
                    using (var p = Draw.Rounded(new RectangleF(4, 4, Width - 9, Height - 9), 8)) {
                        if (active) {
                            using (var b = new SolidBrush(Draw.Alpha(Theme.SidebarActive, 45))) g.FillPath(b, p);
                            Draw.NeonBorder(g, p, Theme.SidebarActive, 1);
                            // Active text is a blend of the highlight colour and white, so it
                            // stays readable on top of the tinted fill.
                            fg = Draw.Mix(Theme.SidebarActive, Color.White, 0.6f);
                        } else if (hover) using (var b = new SolidBrush(Draw.Alpha(Color.White, 25))) g.FillPath(b, p);
                    }
                    break;
            }
            // Shared final step for every kind, using the text and colour the switch may have
            // changed.
            TextRenderer.DrawText(g, txt, Font, tr, fg, fl);
        }
    }

    /// <summary>
    /// Контейнер карточек/строк настроек. На рисуемых темах фон прозрачный,
    /// а карточку (рамку, градиент, блик) рисует OnPaintBackground.
    /// </summary>
    internal sealed class CardPanel : FlowLayoutPanel {
        public CardPanel() {
            // Set on both paths; the custom card painting relies on it to avoid flicker.
            DoubleBuffered = true;
            if (Theme.Custom) {
                // ResizeRedraw is needed because every card shape is computed from the full Width
                // and Height.
                SetStyle(ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
                BackColor = Color.Transparent;
            } else {
                BackColor = Theme.CardBack;
            }
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            // Base painting runs first; with a transparent BackColor the parent shows through, and
            // the card is then drawn on top of it.
            base.OnPaintBackground(e);
            Graphics g = e.Graphics;
            switch (Theme.Kind) {
                // Flat draws only a one-pixel border around the background from base painting.
                case Kind.Flat:
                    using (var p = new Pen(Theme.Border))
                        g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
                    break;
                case Kind.Gloss: {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // Inset leaves room for the shadow offset by (2, 3): the card ends at Width-3
                    // and Height-4, and the shadow ends at Width-1 and Height-1.
                    var r = new RectangleF(1, 1, Width - 4, Height - 5);
                    using (var shadow = Draw.Rounded(new RectangleF(r.X + 2, r.Y + 3, r.Width, r.Height), 14))
                    using (var sb = new SolidBrush(Color.FromArgb(40, 20, 60, 120)))
                        g.FillPath(sb, shadow);
                    // Order matters: gradient body, then shine, then border, each painted over the
                    // previous one.
                    using (var p = Draw.Rounded(r, 14)) {
                        using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(r, Draw.Alpha(Theme.CardBack, 245), Draw.Alpha(Theme.CardEnd, 240), 90))
                            g.FillPath(b, p);
                        // блик — мягкий полупрозрачный овал, без резкой границы
                        var shine = new RectangleF(r.X + 3, r.Y + 2, r.Width - 6, Math.Min(26, r.Height / 3));
                        // The brush rectangle is one pixel taller on each side than the shine, so
                        // the path's edge rows fall inside the gradient and not on its wrap
                        // boundary.
                        using (var clip = Draw.Rounded(shine, 11))
                        using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(
                            new RectangleF(shine.X, shine.Y - 1, shine.Width, shine.Height + 2),
                            Draw.Alpha(Color.White, 200), Draw.Alpha(Color.White, 0), 90))
                            g.FillPath(b, clip);
                        // The border is drawn last so the fill and shine do not cover it.
                        using (var pen = new Pen(Theme.Border, 1.5f)) g.DrawPath(pen, p);
                    }
                    break;
                }
                case Kind.Matrix:
                    // Matrix cards are near-opaque fills, so the background behind them is only
                    // faintly visible.
                    using (var b = new SolidBrush(Draw.Alpha(Theme.CardBack, 235))) g.FillRectangle(b, 0, 0, Width, Height);
                    using (var p = new Pen(Draw.Alpha(Theme.Border, 120))) g.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
                    using (var p = new Pen(Theme.Accent, 2)) {
                        // s is the length of each corner bracket arm; w and h are the last pixel
                        // column and row.
                        int s = 12, w = Width - 1, h = Height - 1;
                        // Each call draws one L-shaped corner, going around top-left, top-right,
                        // bottom-left, bottom-right.
                        g.DrawLines(p, new[] { new Point(0, s), new Point(0, 0), new Point(s, 0) });
                        g.DrawLines(p, new[] { new Point(w - s, 0), new Point(w, 0), new Point(w, s) });
                        g.DrawLines(p, new[] { new Point(0, h - s), new Point(0, h), new Point(s, h) });
                        g.DrawLines(p, new[] { new Point(w - s, h), new Point(w, h), new Point(w, h - s) });
                    }
                    break;
                case Kind.Classic:
                    using (var b = new SolidBrush(Theme.CardBack)) g.FillRectangle(b, 0, 0, Width, Height);
                    // Classic cards are a solid fill with a bevel over it.
                    Draw.Bevel(g, new Rectangle(0, 0, Width, Height), true, true);
                    break;
                case Kind.Neon:
                    // A 5 px inset keeps the neon border glow inside the panel bounds.
                    using (var p = Draw.Rounded(new RectangleF(5, 5, Width - 11, Height - 11), 10)) {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        using (var b = new SolidBrush(Draw.Alpha(Theme.CardBack, 225))) g.FillPath(b, p);
                        Draw.NeonBorder(g, p, Theme.Border, 0.8f);
                    }
                    break;
            }
        }
    }

    /// <summary>Скроллируемая область страницы — фон: небо/дождь/синтвейв.</summary>
    internal sealed class PagePanel : Panel {
        /// <summary>
        /// Rendered background reused between paints; rebuilt whenever its size differs from
        /// ClientSize.
        /// </summary>
        private Bitmap cache;
        public PagePanel() {
            DoubleBuffered = true;
            BackColor = Theme.Back;
            if (Theme.Custom) SetStyle(ControlStyles.ResizeRedraw, true);
        }
        /// <summary>
        /// The background is drawn at the client origin and does not scroll, so the whole panel and
        /// its children repaint to keep transparent children matching what lies behind them.
        /// </summary>
        protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); if (Theme.Custom) Invalidate(true); }
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); if (Theme.Custom) Invalidate(true); }
        protected override void OnResize(EventArgs e) {
            // Dropping the bitmap on resize frees it early; painting would also rebuild it because
            // the sizes no longer match.
            if (cache != null) { cache.Dispose(); cache = null; }
            base.OnResize(e);
        }
        protected override void Dispose(bool disposing) {
            if (disposing && cache != null) cache.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            // Flat and Classic keep the plain BackColor fill and use no generated image.
            if (Theme.Kind == Kind.Flat || Theme.Kind == Kind.Classic) { base.OnPaintBackground(e); return; }
            Size sz = ClientSize;
            // A minimised or collapsed panel has nothing to paint, so no bitmap is generated for
            // it.
            if (sz.Width <= 0 || sz.Height <= 0) return;
            if (cache == null || cache.Size != sz) {
                if (cache != null) cache.Dispose();
                // Matrix and Neon have their own backgrounds; every other kind that reaches this
                // line, Gloss included, gets Sky.
                cache = Theme.Kind == Kind.Matrix ? Draw.MatrixRain(sz)
                      : Theme.Kind == Kind.Neon ? Draw.Synthwave(sz)
                      : Draw.Sky(sz);
            }
            // Drawn at its pixel size, with no scaling, since the bitmap already matches the
            // client area.
            e.Graphics.DrawImageUnscaled(cache, 0, 0);
        }
    }

    /// <summary>Боковая панель под стиль: градиент, светящаяся полоса по правому краю.</summary>
    internal sealed class SidebarPanel : FlowLayoutPanel {
        public SidebarPanel() {
            DoubleBuffered = true;
            BackColor = Theme.Sidebar;
            if (Theme.Custom) SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            // Stock themes keep the plain Sidebar fill set in the constructor.
            if (!Theme.Custom) { base.OnPaintBackground(e); return; }
            Graphics g = e.Graphics;
            Rectangle r = ClientRectangle;
            // An empty client rectangle is skipped before any brush is built from it.
            if (r.Width <= 0 || r.Height <= 0) return;
            switch (Theme.Kind) {
                case Kind.Gloss:
                    // The 90-degree angle gives a top-to-bottom gradient.
                    using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(r, Theme.Sidebar, Theme.SidebarEnd, 90))
                        g.FillRectangle(b, r);
                    // White highlight over the top 140 px, fading from alpha 70 to fully
                    // transparent.
                    using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(new Rectangle(0, 0, r.Width, 140),
                        Draw.Alpha(Color.White, 70), Draw.Alpha(Color.White, 0), 90))
                        g.FillRectangle(b, 0, 0, r.Width, 140);
                    using (var p = new Pen(Draw.Alpha(Color.White, 120))) g.DrawLine(p, r.Width - 1, 0, r.Width - 1, r.Height);
                    break;
                case Kind.Matrix:
                    g.Clear(Color.Black);
                    // Glow line on the right edge: i = 0 is opaque, then alpha 38, 26 and 14
                    // moving inward, four columns wide in all.
                    for (int i = 0; i < 4; i++) using (var p = new Pen(Draw.Alpha(Theme.Accent, i == 0 ? 255 : 50 - i * 12))) g.DrawLine(p, r.Width - 1 - i, 0, r.Width - 1 - i, r.Height);
                    break;
                case Kind.Classic:
                    // Angle 0 makes the Classic gradient run left to right, unlike the vertical
                    // gradients of the other kinds.
                    using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(r, Theme.Sidebar, Theme.SidebarEnd, 0f))
                        g.FillRectangle(b, r);
                    break;
                case Kind.Neon:
                    using (var b = new System.Drawing.Drawing2D.LinearGradientBrush(r, Theme.Sidebar, Theme.SidebarEnd, 90))
                        g.FillRectangle(b, r);
                    // Same idea as Matrix but five columns: alpha 255, then 48, 36, 24 and 12.
                    for (int i = 0; i < 5; i++) using (var p = new Pen(Draw.Alpha(Theme.SidebarActive, i == 0 ? 255 : 60 - i * 12))) g.DrawLine(p, r.Width - 1 - i, 0, r.Width - 1 - i, r.Height);
                    break;
            }
        }
    }

    /// <summary>Логотип: текст "zapret" под стиль (neon — вывеской, gloss — стеклом).</summary>
    internal sealed class Logo : Control {
        /// <summary>
        /// Created only for Matrix and null for every other kind, which is why Dispose checks for
        /// null.
        /// </summary>
        private readonly Timer blink;
        private bool cursor = true;

        public Logo() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(190, 62);
            Margin = new Padding(10, 0, 0, 14);
            if (Theme.Kind == Kind.Matrix) {
                // Every 530 ms the cursor flag flips and the logo repaints, so the underscore
                // blinks.
                blink = new Timer { Interval = 530 };
                blink.Tick += (s, e) => { cursor = !cursor; Invalidate(); };
                blink.Start();
            }
        }

        protected override void Dispose(bool disposing) {
            // The timer is owned by the logo and stopped together with it.
            if (disposing && blink != null) blink.Dispose();
            base.Dispose(disposing);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            switch (Theme.Kind) {
                case Kind.Gloss:
                    // The Font is created inline because DrawPathText takes ownership of it and
                    // disposes it.
                    DrawPathText(g, "zapret", new Font("Trebuchet MS", 24, FontStyle.Bold | FontStyle.Italic),
                        new PointF(6, -2),
                        new[] { Color.White, Color.FromArgb(200, 235, 255), Color.FromArgb(120, 190, 240), Color.White },
                        Color.FromArgb(10, 60, 150));
                    // Two white stars near the end of the word, the second one smaller.
                    Sparkle(g, 150, 10, 7);
                    Sparkle(g, 166, 24, 4);
                    break;
                case Kind.Matrix: {
                    using (var font = new Font("Consolas", 20, FontStyle.Bold)) {
                        string text = "zapret" + (cursor ? "_" : " ");
                        // Glow layers drawn from back to front: i = 3, 2, 1 sit at x = 7, 6, 5
                        // with blend factors 0.18, 0.36 and 0.54, and the bright text is drawn
                        // over them at x = 6.
                        for (int i = 3; i >= 1; i--)
                            TextRenderer.DrawText(g, text, font, new Point(6 + (i - 2), 2),
                                Draw.Mix(Color.Black, Theme.Accent, 0.18f * (4 - i)), TextFormatFlags.NoPadding);
                        TextRenderer.DrawText(g, text, font, new Point(6, 2), Color.FromArgb(190, 255, 200), TextFormatFlags.NoPadding);
                    }
                    break;
                }
                case Kind.Classic: {
                    using (var f = new Font("Microsoft Sans Serif", 20, FontStyle.Bold | FontStyle.Italic))
                    using (var f98 = new Font("Microsoft Sans Serif", 11, FontStyle.Bold)) {
                        // Black copy one pixel down and right, then white on top, for a raised
                        // look.
                        TextRenderer.DrawText(g, "zapret", f, new Point(9, 3), Color.Black, TextFormatFlags.NoPadding);
                        TextRenderer.DrawText(g, "zapret", f, new Point(8, 2), Color.White, TextFormatFlags.NoPadding);
                        // The measured width puts "98" one pixel after the end of the word.
                        int w = TextRenderer.MeasureText("zapret", f, Size.Empty, TextFormatFlags.NoPadding).Width;
                        TextRenderer.DrawText(g, "98", f98, new Point(8 + w + 1, 4), Color.FromArgb(255, 210, 0), TextFormatFlags.NoPadding);
                    }
                    break;
                }
                case Kind.Neon:
                    DrawPathText(g, "ZAPRET", new Font("Arial Black", 21, FontStyle.Italic), new PointF(4, 0),
                        new[] { Color.FromArgb(255, 230, 120), Color.FromArgb(255, 120, 60),
                                Color.FromArgb(255, 41, 117), Color.FromArgb(180, 60, 255) },
                        Color.FromArgb(0, 229, 255));
                    break;
                default:
                    // Any kind not handled above, for example Flat, gets plain white text.
                    TextRenderer.DrawText(g, "zapret", Theme.H1, new Point(8, 0), Color.White);
                    break;
            }
            // The tagline is drawn under every logo style, at y = 42 within the 62 px control.
            TextRenderer.DrawText(g, Theme.Current.Tagline, Theme.Small, new Point(12, 42), Theme.SidebarText);
        }

        // Текст как векторный путь: тень, градиентная заливка и контур
        // (на Neon — неоновое свечение вместо обводки).
        private static void DrawPathText(Graphics g, string text, Font font, PointF at,
                                         Color[] gradient, Color outline)
        {
            // Disposes the font it receives, so callers must pass a new instance and must not use
            // it afterwards.
            using (font) {
                using (var path = new System.Drawing.Drawing2D.GraphicsPath()) {
                    // AddString takes its size in pixels, so points are converted with DpiY / 72;
                    // at 96 DPI, 24 pt becomes 32 px.
                    path.AddString(text, font.FontFamily, (int)font.Style,
                        g.DpiY * font.SizeInPoints / 72, at, StringFormat.GenericDefault);
                    // мягкая тень: путь, смещённый на (2, 3)
                    using (var shadowPath = (System.Drawing.Drawing2D.GraphicsPath)path.Clone())
                    using (var matrix = new System.Drawing.Drawing2D.Matrix()) {
                        matrix.Translate(2, 3);
                        shadowPath.Transform(matrix);
                        // The shadow is filled before the glow and the fill so both paint over it.
                        using (var sb = new SolidBrush(Color.FromArgb(90, 0, 10, 40)))
                            g.FillPath(sb, shadowPath);
                    }
                    // On Neon the glow goes under the fill, so the fill covers its inner half and
                    // only the outer part shows.
                    if (Theme.Kind == Kind.Neon)
                        Draw.NeonBorder(g, path, outline, 0.9f);
                    RectangleF bounds = path.GetBounds();
                    var cb = new System.Drawing.Drawing2D.ColorBlend();
                    cb.Colors = gradient;
                    // Four positions require exactly four colours in the gradient; both callers
                    // pass four, and gradient[3] also reads the last one.
                    cb.Positions = new[] { 0f, 0.45f, 0.55f, 1f };
                    using (var fill = new System.Drawing.Drawing2D.LinearGradientBrush(
                        bounds, gradient[0], gradient[3], 90) { InterpolationColors = cb })
                        g.FillPath(fill, path);
                    // Every kind except Neon gets a thin outline over the fill.
                    if (Theme.Kind != Kind.Neon)
                        using (var pen = new Pen(outline, 1.2f))
                            g.DrawPath(pen, path);
                }
            }
        }

        /// <summary>
        /// Eight-point star centred at (x, y), with points every 45° that alternate between radius
        /// r and 0.28r; r = 7 gives inner points at about 1.96.
        /// </summary>
        private static void Sparkle(Graphics g, float x, float y, float r) {
            var pts = new PointF[8];
            for (int i = 0; i < 8; i++) {
                double a = Math.PI / 4 * i;
                float rr = i % 2 == 0 ? r : r * 0.28f;
                pts[i] = new PointF(x + (float)(Math.Cos(a) * rr), y + (float)(Math.Sin(a) * rr));
            }
            using (var b = new SolidBrush(Color.White)) g.FillPolygon(b, pts);
        }
    }

    /// <summary>Рисуемый кружок-индикатор статуса.</summary>
    internal sealed class Dot : Control {
        /// <summary>
        /// Read on each paint; assigning it does not repaint by itself.
        /// </summary>
        public Color Color = Theme.Off;
        public Dot() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            // Custom themes use a larger 34 px indicator with smaller top and right margins than
            // the stock 22 px dot.
            Size = Theme.Custom ? new Size(34, 34) : new Size(22, 22);
            Margin = Theme.Custom ? new Padding(0, 2, 12, 0) : new Padding(0, 6, 10, 0);
        }
        protected override void OnPaint(PaintEventArgs e) {
            // One-pixel inset so the indicator fits within the control's bounds.
            Draw.Indicator(e.Graphics, new RectangleF(1, 1, Width - 3, Height - 3), Color);
        }
    }

    /// <summary>
    /// Страница диагностики: ищет то, что мешает zapret, показывает найденное
    /// с кнопками исправления и ссылками, очищает кэш Discord.
    /// </summary>
    internal sealed class DiagPage : Panel {
        /// <summary>
        /// Main form, used for RunBusy, Log and the Folder passed to the check.
        /// </summary>
        private readonly MainForm m;
        /// <summary>
        /// Kept so Show can compute the wrap width from the card's width and padding.
        /// </summary>
        private readonly FlowLayoutPanel listCard;
        private readonly FlowLayoutPanel list = Theme.Stack();

        public DiagPage(MainForm main) {
            m = main;
            Dock = DockStyle.Fill;
            // Page returns the scroll container to add here and, through the out parameter, the
            // stack that page content goes into.
            Panel scroll = Theme.Page("Диагностика", out var stack);
            Controls.Add(scroll);

            var btn = Theme.Button("Проверить", primary: true);
            var cacheBtn = Theme.Button("Очистить кэш Discord", primary: false);
            stack.Controls.Add(Theme.Card(Theme.Hint(
                    "Ищет то, что мешает zapret: другие обходы, VPN, прокси, конфликтующие программы. " +
                    "Если Discord не грузится после включения обхода — очистите его кэш (Discord закроется)."),
                Theme.Row(btn, cacheBtn)));
            listCard = Theme.Card(list);
            stack.Controls.Add(listCard);

            btn.Click += (s, e) => Run();
            cacheBtn.Click += (s, e) => {
                // Nothing happens unless the user confirms, because clearing the cache closes
                // Discord.
                if (MessageBox.Show(this, "Discord будет закрыт, его кэш удалён. Продолжить?",
                        "Кэш Discord", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
                // Assigned by the work delegate and read by the completion, so this relies on
                // RunBusy running the completion after the work has finished.
                string result = null;
                m.RunBusy("Очистка кэша Discord",
                    () => result = Diagnostics.ClearDiscordCache(),
                    () => {
                        // Newlines are joined with "; " so the whole result fits on one log line.
                        m.Log("Кэш Discord: " + result.Replace("\n", "; "));
                        MessageBox.Show(this, result, "Кэш Discord", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    });
            };
        }

        private void Run() {
            List<DiagItem> items = null;
            // The previous results are disposed and replaced by a placeholder while the check runs.
            while (list.Controls.Count > 0) list.Controls[0].Dispose();
            list.Controls.Add(Theme.Hint("Проверяю…"));
            // items stays null until the work delegate sets it; Show gets it only in the
            // completion.
            m.RunBusy("Диагностика", () => items = Diagnostics.Run(m.Folder), () => Show(items));
        }

        private void Show(List<DiagItem> items) {
            // Layout is held while rows are added, so the list is laid out once rather than after
            // every row.
            list.SuspendLayout();
            while (list.Controls.Count > 0) list.Controls[0].Dispose();
            // Wrap width for item text; for example a 700 px card with 20 px horizontal padding
            // gives 640, and the Math.Max below keeps it at no less than 300.
            int w = listCard.Width - listCard.Padding.Horizontal - 40;
            foreach (DiagItem item in items) {
                // Any level other than Ok or Warn shows the Bad colour and a cross.
                Color c = item.Level == Level.Ok ? Theme.Ok : item.Level == Level.Warn ? Theme.Warn : Theme.Bad;
                var badge = new Label { Text = item.Level == Level.Ok ? "✓" : item.Level == Level.Warn ? "!" : "✗", ForeColor = c,
                                        Font = Theme.Bold, AutoSize = false, Width = 24, Margin = new Padding(0, 0, 4, 6) };
                var text = Theme.Label(item.Text);
                text.MaximumSize = new Size(Math.Max(300, w), 0);
                var row = Theme.Row(badge, text);
                // Keeps the badge and text on one line; long text wraps inside its own MaximumSize
                // instead.
                row.WrapContents = false;
                list.Controls.Add(row);
                if (item.Link != null || item.Fix != null) {
                    var acts = Theme.Row();
                    // The 28 px indent equals the badge's 24 px width plus its 4 px right margin,
                    // so actions line up under the text.
                    acts.Margin = new Padding(28, 0, 0, 6);
                    if (item.Fix != null) {
                        var b = Theme.Button(item.FixLabel, primary: false);
                        // The delegate is copied into a local so each button's closure keeps its
                        // own fix.
                        Func<string> fix = item.Fix;
                        b.Click += (s, e) => {
                            string result = null;
                            // After a fix finishes, its result is logged and the whole check runs
                            // again, which rebuilds the list.
                            m.RunBusy(item.FixLabel, () => result = fix(), () => {
                                m.Log(result);
                                Run();
                            });
                        };
                        acts.Controls.Add(b);
                    }
                    if (item.Link != null) {
                        var link = new LinkLabel { Text = "Подробнее", AutoSize = true, Margin = new Padding(0, 6, 0, 0),
                                                   LinkColor = Theme.Accent, ActiveLinkColor = Theme.Accent };
                        // A per-item local, so each link opens its own URL.
                        string url = item.Link;
                        link.LinkClicked += (s, e) => Updater.OpenUrl(url);
                        acts.Controls.Add(link);
                    }
                    list.Controls.Add(acts);
                }
            }
            list.ResumeLayout();
            // Error items are counted as problems and Warn items as warnings; Ok items are left
            // out of both counts.
            m.Log(string.Format("Диагностика: {0} проблем, {1} предупреждений",
                items.FindAll(i => i.Level == Level.Error).Count,
                items.FindAll(i => i.Level == Level.Warn).Count));
        }
    }
}
