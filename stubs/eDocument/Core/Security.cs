// Stand-in for the eDocument forms engine (eDocument.Viewer): the security namespace that plug-ins
// import. Nothing in it is called yet.
namespace eDocument.Core.Security
{
    internal static class SecurityNamespace
    {
    }
}
