using System;

namespace ZendeNex
{
    public static class Encoder
    {
        /// <summary>
        /// Base64 of the text's UTF-8 bytes, as the back end decodes content64.
        /// </summary>
        public static string Encode64(string text)
        {
            return (string)Script.Literal("btoa(unescape(encodeURIComponent({0})))", text);
        }
    }
}
