/*
 * Declares an empty sealed class with no members.
 */
namespace ALBELOR.AV.Interop
{
    public sealed class WinApi
    {
    }
}
