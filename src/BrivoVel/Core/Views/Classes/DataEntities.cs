namespace BrivoVel.Core.Views.Classes
{
    public enum CRStatus
    {
        // Niciun.
        None = 0,
        // Ciornă.
        Draft = 1,
        // Nou.
        New = 2,
        // Aprobat.
        Approved = 3,
        // Refuzat.
        Rejected = 4,
        // De completat.
        ToComplete = 5,
        // Completat.
        Completed = 6,
        // Înaintat.
        Forwarded = 7,
        // Cotat.
        Priced = 8,
        // De comandat.
        ToOrder = 9,
        // În proces.
        Process = 10,
        // Terminat.
        Finished = 11,
        // Arhivat.
        Archived = 12,
        // Șters.
        Deleted = 13,
        // Recepționat.
        Received = 14
    }
    public enum CRCommentType
    {
        // Niciun.
        None = 0,
        // Privat.
        Private = 1,
        // Public.
        Public = 2,
        // Întrebare.
        Question = 3,
        // Răspuns.
        Answer = 4
    }
    public enum CRCommentStatus
    {
        // Niciun.
        None = 0,
        // Publicat.
        Published = 1,
        // Editat.
        Edited = 2,
        // Șters.
        Deleted = 3
    }

    public enum UserRole
    {
        // Niciun.
        None = 0,
        // Administrator.
        Admin = 1,
        // Furnizor.
        Provider = 2,
        // Angajat.
        Employee = 3
    }
    public enum UserStatus
    {
        // Niciun.
        None = 0,
        // Activ.
        Active = 1,
        // Blocat.
        Blocked = 2,
        // Sters.
        Deleted = 3
    }

    public enum UnitStatus
    {
        // Niciun.
        None = 0,
        // Activ.
        Active = 1,
        // Șters.
        Deleted = 2
    }
    public enum ProviderStatus
    {
        // Niciun.
        None = 0,
        // Activ.
        Active = 1,
        // Șters.
        Deleted = 2
    }
}
