/*
 * Browser helpers for focus, scrolling, window metrics and rotation. ScrollInViewAw decides
 * whether an element sits above or below the visible area and chains ScrollToPosAw with an event
 * trigger in an Await. It commits that chain into the caller's Await, so the caller continues only
 * after the scroll and the event. WindowHeight and DocumentScrollTop read three browser sources
 * and keep the smallest nonzero value. Rotate sets the first transform property, prefixed or
 * standard, that the element's style object has.
 */
using System;
using System.Collections.Generic;
using System.Html;
using jQueryApi;


namespace ZendeNex
{
  public static class Dom
  {
    public const string AfterScrollTopEv = "AfterScrollTopEv";
    public const string AfterScrollBottomEv = "AfterScrollBottomEv";

    public static void UnFocus()
    {
      // Clicks and focuses a throwaway input, then removes it, so focus leaves the current
      // element. It is placed at the current scroll top so focusing it does not scroll the page.
      jQuery.FromHtml(
        String.Format("<input type='text' style='position:absolute;top:{0}px;left:-1000px;'/>", DocumentScrollTop())
      ).AppendTo("body").Click().Focus().Remove();
    }

    public static void ScrollInViewAw(Await awp, jQueryObject el)
    {
      // A null element finishes the caller's Await at once.
      if (el == null) {
        awp.Done(); return;
      }

      int winHeight = WindowHeight();
      int winTop = DocumentScrollTop();
      int winBottom = winTop + winHeight;
      int objTop = el.GetOffset().Top;
      int objBottom = objTop + el.GetOuterHeight();
      if (objTop < winTop) {
        // Leaves 5px above the element but never goes below 0; objTop 3 scrolls to 0.
        new Await().AddAw(ScrollToPosAw, (int)Math.Max(objTop - 5, 0))
          .AddDx(delegate(Await aw) {
            jQuery.Document.Trigger(AfterScrollTopEv);
          })
          .Commit(awp);
      }
      else if (objBottom > winBottom) {
        // Puts the bottom 5px above the window edge but never scrolls past objTop. With winHeight
        // 600, objTop 900 and objBottom 1000 this gives 405. A tall element with objTop 100 gives
        // 100, keeping its top visible.
        new Await().AddAw(ScrollToPosAw, (int)Math.Min(objBottom - winHeight + 5, objTop))
          .AddDx(delegate(Await aw) {
            jQuery.Document.Trigger(AfterScrollBottomEv);
          })
          .Commit(awp);
      }
      else awp.Done();
    }

    public static void ScrollToPosAw(Await awp, int y)
    {
      // The animation runs on each matched element and its callback fires per element, so the flag
      // lets Done run only once.
      bool once = false;
      jQuery.Select("body,html,document").Animate(new Dictionary("scrollTop", y), 300, EffectEasing.Linear, delegate() {
        if (!once) {
          once = true;
          awp.Done();
        }
      });
    }

    public static int WindowHeight()
    {
      return FFilterResults(
          Script.IsValue(Window.Self.InnerHeight) ? Window.Self.InnerHeight : 0,
          Script.IsValue(Document.DocumentElement) ? Document.DocumentElement.ClientHeight : 0,
          Script.IsValue(Document.Body) ? Document.Body.ClientHeight : 0);
    }

    public static int DocumentScrollTop()
    {
      return FFilterResults(
         Script.IsValue(Window.Self.PageYOffset) ? Window.Self.PageYOffset : 0,
         Script.IsValue(Document.DocumentElement) ? Document.DocumentElement.ScrollTop : 0,
         Script.IsValue(Document.Body) ? Document.Body.ScrollTop : 0);
    }

    /// <summary>
    /// Returns the smallest nonzero of the three values, or 0 if all are zero. For 800, 0 and 1200
    /// it returns 800.
    /// </summary>
    static int FFilterResults(int nWin, int nDocel, int nBody)
    {
        Script.Literal(@"var n_result = {0} ? {0} : 0; if ({1} && (!n_result || (n_result > {1}))) n_result = {1};", nWin, nDocel);
        return (int)Script.Literal(@"{0} && (!n_result || (n_result > {0})) ? {0} : n_result;", nBody);
    }

    public static void Rotate(jQueryObject el, double angle)
    {
      string transform = "rotate(" + angle + "deg)";
      Style style = el[0].Style;
      // Only the first element's style is probed. Prefixed names are tried first and the standard
      // transform last; if none is present, nothing is set.
      if (((bool)Script.Literal(@"'-webkit-transform' in {0}", style))
          || ((bool)Script.Literal(@"'webkitTransform' in {0}", style)))
        el.CSS("-webkit-transform", transform);
      else if (((bool)Script.Literal(@"'MozTransform' in {0}", style))
          || ((bool)Script.Literal(@"'-moz-transform' in {0}", style))
          || ((bool)Script.Literal(@"'mozTransform' in {0}", style)))
        el.CSS("-moz-transform", transform);
      else if (((bool)Script.Literal(@"'-ms-transform' in {0}", style))
          || ((bool)Script.Literal(@"'msTransform' in {0}", style)))
        el.CSS("-ms-transform", transform);
      else if (((bool)Script.Literal(@"'-o-transform' in {0}", style))
          || ((bool)Script.Literal(@"'oTransform' in {0}", style)))
        el.CSS("-o-transform", transform);
      else if ((bool)Script.Literal(@"'transform' in {0}", style))
        el.CSS("transform", transform);
    }
  }
}
