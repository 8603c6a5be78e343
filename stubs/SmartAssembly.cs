// Stand-in for SmartAssembly.Attributes (the obfuscator's attributes; no package is served here).
// The attribute marks a type that the obfuscator must leave alone; on its own it does nothing.
using System;

namespace SmartAssembly.Attributes
{
    public sealed class DoNotObfuscateAttribute : Attribute
    {
    }
}
