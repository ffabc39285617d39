/*
 * Empty type that Cb uses as the clipboard object, read and written through a dictionary view.
 */
using System.Html;

namespace ZendeNex {
    public class SqlThingsClipboard {
        public SqlThingsClipboard() {
        }
    }
}
