namespace ZapretGui.Win
{
    /// <summary>
    /// Four modes; Off has value zero and is therefore the default.
    /// </summary>
    public enum Mode { Off, Session, Service, External }
}
