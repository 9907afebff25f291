namespace BrivoVel.Core
{
    public enum ConnetcionStatus
    {
        // Deconectat.
        Offilne = 0,
        // Ocupat.
        Busy = 1,
        // Conectat.
        Online = 2
    }
}
