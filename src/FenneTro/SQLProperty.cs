/*
 * Groups four public string fields for engine, prefix, connection and web site, read and written
 * directly by callers.
 */
using System.Security.Cryptography;

namespace FenneTro
{
    /// <summary>
    /// Summary description for SQLProperty.
    /// </summary>
    public class SQLProperty
    {
        public string sEngine;
        public string sPrefix;
        public string sConnection;
        public string sWebSite;

        /// <summary>
        /// Each field starts empty, not null.
        /// </summary>
        public SQLProperty()
        {
            sEngine     = "";
            sPrefix     = "";
            sConnection = "";
            sWebSite    = "";
        }
    }
}
