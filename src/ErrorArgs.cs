namespace AutoMate.Plugins.Crm.Runtime
{
    /// <summary>
    /// Carrier for error context; GetException accepts it, but every caller passes null.
    /// </summary>
    public class ErrorArgs
    {
        public string Activity { get; set; }
        public string Title { get; set; }
        public string Group { get; set; }
        public string Url { get; set; }
        public string Role { get; set; }

    }
}
