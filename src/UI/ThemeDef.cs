/*
 * Plain data holder for one UI theme: identity, kind, font faces and base size, and the colours
 * for sidebar, page, cards, text, status states and inputs, with defaults for fonts, size, tagline
 * and heading style.
 */
using System.Drawing;

namespace ZapretGui.UI
{
    internal sealed class ThemeDef
    {
        public string Id, Title;
        public Kind Kind;
        public string Face = "Segoe UI", BoldFace = "Segoe UI Semibold", HeadFace = "Segoe UI Semibold", MonoFace = "Consolas";
        public float Size = 10f;
        public Color Sidebar, SidebarEnd, SidebarText, SidebarActive;
        public Color Back, BackEnd, CardBack, CardEnd, Border;
        public Color Text, Muted, Head;
        public Color Accent, Go;
        public Color Ok, Warn, Bad, Off;
        public Color InputBack, InputText, ButtonBack;
        public string Tagline = "Discord · YouTube";
        public FontStyle HeadStyle = FontStyle.Regular;
    }
}
