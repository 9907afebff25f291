/*
 * Three connection states: Offline (0), Busy (1) and Online (2).
 */
namespace BrivoVel.Core
{
    public enum ConnectionStatus
    {
        // Deconectat.
        Offline = 0,
        // Ocupat.
        Busy = 1,
        // Conectat.
        Online = 2
    }
}
