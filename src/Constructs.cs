namespace AutoMate.Plugins.Crm.Constructs
{
    public enum ProxyType
    {
        NoProxy,
        SystemProxy,
        CustomProxy
    }

    public enum AuthType
    {
        ActiveDirectory,
        Federation,
        OnlineFederation
    }

    /// <summary>
    /// Where and how to connect; Timeout is in seconds.
    /// </summary>
    public class ServerConstruct
    {
        public string Protocol { get; set; }
        public string ServerAddress { get; set; }
        public bool IsOffice365 { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }
        public string OrganizationName { get; set; }
        public bool AutoDiscover { get; set; }
        public string DiscoveryUri { get; set; }
        public string OrganizationUri { get; set; }
        public string HomeRealmUri { get; set; }
        public AuthType AuthType { get; set; }
        public int Timeout { get; set; }
        public ProxyConstruct Proxy { get; set; }
    }

    public class ProxyConstruct
    {
        public ProxyType Type { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>
    /// One attribute of a record: its logical name, its type (string, int, optionset, decimal,
    /// money, bool, datetime or lookup) and its value as text.
    /// </summary>
    public class AttributeConstruct
    {
        public string LogicalName { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
