// Stand-in for the two contract types that an InfoPath form's code-behind names: VSTA's
// EntryPointAttribute, which marks the class InfoPath creates, and System.AddIn.Contract's
// IRemoteArgumentArrayContract, which Debian's Mono lacks. The form calls no member of either.
using System;

namespace Microsoft.VisualStudio.Tools.Applications.Contract
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EntryPointAttribute : Attribute
    {
        public EntryPointAttribute(int entryPoint)
        {
        }
    }
}

namespace System.AddIn.Contract.Collections
{
    public interface IRemoteArgumentArrayContract
    {
    }
}
