/*
 * A reference cell shows either the ok or the notOk icon.
 */
namespace Galtevik.ViewModel
{
    internal enum ReferenceCellIcon
    {
        ok,
        notOk
    }
}
