/*
 * Field-only shapes filled from JSON or cookies: the session response and its user, the persistent
 * browser record, and the geolocation result. The fields are written in lower case, and the
 * storage and request code reads and writes these objects as they are.
 */
using System.Serialization;

namespace ZendeNex
{
    /// <summary>
    /// The client overwrites the key field after loading, so it may differ from what the server
    /// sent.
    /// </summary>
    public sealed class SessionData
    {
        public string REMOTE_ADDR;

        public bool admin;

        public string key;

        public string passkey;

        public bool reload;

        public bool result;

        public PxSessionUser user;

        public string userId;

        /// <summary>
        /// Compared with Uri.MasterVersion; a higher value makes the page reload.
        /// </summary>
        public int version;
    }

    public sealed class PxSessionUser
    {
        public string displayname;

        public string email;
    }

    #region BrowserUser
    public sealed class BuData
    {
        /// <summary>
        /// Milliseconds from Date.GetTime, as is dateSaved.
        /// </summary>
        public int dateCreated;

        public int dateSaved;

        /// <summary>
        /// Filled by GetGeoInfoAw and cleared on every Load.
        /// </summary>
        public GeoInfo geoInfo;

        public string id;
    }

    public sealed class GeoInfo
    {
        public string areacode;

        public string city;

        public string country_code;

        public string country_name;

        public string ip;

        public double latitude;

        public double longitude;

        public string metro_code;

        public string region_code;
        public string region_name;

        public string zipcode;
    }

    #endregion
}
