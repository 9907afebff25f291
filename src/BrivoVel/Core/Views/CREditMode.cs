using Cutsom.Net;
using BrivoVel.Core.Views.Classes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Data.SQLite;
using System.Resources;
using System.Runtime.Remoting;
namespace BrivoVel.Core.Views
{
    // CREditMode
    public enum CREditMode
    {
        // Mod implicit.
        Default = 1,
        // Mod răspuns.
        Answer = 2
    }
}
