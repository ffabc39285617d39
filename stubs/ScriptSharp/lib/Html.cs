// Stand-in declaration for Script#'s library: System.Html, only the members src/ uses.
using System.Runtime.CompilerServices;
namespace System.Html {
    [ScriptName("window")]
    public static class Window {
        public static Location Location;
        public static WindowInstance Self;
        public static WindowInstance Top;
        public static Element FrameElement;
        public static extern int SetTimeout(Action fn, int ms);
        public static extern int SetInterval(Action fn, int ms);
        public static extern void ClearTimeout(int id);
        public static extern void ClearInterval(int id);
        public static extern WindowInstance Open(string url, string name, string features);
    }
    public sealed class WindowInstance {
        public Location Location;
        public DocumentInstance Document;
        public Element FrameElement;
        public int InnerWidth;
        public int InnerHeight;
        public int PageYOffset;
    }
    [ScriptName("document")]
    public static class Document {
        public static Element Body;
        public static Element DocumentElement;
    }
    public sealed class DocumentInstance {
        public Element Body;
    }
    public class Element {
        public int OffsetWidth;
        public int ClientWidth;
        public int ClientHeight;
        public int ScrollTop;
        public Style Style;
        public DocumentInstance OwnerDocument;
    }
    /// <summary>
    /// Declares no members, though the browser's element style object has a property for each CSS
    /// property, so no style can be read or set through this type.
    /// </summary>
    public sealed class Style { }
    public sealed class Location {
        public string Href;
        public string Protocol;
        public string Hostname;
        [ScriptName("host")] public string HostnameAndPort;
        public string Pathname;
        public extern void Reload(bool force);
        public extern void Assign(string url);
    }
}
namespace System.Html.Data.Files { }
