/*
 * Builds the page footer from the site's sitemap: it adds the centering style once, fetches
 * sitemap.xml, clears the existing footer div, and fills a new AllFooter div with one link per loc
 * entry, separated by bullets.
 */
using System;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;
using ZendeNex;


namespace DrateVan
{
  [IgnoreNamespace]
  public static class BelriniaFooter
  {
    const string Css = @"
#AllFooter {
    text-align: center;
}
";

    public static void Load()
    {
      MyCss.AddStyleOnce(typeof(BelriniaFooter).FullName, Css);
      jQuery.Get("sitemap.xml", delegate(object data) {
        jQuery.Select("div.wsite-footer").Empty();
        jQueryObject content = jQuery.FromObject(data);
        string links = "";
        foreach (Element el in content.Find("loc")) {
          // The label comes from whatever Uri.End returns for the URL, cut at its first dot. If
          // that is "about.html", the label becomes "about", and "index" is shown as "home".
          string url = jQuery.FromElement(el).GetText().Replace("play.melnebex.com", "www.melnebex.com");
          string label = Uri.End(url);
          label = label.Split(".")[0];
          if (label == "index") label = "home";
          if (label != "index") {
            if (!String.IsNullOrEmpty(links))
              links += " &#8226; ";
            links += String.Format("<a href='{0}'>{1}</a>", url, label);
          }
        }
        jQuery.FromHtml(@"<div id='AllFooter'/>").AppendTo("div.wsite-footer")
          .Append(links);
      });
    }
  }
}
