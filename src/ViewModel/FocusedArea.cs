/*
 * Which area holds focus: none, protocol or results.
 */
namespace Galtevik.ViewModel
{
    internal enum FocusedArea
    {
        none,
        protocol,
        results
    }

}
