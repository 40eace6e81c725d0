/*
 * The two kinds of special mark a line can carry.
 */
namespace Galtevik.ViewModel
{
    internal enum LineSpecialMark
    {
        ExclamationMark,
        TextBoxSymbolMark
    }
}
