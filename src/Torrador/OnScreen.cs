/*
 * Holds a box's position and size, with Uninitialized marking coordinates not yet set.
 * GetMetricsFrom fills every field from an element. TransAbsoTo turns the document position in
 * aTop and aLeft into top and left relative to the element's offset parent. ApplyTo writes top,
 * left, width and height onto the element and then styles its child divs. Each public method
 * returns this so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Html;
using System.Runtime.CompilerServices;
using jQueryApi;


namespace Torrador
{
  [IgnoreNamespace]
  public class OnScreen
  {
    /// <summary>
    /// Sentinel for unset coordinates; Defaults replaces it before any position is used.
    /// </summary>
    public static int Uninitialized = -999999;

    public double aLeft = Uninitialized;
    public double aTop = Uninitialized;
    public double height = 100;
    public double left = Uninitialized;
    public Dictionary<string, object> css;
    public string style;
    public double top = Uninitialized;
    public double width = 100;
    public double fontSize;
    public double lineHeight;

    /// <summary>
    /// Unset top and left become 0, and unset document positions become the element's current
    /// offset.
    /// </summary>
    void Defaults(jQueryObject el)
    {
      top = (top == Uninitialized) ? 0 : top;
      left = (left == Uninitialized) ? 0 : left;
      aTop = (aTop == Uninitialized) ? el.GetOffset().Top : aTop;
      aLeft = (aLeft == Uninitialized) ? el.GetOffset().Left : aLeft;
    }

    public OnScreen ApplyTo(jQueryObject el)
    {
      Defaults(el);
      el.CSS(new Dictionary(
          "top", top,
          "left", left,
          "width", width,
          "height", height
          ));
      return ApplyStyles(el);
    }

    public OnScreen TransAbsoTo(jQueryObject el)
    {
      Defaults(el);
      jQueryPosition offset = el.OffsetParent().GetOffset();
      // With aTop 250 and the offset parent at 100, top becomes 150.
      top = aTop - offset.Top;
      left = aLeft - offset.Left;
      return this;
    }

    public OnScreen ApplyStyles(jQueryObject el)
    {
      if (!String.IsNullOrEmpty(style))
        el.Children("div").Attribute("style", style);
      if (css != null)
        el.Children("div").CSS((Dictionary)css);
      return this;
    }

    public OnScreen GetMetricsFrom(jQueryObject el)
    {
      jQueryPosition offset = el.GetOffset();
      aTop = top = offset.Top;
      aLeft = left = offset.Left;
      width = el.GetOuterWidth();
      height = el.GetOuterHeight();
      // Font size and line height are parsed as numbers, so "16px" gives 16.
      fontSize = Number.ParseDouble(el.GetCSS("font-size"));
      lineHeight = Number.ParseDouble(el.GetCSS("line-height"));
      return this;
    }
  }
}
