using System;

namespace ZendeNex
{
    public static class Strings
    {
        /// <summary>
        /// Now in local time as yyyy-MM-dd HH:mm:ss.
        /// </summary>
        public static string StdDate()
        {
            return (string)Script.Literal("new Date(new Date().getTime() - new Date().getTimezoneOffset() * 60000).toISOString().substr(0, 19).replace('T', ' ')");
        }
    }
}
