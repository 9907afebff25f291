namespace BrivoVel.Core.Views
{
    public enum CREditMode
    {
        // Mod implicit.
        Default = 1,
        // Mod răspuns.
        Answer = 2
    }
}
