namespace ZapretGui.Win;

/// <summary>Что сейчас работает: режим, стратегия и установленная служба.</summary>
public sealed class Status
{
    public Mode Mode;
    /// <summary>Стратегия, которая работает сейчас (null, если неизвестна или ничего не работает).</summary>
    public string Strategy;
    public bool ServiceInstalled;
    /// <summary>Стратегия, с которой установлена служба.</summary>
    public string ServiceStrategy;
}
