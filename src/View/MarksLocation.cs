/*
 * The two placements for marks are up and down.
 */
namespace Galtevik.View
{
    public enum MarksLocation
    {
        Up,
        Down
    }
}
