namespace ZapretGui.Win
{
    /// <summary>
    /// Three severity levels in rising order; Ok is zero and the default.
    /// </summary>
    public enum Level { Ok, Warn, Error }
}
