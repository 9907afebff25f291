using Cutsom.Net;
using BrivoVel.Core.API;
using BrivoVel.Core.Views;
using BrivoVel.Core.Views.Classes;
using Newtonsoft.Json;
using System.Data.SQLite;
using System.Resources;
namespace BrivoVel.Core
{
    // ConnetcionStatus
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
