/*
 * Replaces an element's own title with a styled tooltip shown in the top window's body. AddTo adds
 * the CSS once, marks the element and binds namespaced mouse handlers. On enter the title moves
 * into data "tipText" and a tooltip fades in. On move the tooltip follows the pointer, and on
 * leave the title comes back and the tooltip is removed. _activeTip tracks the hovered element so
 * ClearTips can undo an open tip. RemoveTip unbinds the handlers.
 */
using System;
using jQueryApi;
using System.Html;
namespace ZendeNex {
    public static class ToolTips {
        private const string Css = @"
.tooltip {
	display: none;
	position:absolute;
	border:1px solid #333;
	background-color:#161616;
	border-radius:5px;
	padding: 2px 10px;
	color:#fff;
	font-size:12px Arial;
	margin-top: -26px;
	margin-right: 0;
	vertical-align: middle;
	line-height: 25px;
	white-space: nowrap;
	overflow: visible;
    z-index: 99;
}
.tooltip:after {
	content: '';
	position: absolute;
	border-style: solid;
	border-width: 5px 9px 5px 0px;
	border-color: transparent #000;
	display: block;
	width: 0;
	z-index: 1;
	left: -9px;
	top: 9px;
}
";

        private static jQueryObject _activeTip;

        public static void AddTo(jQueryObject sel) {
            MyCss.AddStyleOnce(typeof(ToolTips).FullName, Css);

            // The tipAdded mark stops handlers being bound twice, and elements without a title get
            // none.
            if ((bool)sel.GetDataValue("tipAdded")) return;

            var title = sel.GetAttribute("title");
            if(String.IsNullOrEmpty(title)) return;

            sel.Data("tipAdded", true)
            .Off(".tooltip")
            .On("mouseenter.tooltip", delegate {
                var t = _activeTip = jQuery.This;
                string tipTxt = t.GetAttribute("title");
                // Taking the title off stops the browser's own tooltip from showing over the
                // styled one.
                t.Data("tipText", tipTxt).RemoveAttr("title");
                jQuery.FromHtml("<p class='tooltip AboveHider'></p>").Text(tipTxt)
                .AppendTo(Window.Top.Document.Body).FadeIn(400);
            }).On("mouseleave.tooltip", delegate {
                _activeTip = null;
                var t = jQuery.This;
                t.Attribute("title", (string)t.GetDataValue("tipText"));
                jQuery.Select(".tooltip", Window.Top.Document.Body).Remove();
            }).On("mousemove.tooltip", delegate(jQueryEvent e) {
                int pagex = 0, pagey = 0;
                // When the element's window is a frame, the offset of the current window's frame
                // element is added to the pointer position. A frame at (100, 50) with the pointer
                // at (10, 20) puts the tip at (135, 80).
                if (Snsb.JQWin(sel).FrameElement != null) {
                    var off = jQuery.FromElement(Window.FrameElement).GetOffset();
                    pagex = off.Left;
                    pagey = off.Top;
                }
                pagex += e.PageX + 25;
                pagey += e.PageY + 10;
                jQuery.Select(".tooltip", Window.Top.Document.Body)
                    .CSS(new {
                        top = pagey,
                        left = pagex
                    });
            });
        }

        public static void RemoveTip(jQueryObject el, bool keepTitle) {
            // Both branches reset the title, either from tipText or to blank. Only a marked
            // element also loses its handlers, its mark and any visible tooltip.
            if ((bool)el.GetDataValue("tipAdded")) {
                if (keepTitle) el.Attribute("title", (string)el.GetDataValue("tipText"));
                else el.Attribute("title", "");
                el.Off(".tooltip");
                el.RemoveData("tipAdded");
                jQuery.Select(".tooltip", Window.Top.Document.Body).Remove();
            } else {
                if (keepTitle) el.Attribute("title", (string)el.GetDataValue("tipText"));
                else el.Attribute("title", "");
            }

        }
        /// <summary>
        /// Acts only while a tip is hovered: it restores that title and removes every tooltip.
        /// </summary>
        public static void ClearTips() {
            if (_activeTip != null) {
                _activeTip.Attribute("title", (string)_activeTip.GetDataValue("tipText"));
                jQuery.Select(".tooltip", Window.Top.Document.Body).Remove();
                _activeTip = null;
            }
        }
    }
}
