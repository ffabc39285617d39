/*
 * Builds an exception for a failed jQuery Ajax call from the message, path, status text, HTTP
 * status and caller arguments, and passes log entries on to Snsb.Ping.
 */
using System;
using jQueryApi;

namespace ZendeNex
{
    public static class LocalExceptions
    {
        public static Exception AjaxError(string msg, string path, jQueryXmlHttpRequest request, string textStatus, object fnArgs)
        {
            return new Exception(String.Format("{0}: {1} {2} (HTTP {3}) in {4}", msg, path, textStatus, request.Status, fnArgs));
        }

        /// <summary>
        /// Sends the item to the action log.
        /// </summary>
        public static void SaveLog(string item, string msg)
        {
            Snsb.Ping(item, msg);
        }
    }
}
