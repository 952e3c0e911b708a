namespace ZapretGui.UI
{
    /// <summary>
    /// Lists five internal variants; Flat has value zero and is the default.
    /// </summary>
    internal enum Kind { Flat, Gloss, Matrix, Classic, Neon }
}
