namespace ArcGISConnector
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Web;
    using System.Linq;

    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Helper class to establish and manage connection to ArcGIS Server.
    /// Call Get or Post to do HTTP GET or POST request to the ArcGIS endpoint, returns JObject with the response JSON.
    /// Call Download to download a file from ArcGIS endpoint to given target path.
    /// </summary>
    public class ArcGISConnection
    {
        #region Constructors

        /// <summary>
        /// Constructs connection from a connection string.
        /// Following parameters can be passed in the connection string:
        ///     Required:
        ///         url=ArcGIS server administration url (https://domain.com/arcgis/admin/services/Folder/service.MapServer"
        /// 
        ///     Optional parameters:
        ///         username=Username for login
        ///         password=Password for login
        ///         referer=Referer url, default "http://www.cyvirel.com"
        ///         expiration=Expiration of the token in minutes, default 60 (1 hour). Token is always regenerated if a call to ArcGIS server fails, also if set to 0 the token is never refreshed.
        ///         tokenurl=URL endpoint to generate token, default the value of endpoint + "/generateToken"
        ///         debug=True to enable automatec debugging to a .txt file in debuglogdirectory (below)
        ///         debuglogdirectory=Path to log debug data to when debugging, default the debug subdirectory of the executing assembly's directory.
        /// 
        /// An example string:
        /// "url=http://www.mdomain.local/arcgis/rest/services/Folder/service/MapServer;username=username;password=password"
        /// "url=https://domain.com/arcgis/admin/services/Folder/service.MapServer;referer=http://www.domain.com;expiration=120;tokenurl=http://www.domain.com/arcgis/admin/generateToken;debug=true;debuglogdirectory=C:/someplace/"
        /// </summary>
        public ArcGISConnection(string connectionString)
        {
            // Values cannot contain ';', because every ';' starts a new pair.
            var settingPairs = connectionString.Split(';');
            // The key is the word before the first '='. Everything after it becomes the value,
            // including further '=' signs and leading spaces. Pairs without '=' fail the match and
            // are dropped by the Where below.
            var pairRegex = new Regex(@"^\s*(?<type>\w*)\s*=(?<value>.*)$");

            // Keys are lowercased, so every lookup below must use a lowercase name. A key given
            // twice, even in different case, makes ToDictionary throw.
            var settings = settingPairs.Select(pair => pairRegex.Match(pair))
                                       .Where(m => m.Success)
                                       .ToDictionary(m => m.Groups["type"].Value.ToLower(),
                                                     m => m.Groups["value"].Value);

            // Debug settings are read before the debugger exists so that the connection string
            // itself can be logged. An empty directory leaves the debugger disabled.
            string debugDirectory = "";
            if (GetSettingString(settings, "debug", "").ToLower() == "true")
            {
                // The default is a "debug\" folder next to the executing assembly.
                string defaultDebugDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\debug\\";
                debugDirectory = GetSettingString(settings, "debuglogdirectory", defaultDebugDirectory);
                if (!Directory.Exists(debugDirectory))
                {
                    try
                    {
                        Directory.CreateDirectory(debugDirectory);
                    }
                    catch
                    {
                        // If the directory cannot be created, debugging is turned off rather than
                        // failing the connection.
                        debugDirectory = "";
                    }
                }
            }

            m_debugger = new Debugger(debugDirectory);
            // Password and token values are masked before they reach the log file.
            m_debugger.Log("Starting application. Connection string:\r\n" + MaskSecrets(connectionString));
            // Throws when "url" is missing. "url=" with no value passes and yields an endpoint of
            // "/".
            m_endpoint = GetSettingString(settings, "url", "", true);
            m_username = GetSettingString(settings, "username", "");
            m_password = GetSettingString(settings, "password", "");
            m_referer = GetSettingString(settings, "referer", "http://www.cyvirel.com");
            m_tokenUrl = GetSettingString(settings, "tokenurl", "");

            int expirationvar = 0;
            // A missing or non-numeric expiration falls back to 60 minutes.
            m_expiration = int.TryParse(GetSettingString(settings, "expiration", "60"), out expirationvar) ? expirationvar : 60;

            // The trailing slash lets resources and "generateToken" be appended by plain
            // concatenation. It must be in place before GenerateToken builds the token URL.
            if (!m_endpoint.EndsWith("/"))
            {
                m_endpoint += "/";
            }

            m_defaultHeaders = new Dictionary<string, string>();

            // The first token is requested right away, so the constructor throws if that request
            // throws. Without username and password no request is made.
            GenerateToken();
        }

        /// <summary>
        /// Constructs a connection using the minimal parameters required.
        /// </summary>
        /// <param name="endpoint">ArcGIS server administration url (https://domain.com/arcgis/admin/services/Folder/service.MapServer"</param>
        /// <param name="username">Username for login</param>
        /// <param name="password">Password for login</param>
        public ArcGISConnection(string endpoint, string username, string password)
            : this (endpoint, username, password, "http://www.cyvirel.com", 0)
        {
        }


        /// <summary>
        /// Constructs a connection with endpoint credentials and referer and token expiration parameters.
        /// </summary>
        /// <param name="endpoint">ArcGIS server administration url (https://domain.com/arcgis/admin/services/Folder/service.MapServer"</param>
        /// <param name="username">Username for login</param>
        /// <param name="password">Password for login</param>
        /// <param name="referer">Referer URL, seems to be sometimes required for ArcGIS Server</param>
        /// <param name="expiration">Expiration of the token in minutes. Token is always regenerated if a call to ArcGIS server fails, also if set to 0 the token is never refreshed.</param>
        public ArcGISConnection(string endpoint, string username, string password, string referer, int expiration)
            : this (endpoint, username, password, referer, expiration, "")
        {
        }

        /// <summary>
        /// Constructs a connection with endpoint credentials and referer and token expiration and token URL parameters.
        /// </summary>
        /// <param name="endpoint">ArcGIS server administration url (https://domain.com/arcgis/admin/services/Folder/service.MapServer"</param>
        /// <param name="username">Username for login</param>
        /// <param name="password">Password for login</param>
        /// <param name="referer">Referer URL, seems to be sometimes required for ArcGIS Server</param>
        /// <param name="expiration">Expiration of the token in minutes. Token is always regenerated if a call to ArcGIS server fails, also if set to 0 the token is never refreshed.</param>
        /// <param name="tokenUrl">URL from which to generate the token, usually the administration domain/generateToken</param>
        public ArcGISConnection(string endpoint, string username, string password, string referer, int expiration, string tokenUrl)
            : this(endpoint, username, password, referer, expiration, tokenUrl, "")
        {
        }

        /// <summary>
        /// Constructs a connection with endpoint credentials and referer and token expiration and token URL parameters.
        /// </summary>
        /// <param name="endpoint">ArcGIS server administration url (https://domain.com/arcgis/admin/services/Folder/service.MapServer"</param>
        /// <param name="username">Username for login</param>
        /// <param name="password">Password for login</param>
        /// <param name="referer">Referer URL, seems to be sometimes required for ArcGIS Server</param>
        /// <param name="expiration">Expiration of the token in minutes. Token is always regenerated if a call to ArcGIS server fails, also if set to 0 the token is never refreshed.</param>
        /// <param name="tokenUrl">URL from which to generate the token, usually the administration domain/generateToken</param>
        /// <param name="debuggerPath">Path to which to write log files from debugging.</param>
        public ArcGISConnection(string endpoint, string username, string password, string referer, int expiration, string tokenUrl, string debuggerPath)
        {
            // An empty debuggerPath leaves logging disabled. Unlike the connection-string
            // constructor, this one neither creates the directory nor logs its settings.
            m_debugger = new Debugger(debuggerPath);

            m_endpoint = endpoint;
            m_username = username;
            m_password = password;
            m_referer = referer;
            m_expiration = expiration;
            m_tokenUrl = tokenUrl;

            // Same slash normalisation as the other constructor. It must happen before
            // GenerateToken.
            if (!m_endpoint.EndsWith("/"))
            {
                m_endpoint += "/";
            }
            
            m_defaultHeaders = new Dictionary<string, string>();

            GenerateToken();

        }
        #endregion Constructors

        #region Properties

        /// <summary>
        /// Get the access token string.
        /// If token is expired, this property will also generate a new token.
        /// </summary>
        public string TokenString
        {
            get
            {
                return Token.TokenString;
            }
        }


        /// <summary>
        /// Get the endpoint string.
        /// </summary>
        public string Endpoint
        {
            get
            {
                return m_endpoint;
            }
        }

        #endregion Properties


        #region Public methods

        /// <summary>
        /// Make a GET request to the ArcGIS resource, returns the response JSON as a JSON object.
        /// The resoure must be given relative to the endpoint URL.
        /// </summary>
        /// <param name="resource">Resource path</param>
        public JObject Get(string resource)
        {
            return Get(resource, new string[] { });
        }

        /// <summary>
        /// Make a GET request to the ArcGIS resource, returns the response JSON as a JSON object.
        /// The resoure must be given relative to the endpoint URL.
        /// </summary>
        /// <param name="resource">Resource path</param>
        public JObject Get(string resource, string[] headers)
        {
            string url = m_endpoint + resource;
            if (TokenRequired)
            {
                // Reading Token renews it when fewer than 30 seconds remain. An empty token string
                // is not appended.
                AppendQueryParameterToURL(ref url, "token", Token.TokenString);
            }

            // Always strict, so non-200 responses throw.
            return GetJSON(url, "GET", "", true, MergeDefaultAndRequestHeaders(headers));
        }

        public JObject Post(string resource, string body)
        {
            return Post(resource, body, new string[] { });
        }

        public JObject Post(string resource, string body, string[] headers)
        {
            string url = m_endpoint + resource;
            if (TokenRequired)
            {
                // For POST the token goes in the form body, not the query string.
                AppendParameterToPostBody(ref body, "token", Token.TokenString);
            }

            return GetJSON(url, "POST", body, true, MergeDefaultAndRequestHeaders(headers));
        }

        /// <summary>
        /// Download bypasses GetJSON. It does not log, sends no default or request headers, and
        /// leaves %2F in the URL as it is.
        /// </summary>
        public void Download(string resource, string target)
        {
            string url = m_endpoint + resource;
            if (TokenRequired)
            {
                AppendQueryParameterToURL(ref url, "token", Token.TokenString);
            }

            var client = new WebClient();
            client.DownloadFile(url, target);
        }
        #endregion Public methods


        #region Private methods

        /// <summary>
        /// Generates the authentication token.
        /// </summary>
        private void GenerateToken()
        {
            m_debugger.Log("Generating token...");

            if (!TokenRequired)
            {
                return;
            }

            // When no credentials are given, m_token is never assigned here. Token must therefore
            // only be read when TokenRequired is true.
            m_token = new ArcGISToken(GetToken());

            m_debugger.Log("Token generated.\r\nExpires at " + m_token.ExpiryTimeStamp);
        }

        /// <summary>
        /// Make a request to the ArcGIS server to get a authentication token.
        /// </summary>
        /// <returns>JObject parsed from the repsonse string.</returns>
        private JObject GetToken()
        {
            // Without an explicit token URL, the token service is taken to sit directly under the
            // endpoint, e.g. ".../MapServer/generateToken".
            string url = string.IsNullOrEmpty(m_tokenUrl) ? (m_endpoint + "generateToken") : m_tokenUrl;

            // f=json asks for a JSON reply, which GetJSON parses into a JObject.
            AppendQueryParameterToURL(ref url, "f", "json");

            // Credentials go in the POST body, not the URL. Example: username "u" and password
            // "p&q" give "username=u&password=p%26q&referer=...&expiration=60".
            string body = "";
            AppendParameterToPostBody(ref body, "username", m_username);
            AppendParameterToPostBody(ref body, "password", m_password);
            AppendParameterToPostBody(ref body, "referer", m_referer);
            // A non-positive expiration is sent as "expiration=" with an empty value.
            AppendParameterToPostBody(ref body, "expiration", IntToValidString(m_expiration));


            return GetJSON(url, "POST", body);
        }

        private void AppendQueryParameterToURL(ref string url, string param, string value)
        {
            // Null or empty values add nothing, so the URL never gets a bare "param=".
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            // The first parameter opens the query with '?' and later ones use '&'. UrlEncode turns
            // '/' into %2F, which GetJSON turns back into '/'.
            url += (url.Contains("?") ? "&" : "?") + param + "=" + HttpUtility.UrlEncode(value);
        }

        public void AppendParameterToPostBody(ref string body, string param, string value)
        {
            // Unlike the query variant, empty values are kept, producing "param=". UrlEncode turns
            // a space into '+'.
            string stringToAdd = param + "=" + HttpUtility.UrlEncode(value);
            if (string.IsNullOrEmpty(body))
            {
                body = stringToAdd;
                return;
            }
            body += "&" + stringToAdd;
        }

        private string IntToValidString(int integer)
        {
            if (integer <= 0)
            {
                return "";
            }
            return integer.ToString();
        }

        private Dictionary<string, string> MergeDefaultAndRequestHeaders(string[] requestHeaders)
        {
            // This returns the shared m_defaultHeaders instance itself, not a copy, so the result
            // must not be modified.
            if (requestHeaders == null || requestHeaders.Length == 0)
            {
                return m_defaultHeaders;
            }

            // Headers come as flat name/value pairs, e.g. { "Accept", "application/json", "X-A",
            // "1" } gives two headers.
            if (requestHeaders.Length % 2 != 0)
            {
                throw new Exception("Invalid amount of request headers (" + requestHeaders.Length.ToString() + ", must be an even number)");
            }

            var requestHeadersDictionary = new Dictionary<string, string>();

            for (int i = 0; i < requestHeaders.Length; i++)
            {
                // The ++i consumes the value, so i advances by two per iteration. A repeated
                // header name makes Dictionary.Add throw.
                requestHeadersDictionary.Add(requestHeaders[i], requestHeaders[++i]);
            }

            return MergeDefaultAndRequestHeaders(requestHeadersDictionary);
        }

        private Dictionary<string, string> MergeDefaultAndRequestHeaders(Dictionary<string, string> requestHeaders)
        {
            // A request header wins over a default with the same name. The request dictionary is
            // filled in place and returned.
            foreach (string header in m_defaultHeaders.Keys)
            {
                if (!requestHeaders.ContainsKey(header))
                {
                    requestHeaders.Add(header, m_defaultHeaders[header]);
                }
            }
            return requestHeaders;
        }

        #endregion Private methods

        #region Helper methods

        private JObject GetJSON(string url)
        {
            return GetJSON(url, "GET");
        }

        private JObject GetJSON(string url, string method)
        {
            return GetJSON(url, method, "");
        }

        /// <summary>
        /// Every shorter overload ends up strict and sends no headers.
        /// </summary>
        private JObject GetJSON(string url, string method, string body)
        {
            return GetJSON(url, method, body, true);
        }

        private JObject GetJSON(string url, string method, string body, bool strict)
        {
            return GetJSON(url, method, body, strict, new Dictionary<string, string>());
        }

        private JObject GetJSON(string url, string method, string body, bool strict, Dictionary<string, string> headers)
        {
            // Only the log text is masked. The url and body that are sent keep their real values.
            m_debugger.Log("HTTP " + method + ": " + MaskSecrets(url));
            if (!string.IsNullOrEmpty(body))
            {
                m_debugger.Log(MaskSecrets(body));
            }

            // NOTE WORKAROUND!
            // For some reason .NET HTTPWebRequest will not parse url encoded slashes...
            url = url.Replace("%2F", "/");
            var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);

            // method
            request.Method = method;
            // HttpWebRequest does not let restricted headers such as Content-Type or Referer be
            // set through Headers. Add throws for them.
            foreach (var header in headers)
            {
                request.Headers.Add(header.Key, header.Value);
            }
            // post content
            if (method == "POST" || method == "PUT")
            {
                // Only POST and PUT send a body. For other methods the body only appears in the
                // log.
                AppendPostBody(ref request, body);
            }

            // do the request, parse JSON
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();

            // GetResponse already throws WebException for 4xx and 5xx statuses. This check catches
            // the remaining non-200 codes, such as 204.
            if (strict && response.StatusCode != HttpStatusCode.OK)
            {
                throw new Exception("HTTP request failed (" + response.StatusDescription + ").");
            }

            var responseString = "{}";
            using (Stream stream = response.GetResponseStream())
            {
                responseString = new System.IO.StreamReader(stream).ReadToEnd();
            }

            // JObject.Parse throws if the reply is not a JSON object, e.g. an array or an HTML
            // page.
            return JObject.Parse(responseString);
        }

        private void AppendPostBody(ref System.Net.HttpWebRequest request, string body)
        {

            // convert POST params to bytes
            byte[] postBodyBytes = new ASCIIEncoding().GetBytes(body);

            // Characters outside ASCII are encoded as '?', so the body is expected to be
            // URL-encoded already. ContentLength must be set before the request stream is opened.
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = postBodyBytes.Length;

            // write POST params
            request.GetRequestStream().Write(postBodyBytes, 0, postBodyBytes.Length);
        }

        /// <summary>
        /// Hides password and token values before text is written to the debug log.
        /// </summary>
        private static string MaskSecrets(string text)
        {
            // Example: "url=x;password=abc;debug=true" becomes "url=x;password=***;debug=true",
            // and "f=json&token=t" becomes "f=json&token=***". The \b leaves names such as
            // "mytoken=" untouched. Matching ignores case, and $1 keeps the original spelling.
            return Regex.Replace(text ?? "", @"(?i)\b(password|token)=[^;&]*", "$1=***");
        }

        /// <summary>
        /// Parses a given value from the settings string dictionary, returns the default value if setting is not found.
        /// </summary>
        private string GetSettingString(Dictionary<string, string> settings, string key, string defaultValue)
        {
            return GetSettingString(settings, key, defaultValue, false);
        }

        /// <summary>
        /// Parses a given value from the settings string dictionary, returns the default value if setting is not found
        /// or an exception if the setting is required but not found.
        /// </summary>
        private string GetSettingString(Dictionary<string, string> settings, string key, string defaultValue, bool required)
        {
            // A key that is present with an empty value returns "" rather than the default. For
            // example, "referer=" yields an empty referer.
            if (!settings.ContainsKey(key))
            {
                if (required)
                {
                    throw new Exception("Required parameter \"" + key + "\" not found in the connection string.");
                }
                else
                {
                    return defaultValue;
                }
            }

            return settings[key];
        }

        #endregion Helper methods



        #region Member variables

        private const bool DUMMY_MODE = false;

        private string m_endpoint;
        private string m_tokenUrl;
        private string m_username;
        private string m_password;
        private string m_referer;
        private int m_expiration;

        private Debugger m_debugger;
        private Dictionary<string, string> m_defaultHeaders;

        #endregion Member variables

        #region Members

        /// <summary>
        /// Debugger object.
        /// </summary>
        public Debugger Debugger
        {
            get
            {
                return m_debugger;
            }
        }

        /// <summary>
        /// Check whether token is required based on the values of username and password.
        /// </summary>
        protected bool TokenRequired
        {
            get
            {
                // Both username and password must be non-empty. If either is missing, no token is
                // generated and requests go out without one.
                return !(string.IsNullOrEmpty(m_username) || string.IsNullOrEmpty(m_password));
            }
        }

        /// <summary>
        /// Access token implementation for for authenticated ArcGIS server requests.
        /// Uses property to automatically update token.
        /// </summary>
        private ArcGISToken m_token;

        /// <summary>
        /// Access token implementation for for authenticated ArcGIS server requests.
        /// Uses property to automatically update token.
        /// </summary>
        protected ArcGISToken Token
        {
            get
            {
                // Renews when fewer than 30 seconds remain, or when the token reply carried no
                // "expires". A request may therefore first cause a token request.
                if (!m_token.IsValid)
                {
                    m_debugger.Log("ArcGIS token not valid.");
                    GenerateToken();
                }
                return m_token;
            }
        }

        #endregion Members
    }
}
