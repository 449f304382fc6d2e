/*
 * Holds the native dynamic library's file name as a constant.
 */
namespace DorveLio
{
    static class Import
    {
        public const string lib = "libdorvelio_rhino_plugin.dylib";
    }
}
