/*
 * Names the content kinds a script context can hold; Unknown is the default.
 */
namespace Kea.Shared
{
    public enum ContentFormat
    {
        Unknown, Definition, CSharp, IronPython, Python3
    }
}
