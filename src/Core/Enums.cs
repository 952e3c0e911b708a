/*
 * Declares two option enums whose members carry explicit integer values starting at zero.
 */
namespace ZapretGui.Core
{
    public enum GameMode { Disabled = 0, All = 1, Tcp = 2, Udp = 3 }
    public enum IpsetMode { Loaded = 0, None = 1, Any = 2 }
}
