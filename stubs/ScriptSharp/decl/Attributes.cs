// Stand-in declarations for the Script# compiler's attributes: the ones src/ writes itself
// (Script#'s own), and the two that the stand-in translator (Program.cs) reads on these
// declarations to know how a member maps to JavaScript.
using System;

// Script#'s own, used in src/: in the global namespace, since some src/ files use them with only
// `using System;` and others with only `using System.Runtime.CompilerServices;`.
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
public sealed class IgnoreNamespaceAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
public sealed class AlternateSignatureAttribute : Attribute { }
[AttributeUsage(AttributeTargets.All)]
public sealed class PreserveCaseAttribute : Attribute { }
[AttributeUsage(AttributeTargets.All)]
public sealed class PreserveNameAttribute : Attribute { }
[AttributeUsage(AttributeTargets.All)]
public sealed class ScriptNameAttribute : Attribute {
    public ScriptNameAttribute(string name) { }
}
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum | AttributeTargets.Interface | AttributeTargets.Delegate)]
public sealed class ImportedAttribute : Attribute { }

namespace System.Runtime.CompilerServices {
    // The stand-in's own.
    /// <summary>
    /// On a static member of a declared type: the JavaScript expression that stands for it
    /// ("document", "$"); a call on it keeps its arguments.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class ScriptAliasAttribute : Attribute {
        public ScriptAliasAttribute(string alias) { }
    }
    /// <summary>
    /// On a declared method, property, indexer or constructor: inline JavaScript. {this} is the
    /// instance, {0}, {1}.. the arguments, {*} all arguments (a params array expanded) joined by
    /// commas, {value} the value a setter is given.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class ScriptTemplateAttribute : Attribute {
        public ScriptTemplateAttribute(string template) { }
    }
}
