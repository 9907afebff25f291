/*
 * Identifies an action by a view id and an action id, printed as "ViewId.Id"; for example, view 3
 * and action 12 give "3.12".
 */
namespace BrivoVel.Core
{
    public class Action
    {
        public uint ViewId { get; set; }
        public uint Id { get; set; }

        public Action() { }
        public Action(uint viewid, uint id)
        {
            ViewId = viewid;
            Id = id;
        }

        public override string ToString()
        {
            return ViewId + "." + Id;
        }
    }

}
