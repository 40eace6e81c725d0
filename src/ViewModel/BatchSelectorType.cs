/*
 * A batch selector is shown as a text box, combo box or text block.
 */
namespace Galtevik.ViewModel
{
    internal enum BatchSelectorType
    {
        TextBox,
        ComboBox,
        TextBlock
    }
}
