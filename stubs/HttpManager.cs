// Stand-in for the outside BrilaVikFenrisBrilaVik.Http.HttpManager: a plain HTTP GET.
using System;
using System.Net;

namespace BrilaVikFenrisBrilaVik.Http
{
    public class HttpManager
    {
        /// <summary>
        /// Returns the body of a GET on url; on failure sets ex and returns null.
        /// </summary>
        public string GetHttpContent(string url, ref Exception ex)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    return client.DownloadString(Mirror.Resolve(url));
                }
            }
            catch (Exception e)
            {
                ex = e;
                return null;
            }
        }
    }
}
