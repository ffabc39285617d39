/*
 * Loads the site toolbar and logs an event before and after it, so the log brackets the whole
 * load.
 */
using System;
using System.Runtime.CompilerServices;
using jQueryApi;
using ZendeNex;
using DrateVan;

namespace VallaVo {
    [IgnoreNamespace]
    public static class VallaVoMain {
        public static void Load() {
            Inform.Event(Script.Literal("arguments"), "VallaVoMain begin");
            BelriniaSite.LoadToolbar();
            Inform.Event(Script.Literal("arguments"), "VallaVoMain end");
        }
    }
}
