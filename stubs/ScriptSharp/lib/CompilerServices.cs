// Stand-in declaration for Script#'s library: the attributes src/ uses, plus ScriptTemplate for this stand-in's lib.
namespace System.Runtime.CompilerServices {
    public sealed class IgnoreNamespaceAttribute : Attribute { }
    public sealed class PreserveCaseAttribute : Attribute { }
    public sealed class PreserveNameAttribute : Attribute { }
    public sealed class ImportedAttribute : Attribute { }
    public sealed class AlternateSignatureAttribute : Attribute { }
    /// <summary>The member's or type's name in script.</summary>
    public sealed class ScriptNameAttribute : Attribute { public ScriptNameAttribute(string name) { } }
    /// <summary>Script written in place of a use: {this} is the receiver, {0}.. the arguments, {*SEP} all arguments joined by SEP.</summary>
    public sealed class ScriptTemplateAttribute : Attribute { public ScriptTemplateAttribute(string template) { } }
}
namespace System.Serialization {
    using System.Runtime.CompilerServices;
    [ScriptName("JSON")]
    public static class Json {
        public static extern string Stringify(object o);
        public static extern string Stringify(object o, Func<string, object, object> replacer);
        public static extern string Stringify(object o, Func<string, object, object> replacer, string indent);
        public static extern object Parse(string json);
    }
}
