/*
 * Finds resources under the base name SqlSharp.Resource in this assembly.
 */
using System.Resources;

namespace SqlSharp
{
    internal static class Resource
    {
        internal static readonly ResourceManager ResourceManager = new ResourceManager(typeof(Resource));
    }
}
