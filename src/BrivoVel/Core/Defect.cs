/*
 * Declares an empty class with only a parameterless constructor.
 */
namespace BrivoVel.Core
{
    public class Defect
    {
        public Defect()
        {

        }
    }
}
