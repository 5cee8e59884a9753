// Stand-in for the modding library's (Jotunn) Extensions namespace: the plug-in imports it but calls nothing in it.
namespace Jotunn.Extensions
{
    internal static class NamespaceMarker { }
}
