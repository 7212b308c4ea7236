namespace IxlaNia.http
{
    /// <summary>
    /// One line of the line list, as the line dialogs show it.
    /// </summary>
    public class LineInfo
    {
        public string LineName { get; set; }
        public string LineDelay { get; set; }
        public string LineIp { get; set; }
        public string LinePort { get; set; }
        public string LineId { get; set; }
    }
}
