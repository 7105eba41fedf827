// Stand-in for AutoCAD's Runtime namespace: only what src/ uses.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; private set; }
    }

    public class RXClass
    {
        public string DxfName { get; internal set; }
    }
}
