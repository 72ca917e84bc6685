/*
 * A tool call's name and arguments, passed to the run delegate.
 */
using System.Collections.Generic;

namespace Revit2020Mcp
{
    public sealed class Request
    {
        public string name;
        public Dictionary<string, object> args;
    }
}
