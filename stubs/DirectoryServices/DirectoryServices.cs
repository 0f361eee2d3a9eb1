// Stand-in for System.DirectoryServices off Windows: Mono's own hands binary attributes back as strings.
// Only the members that CryptoLib calls; it searches a real LDAP server through Mono's Novell.Directory.Ldap.
using System.Collections.Generic;
using System.Collections.Specialized;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    public enum AuthenticationTypes
    {
        None = 0
    }

    public class DirectoryEntry
    {
        public DirectoryEntry(string path, string username, string password)
        {
            Path = path;
            Username = username;
            Password = password;
        }

        public string Path { get; }
        public string Username { get; }
        public string Password { get; }
        /// <summary>
        /// Stored but never read: this stub binds with a simple bind only when a user name is set,
        /// whereas the real DirectoryEntry uses it to choose how to bind.
        /// </summary>
        public AuthenticationTypes AuthenticationType { get; set; }
    }

    public class DirectorySearcher
    {
        private readonly DirectoryEntry searchRoot;

        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            this.searchRoot = searchRoot;
        }

        public StringCollection PropertiesToLoad { get; } = new StringCollection();
        public string Filter { get; set; }
        /// <summary>
        /// Stored but ignored: the search is a single unpaged request, unlike
        /// System.DirectoryServices, which pages results once PageSize is set.
        /// </summary>
        public int PageSize { get; set; }

        // Path: LDAP://host:port/base DN
        public SearchResultCollection FindAll()
        {
            string path = searchRoot.Path.Substring("LDAP://".Length);
            int slash = path.IndexOf('/');
            string hostPort = slash < 0 ? path : path.Substring(0, slash);
            string baseDn = slash < 0 ? "" : path.Substring(slash + 1);
            int colon = hostPort.LastIndexOf(':');
            string host = colon < 0 ? hostPort : hostPort.Substring(0, colon);
            int port = colon < 0 ? LdapConnection.DEFAULT_PORT : int.Parse(hostPort.Substring(colon + 1));

            string[] attributes = new string[PropertiesToLoad.Count];
            PropertiesToLoad.CopyTo(attributes, 0);

            LdapConnection connection = new LdapConnection();
            connection.Connect(host, port);
            try
            {
                if (!string.IsNullOrEmpty(searchRoot.Username))
                {
                    connection.Bind(LdapConnection.Ldap_V3, searchRoot.Username, searchRoot.Password);
                }

                SearchResultCollection results = new SearchResultCollection();
                LdapSearchResults found = connection.Search(baseDn, LdapConnection.SCOPE_SUB, Filter,
                    attributes.Length == 0 ? null : attributes, false);
                while (found.hasMore())
                {
                    SearchResult result = new SearchResult();
                    foreach (LdapAttribute attribute in found.next().getAttributeSet())
                    {
                        List<object> values = new List<object>();
                        // Text attributes become byte[] too, whereas System.DirectoryServices
                        // returns strings for string-syntax attributes.
                        foreach (sbyte[] value in attribute.ByteValueArray) values.Add((byte[])(Array)value);
                        result.Properties.Add(attribute.Name, values);
                    }
                    results.Add(result);
                }
                return results;
            }
            finally
            {
                connection.Disconnect();
            }
        }
    }

    public class SearchResultCollection : List<SearchResult>
    {
    }

    public class SearchResult
    {
        public ResultPropertyCollection Properties { get; } = new ResultPropertyCollection();
    }

    // Every value comes as byte[], as the directory holds it.
    public class ResultPropertyCollection : Dictionary<string, List<object>>
    {
        public ResultPropertyCollection() : base(StringComparer.OrdinalIgnoreCase) { }

        public bool Contains(string propertyName)
        {
            return ContainsKey(propertyName);
        }
    }
}
