/*
 * Keeps the active theme as static colors and fonts that UI code reads directly, and builds
 * labels, buttons, cards, rows and pages from them. Apply looks up a ThemeDef in All by id,
 * falling back to the first entry, copies its colors into the fields and creates new fonts. The
 * static constructor applies the normal theme, so the fields are filled before first use.
 * Factories read the fields when a control is created, so controls built before a later Apply keep
 * the old look until they are built again. Skin recolors standard controls afterwards, and Page
 * with FitWidth keeps card widths in step with the page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ZapretGui.UI
{
    /// <summary>
    /// Themes: the palette and fonts the rest of the UI reads, plus small factories
    /// for the controls that are built from them.
    /// </summary>
    internal static class Theme
    {
        /// <summary>
        /// This is the id of All[0], which is also where Apply lands for any unknown id.
        /// </summary>
        public const string Normal = "normal";

        /// <summary>Every theme that is not flat paints its own backgrounds.</summary>
        public static bool Custom => Current.Kind != Kind.Flat;

        // ---- colors -------------------------------------------------------------------
        public static Color Sidebar, SidebarEnd, SidebarText, SidebarActive;
        /// <summary>
        /// SidebarEnd, BackEnd and CardEnd are second gradient colors. When a theme leaves them
        /// unset, Apply copies the start color into them, so drawing code can always use both.
        /// </summary>
        public static Color Back, BackEnd, CardBack, CardEnd, Border;
        public static Color Text, Muted, Head, Accent;
        public static Color Go, Ok, Warn, Bad, Off;
        public static Color InputBack, InputText, ButtonBack;

        // ---- fonts --------------------------------------------------------------------
        public static Font Base, Small, Bold, H1, H2, Big, Mono;

        /// <summary>
        /// Current is set only by Apply. The static constructor makes sure it is never null once
        /// the class is used.
        /// </summary>
        public static ThemeDef Current { get; private set; }
        public static Kind Kind => Current.Kind;

        // ---- roster -------------------------------------------------------------------
        public static readonly List<ThemeDef> All = new List<ThemeDef>
        {
            new ThemeDef // flat gray-blue, white cards - also the fallback for unknown ids
            {
                // This entry must stay first, because Apply falls back to All[0]. Like the dark
                // entry, it sets no font fields and takes the ThemeDef defaults.
                Id = Normal, Title = "Обычная", Kind = Kind.Flat,
                Sidebar = C(30, 37, 48), SidebarText = C(201, 209, 220), SidebarActive = C(45, 55, 72),
                Back = C(245, 247, 250), CardBack = Color.White, Border = C(227, 232, 239),
                Text = C(31, 41, 55), Muted = C(107, 114, 128), Head = C(31, 41, 55),
                Accent = C(37, 99, 235), Go = C(37, 99, 235), Ok = C(22, 163, 74), Warn = C(217, 119, 6), Bad = C(220, 38, 38), Off = C(156, 163, 175),
                InputBack = Color.White, InputText = C(31, 41, 55), ButtonBack = Color.White,
            },
            new ThemeDef
            {
                Id = "dark", Title = "Тёмная", Kind = Kind.Flat,
                Sidebar = C(17, 19, 24), SidebarText = C(160, 168, 184), SidebarActive = C(37, 42, 54),
                Back = C(24, 27, 34), CardBack = C(32, 36, 45), Border = C(52, 58, 72),
                Text = C(229, 233, 240), Muted = C(140, 150, 168), Head = Color.White,
                Accent = C(96, 140, 255), Go = C(59, 130, 246), Ok = C(52, 211, 153), Warn = C(251, 191, 36), Bad = C(248, 81, 73), Off = C(100, 110, 128),
                InputBack = C(22, 25, 31), InputText = C(229, 233, 240), ButtonBack = C(44, 49, 61),
            },
            new ThemeDef
            {
                Id = "y2k", Title = "Y2K — глянец 2000-х", Kind = Kind.Gloss, Tagline = "Discord ✦ YouTube",
                Sidebar = C(8, 52, 140), SidebarEnd = C(40, 150, 235), SidebarText = C(225, 240, 255), SidebarActive = C(54, 181, 255),
                Back = C(206, 232, 255), BackEnd = C(150, 205, 250), CardBack = Color.White, CardEnd = C(222, 240, 255),
                Border = C(120, 170, 225),
                Text = C(10, 40, 85), Muted = C(70, 100, 140), Head = C(0, 70, 160),
                Accent = C(30, 144, 255), Go = C(70, 190, 40), Ok = C(40, 170, 50), Warn = C(255, 150, 20), Bad = C(225, 45, 60), Off = C(150, 170, 195),
                InputBack = Color.White, InputText = C(10, 40, 85), ButtonBack = C(232, 242, 252),
                Face = "Tahoma", BoldFace = "Tahoma", HeadFace = "Trebuchet MS", MonoFace = "Lucida Console",
                Size = 9.75f, HeadStyle = FontStyle.Bold | FontStyle.Italic,
            },
            new ThemeDef
            {
                Id = "matrix", Title = "Матрица", Kind = Kind.Matrix, Tagline = "wake up, neo…",
                Sidebar = Color.Black, SidebarText = C(0, 200, 60), SidebarActive = C(0, 255, 65),
                Back = Color.Black, CardBack = C(0, 12, 2),
                Border = C(0, 170, 45),
                Text = C(0, 255, 65), Muted = C(0, 150, 40), Head = C(180, 255, 190),
                Accent = C(0, 255, 65), Go = C(0, 255, 65), Ok = C(0, 255, 65), Warn = C(230, 230, 60), Bad = C(255, 60, 60), Off = C(0, 90, 25),
                InputBack = C(0, 10, 0), InputText = C(0, 255, 65), ButtonBack = Color.Black,
                Face = "Consolas", BoldFace = "Consolas", HeadFace = "Consolas", MonoFace = "Consolas",
                Size = 10f, HeadStyle = FontStyle.Bold,
            },
            new ThemeDef
            {
                Id = "win98", Title = "Windows 98", Kind = Kind.Classic, Tagline = "Discord · YouTube Edition",
                Sidebar = C(0, 0, 128), SidebarEnd = C(16, 132, 208), SidebarText = Color.White, SidebarActive = C(192, 192, 192),
                Back = C(0, 128, 128), CardBack = C(192, 192, 192),
                Border = C(128, 128, 128),
                Text = Color.Black, Muted = C(64, 64, 64), Head = Color.White,
                Accent = C(0, 0, 128), Go = C(0, 128, 0), Ok = C(0, 128, 0), Warn = C(160, 100, 0), Bad = C(170, 0, 0), Off = C(128, 128, 128),
                InputBack = Color.White, InputText = Color.Black, ButtonBack = C(192, 192, 192),
                Face = "Microsoft Sans Serif", BoldFace = "Microsoft Sans Serif", HeadFace = "Microsoft Sans Serif",
                MonoFace = "Courier New", Size = 9f, HeadStyle = FontStyle.Bold,
            },
            new ThemeDef
            {
                Id = "synthwave", Title = "Synthwave", Kind = Kind.Neon, Tagline = "Discord ✦ YouTube",
                Sidebar = C(18, 4, 40), SidebarEnd = C(45, 8, 78), SidebarText = C(220, 190, 255), SidebarActive = C(255, 41, 117),
                Back = C(13, 2, 33), BackEnd = C(59, 10, 87), CardBack = C(30, 10, 60),
                Border = C(255, 41, 117), Text = C(245, 230, 255), Muted = C(190, 160, 230), Head = C(255, 225, 120),
                Accent = C(0, 229, 255), Go = C(255, 41, 117), Ok = C(57, 255, 170), Warn = C(255, 200, 60), Bad = C(255, 70, 90), Off = C(120, 90, 160),
                InputBack = C(20, 6, 42), InputText = C(245, 230, 255), ButtonBack = C(30, 10, 60),
                Face = "Segoe UI", BoldFace = "Segoe UI Semibold", HeadFace = "Arial Black", MonoFace = "Consolas",
                HeadStyle = FontStyle.Italic,
            },

        };

        /// <summary>
        /// Runs before any member is read, so every color and font field already holds the normal
        /// theme.
        /// </summary>
        static Theme() { Apply(Normal); }

        /// <summary>
        /// Colors are made fully opaque, with alpha 255.
        /// </summary>
        private static Color C(int r, int g, int b) => Color.FromArgb(r, g, b);

        // ---- applying -----------------------------------------------------------------

        public static void Apply(string id)
        {
            // The id comparison is exact and case-sensitive. A null or unknown id selects the
            // normal theme.
            var t = All.FirstOrDefault(x => x.Id == id) ?? All[0];
            Current = t;

            // IsEmpty is true only for an unset Color, not for Color.Black. Example: the normal
            // theme sets no SidebarEnd, so SidebarEnd equals Sidebar and its gradient is a single
            // color.
            Sidebar = t.Sidebar;  SidebarEnd = t.SidebarEnd.IsEmpty ? t.Sidebar : t.SidebarEnd;
            SidebarText = t.SidebarText; SidebarActive = t.SidebarActive;
            Back = t.Back; BackEnd = t.BackEnd.IsEmpty ? t.Back : t.BackEnd;
            CardBack = t.CardBack; CardEnd = t.CardEnd.IsEmpty ? t.CardBack : t.CardEnd;
            Border = t.Border;
            Text = t.Text; Muted = t.Muted; Head = t.Head; Accent = t.Accent;
            Go = t.Go; Ok = t.Ok; Warn = t.Warn; Bad = t.Bad; Off = t.Off;
            InputBack = t.InputBack; InputText = t.InputText; ButtonBack = t.ButtonBack;

            // "Arial Black" has no separate Bold face to name - the size difference
            // (16 vs 12) is what separates a heading from text there, not weight.
            bool display = t.HeadFace == "Arial Black";
            // Example: synthwave's H2 uses "Segoe UI Semibold" at size 12 in Regular style.
            string headBold = display ? t.BoldFace : t.HeadFace;
            // A face whose name already says Semibold or Black gets Regular style, and any other
            // face gets Bold. So "Tahoma" becomes Bold while "Arial Black" stays Regular and takes
            // its weight from the face.
            Func<string, FontStyle> boldOf = face => face.Contains("Semibold") || face.Contains("Black")
                ? FontStyle.Regular : FontStyle.Bold;

            Base  = new Font(t.Face, t.Size);
            // Small is one point below Base. For y2k that is 9.75 to 8.75.
            Small = new Font(t.Face, t.Size - 1);
            Bold  = new Font(t.BoldFace, t.Size, boldOf(t.BoldFace));
            // Arial Black headings use size 15, flat themes 16 and every other theme 17, all in
            // the theme's HeadStyle. Synthwave gets 15 italic and win98 gets 17 bold.
            H1    = new Font(t.HeadFace, display ? 15 : t.Kind == Kind.Flat ? 16 : 17, t.HeadStyle);
            H2    = new Font(headBold, 12, boldOf(headBold));
            // Big is 16 for Arial Black and 18 otherwise, weighted by boldOf.
            Big   = new Font(t.HeadFace, display ? 16 : 18, boldOf(t.HeadFace));
            Mono  = new Font(t.MonoFace, t.Size);
        }

        // ---- controls -----------------------------------------------------------------

        public static Label Label(string text, Font font = null, Color? color = null)
        {
            // The label sizes itself but wraps at 760 px until FitWidth narrows it inside a card.
            // In flat themes Color.Empty lets it take the parent's background color.
            return new Label
            {
                Text = text, AutoSize = true,
                Font = font ?? Base, ForeColor = color ?? Text,
                Margin = new Padding(0, 0, 0, 6), MaximumSize = new Size(760, 0),
                BackColor = Custom ? Color.Transparent : Color.Empty,
            };
        }

        public static Label Hint(string text) => Label(text, Small, Muted);

        /// <summary>
        /// Padding depends on the theme kind. Gloss and Neon get 18,6, Flat 10,4 and Matrix 34,5.
        /// Classic, and any other kind, gets 14,5.
        /// </summary>
        public static Button Button(string text, bool primary = false)
        {
            // buttons paint their own ground in every theme (GlossButton)
            var b = new GlossButton
            {
                Text = text, AutoSize = true, Cursor = Cursors.Hand,
                Font = primary ? Bold : Base,
                Padding = Kind == Kind.Gloss ? new Padding(18, 6, 18, 6)
                    : Kind == Kind.Flat    ? new Padding(10, 4, 10, 4)
                    : Kind == Kind.Matrix  ? new Padding(34, 5, 34, 5)
                    : Kind == Kind.Neon    ? new Padding(18, 6, 18, 6) : new Padding(14, 5, 14, 5),
                Margin = new Padding(0, 0, 8, 8),
            };
            // Primary buttons are filled with Accent. Others get ButtonBack, with Text as the text
            // color and Border as the edge.
            if (primary) SetPrimary(b, Accent);
            else b.SetFill(ButtonBack, Text, Border, false);
            return b;
        }

        /// <summary>Recolors a button that was already created. A GlossButton takes its
        /// colors from SetFill, so a bare BackColor set would not reach it.</summary>
        public static void SetPrimary(Button b, Color color)
        {
            // Matrix puts black text on the colored fill, and every other theme puts white.
            if (b is GlossButton g)
            {
                g.SetFill(color,
                    Kind == Kind.Matrix ? Color.Black : Color.White,
                    color, primary: true);
                return;
            }
            // A plain Button has no SetFill, so only its BackColor and ForeColor change.
            b.BackColor = color; b.ForeColor = Color.White;
        }

        /// <summary>A raised panel holding a list of controls. On the gray-blue
        /// background this is what makes "rounded, divided, sits above it" - without it
        /// every checkbox floats and there's no way to tell which lines belong together.</summary>
        public static FlowLayoutPanel Card(params Control[] children)
        {
            // The card sizes itself to its children's height. Its width is pinned later by
            // FitWidth. Custom themes get a little more inner padding.
            var p = new CardPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = Custom
                    ? new Padding(18, 16, 18, 10) : new Padding(16, 14, 16, 8),
                Margin = new Padding(0, 0, 0, 14),
            };
            p.Controls.AddRange(children);
            return p;
        }

        public static FlowLayoutPanel Stack()
        {
            var f = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0),
            };
            // In flat themes the stack keeps its default background. In custom themes it becomes
            // transparent so the painted ground shows through.
            return Transparent(f);
        }

        public static FlowLayoutPanel Row(params Control[] children)
        {
            // Children run left to right and wrap to a new line when the row runs out of width.
            var f = Transparent(new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight, WrapContents = true,
                AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 4),
            });
            f.Controls.AddRange(children);
            return f;
        }

        private static T Transparent<T>(T c) where T : Control
        {
            // In flat themes the control's background is left untouched.
            if (Custom) c.BackColor = Color.Transparent;
            return c;
        }

        /// <summary>A page: a title, then a vertical stack tuned so anchored cards stretch with it.</summary>
        public static Panel Page(string title, out FlowLayoutPanel body)
        {
            // The page fills its parent and scrolls when the stack grows taller than it.
            var page = new PagePanel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(24, 18, 24, 12) };
            var stack = Stack();
            // In the Matrix theme the title gets a "> " prefix.
            stack.Controls.Add(Label(Kind == Kind.Matrix ? "> " + title : title, H1, Head));
            page.Controls.Add(stack);

            // Widths are fitted again both on resize and whenever a control is added, so cards
            // added after the page was created are sized too.
            page.Resize += (_, __) => FitWidth(stack, page.ClientSize.Width - page.Padding.Horizontal);
            stack.ControlAdded += (_, __) => FitWidth(stack, page.ClientSize.Width - page.Padding.Horizontal);
            body = stack;
            return page;
        }

        public static void FitWidth(FlowLayoutPanel stack, int width)
        {
            // Room for the vertical scroll bar is taken off, with a floor of 400. Example: a
            // client width of 900 minus 48 of padding gives 852. With a 17 px scroll bar that
            // leaves 835.
            width = Math.Max(400, width - SystemInformation.VerticalScrollBarWidth);
            foreach (Control c in stack.Controls)
                if (c is CardPanel card)
                {
                    // Setting the minimum and maximum to the same width pins the card's width. A
                    // height of 0 leaves the height free.
                    card.MinimumSize = new Size(width, 0);
                    card.MaximumSize = new Size(width, 0);

                    // labels wrap inside the card; controls tagged "stretch" fill its inner width
                    foreach (Control x in card.Controls)
                    {
                        // Only labels placed directly in the card are narrowed, to the width minus
                        // 40. Labels nested inside rows keep their own limit.
                        if (x is Label l) l.MaximumSize = new Size(width - 40, 0);
                        // Example: 835 wide with flat padding of 16+16 gives a stretched control
                        // 801 px wide.
                        if (x.Tag as string == "stretch") x.Width = width - card.Padding.Horizontal - 2;
                    }
                }
        }

        // ---- skinning -----------------------------------------------------------------

        /// <summary>Things to do after every control is built: winforms gives TextBox/ComboBox/
        /// ListView/LinkLabel/CheckBox hard-coded system colors, and nothing re-reads them when
        /// you set BackColor on the form - they have to be walked.</summary>
        public static void Skin(Control root)
        {
            // Each child is recolored and then walked in turn, so controls at any depth are
            // reached.
            foreach (Control c in root.Controls)
            {
                switch (c)
                {
                    case TextBoxBase box: box.BackColor = InputBack; box.ForeColor = InputText; break;
                    case ListView l: l.BackColor = InputBack; l.ForeColor = InputText; break;
                    // A flat theme with a light input background keeps the system style. The
                    // normal theme's white stays as it is, while dark's (22,25,31) switches to
                    // FlatStyle.Flat.
                    case ComboBox cb: cb.BackColor = InputBack; cb.ForeColor = InputText;
                        // a flat theme with a light input ground keeps the system style
                        if (Kind == Kind.Flat && InputBack.GetBrightness() >= 0.5f) break;
                        cb.FlatStyle = FlatStyle.Flat; break;
                    // Both the normal and the pressed link color become Accent.
                    case LinkLabel link: link.LinkColor = link.ActiveLinkColor = Accent; break;
                    case CheckBox _:
                    // The check or radio label text takes Text. In custom themes the background
                    // becomes transparent.
                    case RadioButton _: c.ForeColor = Text; if (Custom) c.BackColor = Color.Transparent; break; // label text
                    default: break;
                }
                Skin(c);
            }
        }

        /// <summary>The tray icon: a colored disc with a white check mark, drawn at runtime.</summary>
        public static Icon DotIcon(Color color)
        {
            // GetHicon makes a separate icon handle, so the returned icon stays usable after the
            // bitmap is disposed.
            using (var bmp = new Bitmap(32, 32))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    // A 26 px disc sits in the 32 px bitmap with a 3 px margin. Three points then
                    // draw the check mark over it.
                    using (var b = new SolidBrush(color)) g.FillEllipse(b, 3, 3, 26, 26);
                    using (var pen = new Pen(Color.White, 3))
                        g.DrawLines(pen, new[] { new Point(10, 16), new Point(14, 21), new Point(22, 11) });
                }
                return Icon.FromHandle(bmp.GetHicon());
            }
        }
    }
}
