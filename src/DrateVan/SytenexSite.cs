/*
 * Holds back callbacks until jQuery has loaded. Ready keeps deferring itself through Snsb.Defer
 * until window.jQuery exists as a function and the optional test passes. It then sets the static
 * _ready flag, so every later call only re-points $ and defers the callback. SytenexReady and
 * ReadyAw pass no test.
 */
using System;
using jQueryApi;
using ZendeNex;
using System.Runtime.CompilerServices;
namespace DrateVan {
    public static class SytenexSite {
        /// <summary>
        /// Set by the first check that passes and never cleared, so the jQuery and test checks run
        /// only until then.
        /// </summary>
        private static bool _ready;

        public static bool SytenexTestReady() {
            if (!FbApi.Initialized) return false;
            return true;
        }
        
        public static void SytenexReady(Action fn) {
            Ready(fn, null);
        }

        /// <summary>
        /// Retries by deferral until jQuery is a function and testReady, when given, returns true, then
        /// runs fn once $ points at jQuery;
        /// later calls run straight away.
        /// </summary>
        public static void Ready(Action fn, Func<bool> testReady) {
            if (_ready) {
                Script.Literal("window.$ = window.jQuery");
                Snsb.Defer(fn);
            } else if (!(bool)Script.Literal("window.jQuery") || (string)Script.Literal("typeof(window.jQuery)") != "function") {
                Snsb.Defer(() => Ready(fn, testReady));
            } else if (testReady != null && !testReady()) {
                Snsb.Defer(() => Ready(fn, testReady));
            }
            else {
                Script.Literal("window.$ = window.jQuery");
                _ready = true;
                Snsb.Defer(delegate {
                    // Repeated inside the deferred call so $ still names jQuery when fn runs, even
                    // if other code ran in between.
                    Script.Literal("window.$ = window.jQuery");
                    fn();
                });
            }
        }

        public static void ReadyAw(Await awp) {
            Ready(delegate { awp.Done(); }, null);
        }
    }
}
