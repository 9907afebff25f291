namespace BrivoVel.Core.DataClasses
{
    /// <summary>
    /// The participant working on this machine, as the program's settings name it. FullName is
    /// filled by the identify answer of the web service.
    /// </summary>
    public class Participant
    {
        public string Identifier { get; set; }
        public string PhoneNumber { get; set; }
        public string MAC { get; set; }
        public bool IsAdmin { get; set; }
        public string FullName { get; set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(FullName) ? Identifier : FullName + " (" + Identifier + ")";
        }
    }
}
