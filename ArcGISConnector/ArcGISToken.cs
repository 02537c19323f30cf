namespace ArcGISConnector
{
    using System;

    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Implementation of ArcGIS Server token handling.
    /// </summary>
    public class ArcGISToken
    {
        #region Members

        /// <summary>
        /// Access token to send in the token parameter on requests to the ArcGIS server.
        /// </summary>
        public string TokenString { get { return m_token; } }

        /// <summary>
        /// The token will be regenerated when this amount of seconds remains
        /// until the expiry time.
        /// </summary>
        private const long TOKEN_RENEWAL_OFFSET_SECONDS = 30;

        /// <summary>
        /// Check whether there is enough time until token expiry.
        /// </summary>
        public bool IsValid
        {
            get
            {
                // m_expires is in milliseconds since the Unix epoch. With 40,000 ms left the token
                // is valid; with exactly 30,000 ms left it is not, because the comparison is
                // strict.
                return ((m_expires - UnixNow()) > TOKEN_RENEWAL_OFFSET_SECONDS * 1000);
            }
        }

        /// <summary>
        /// Get Epoch, starting date of Unix timestamp.
        /// </summary>
        private DateTime Epoch
        {
            get
            {
                return new System.DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            }
        }

        /// <summary>
        /// Get the expiry datetime value in a string format.
        /// </summary>
        public string ExpiryTimeStamp
        {
            get
            {
                // Date returns UTC, and ToString formats it in the current culture without a zone
                // marker.
                return Date(m_expires).ToString();
            }
        }

        #endregion Members

        #region Constructors

        /// <summary>
        /// With this default expiry, IsValid stays true.
        /// </summary>
        public ArcGISToken()
        {
            m_token = "";
            m_expires = 999999999999999999L;
            m_ssl = false;
        }

        public ArcGISToken(JToken token)
        {
            // Missing fields keep their defaults: a null token string and an expiry of 0, which
            // IsValid reports as expired.
            if (token["token"] != null)
            {
                m_token = token["token"].Value<string>();
            }
            if (token["expires"] != null)
            {
                m_expires = token["expires"].Value<long>();
            }
            if (token["ssl"] != null)
            {
                m_ssl = token["ssl"].Value<bool>();
            }
        }

        #endregion Constructors

        #region Helper methods

        private long UnixNow()
        {
            return (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;
        }

        private DateTime Date(long unixDate)
        {
            return Epoch.AddMilliseconds(unixDate);
        }

        #endregion Helper methods

        #region Member variables

        private string m_token;
        private long m_expires;
        private bool m_ssl;

        #endregion Member variables
    }
}
