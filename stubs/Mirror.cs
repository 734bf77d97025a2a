// Stand-in helper: points the addresses the code names at this machine (shared setting MIRROR_URL).
using System;

namespace BrilaVikFenrisBrilaVik.Http
{
    internal static class Mirror
    {
        /// <summary>
        /// scheme://HOST/PATH?QUERY becomes $MIRROR_URL/HOST/PATH?QUERY; unset, the address stays.
        /// </summary>
        internal static string Resolve(string url)
        {
            string mirror = Environment.GetEnvironmentVariable("MIRROR_URL");
            if (string.IsNullOrEmpty(mirror))
            {
                return url;
            }
            Uri uri = new Uri(url);
            return mirror.TrimEnd('/') + "/" + uri.Host + uri.PathAndQuery;
        }
    }
}
