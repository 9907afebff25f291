using BrivoVel.Core.Views.Classes;
using System.Data.SQLite;
using System.Resources;
namespace BrivoVel.Core
{    
    // delegate - ViewEvent
    public delegate void ViewEvent(object sender, string name, object tag, object tag2, object tag3);
}
