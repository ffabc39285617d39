/*
 * Builds a jQuery table from a list of dictionaries. The first row's keys become the header cells,
 * and every row becomes cells in its own key order. Columns named in the skip list are left out of
 * both.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using System.Html.Data.Files;
using System.Serialization;
using jQueryApi;

namespace ZendeNex
{
    public static class Tables
    {
        [AlternateSignature]
        public static extern jQueryObject AsTable(List<Dictionary> list);

        public static jQueryObject AsTable(List<Dictionary> list, TableOptions opt)
        {
            // Both the options and the skip list default, so callers may pass null for either.
            opt = opt ?? new TableOptions();
            opt.skip = opt.skip ?? new List<string>();
            jQueryObject table = jQuery.FromHtml("<table/>");
            int rowCount = 0;
            foreach (Dictionary row in list)
            {
                jQueryObject tr;
                // Only the first row writes the header, so later rows line up only if they share
                // its keys and their order.
                if (rowCount++ == 0)
                {
                    tr = jQuery.FromHtml("<tr/>").AppendTo(table);
                    foreach (KeyValuePair<string, object> kv in row)
                    {
                        if (!opt.skip.Contains(kv.Key))
                            jQuery.FromHtml("<th/>").Text(kv.Key).AppendTo(tr);
                    }
                }
                tr = jQuery.FromHtml("<tr/>").AppendTo(table);
                foreach (KeyValuePair<string, object> kv in row)
                {
                    if (!opt.skip.Contains(kv.Key))
                        jQuery.FromHtml("<td/>").Text((kv.Value ?? "").ToString()).AppendTo(tr);
                }
            }
            // An empty list gives a table with no rows at all.
            return table;
        }
    }

    public sealed class TableOptions
    {
        public List<string> skip;
    }

}
