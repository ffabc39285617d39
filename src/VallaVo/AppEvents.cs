/*
 * Defines jQuery event name strings, each namespaced with ".VallaVo".
 */
using jQueryApi;
using System.Html;
namespace VallaVo {
    public class AppEvents {
        public const string AppFocusEv = "AppFocus.VallaVo";
        public const string SaveAll = "AppSaveAll.VallaVo";
    }
}
