/*
 * Adds the custom stylesheet tag, points the logo link at the configured site URL, lets custom
 * HTML blocks overflow vertically, and loads the jQuery UI script.
 */
using System;
using System.Runtime.CompilerServices;
using ZendeNex;
using jQueryApi;


namespace DrateVan
{
  [IgnoreNamespace]
  public static class GameCommon
  {
    public static void Init()
    {
      MyCss.AddStyleTag("/files/belrinia/css/custom.css");
      jQuery.Select("#logo a").Attribute("href", Project.Config.MelneBexUrl);
      jQuery.Select("div.wcustomhtml").CSS("overflow-y", "visible");
      jQuery.GetScript("//ajax.googleapis.com/ajax/libs/jqueryui/1/jquery-ui.min.js");
    }
  }
}
