/*
 * The mouse handling mode in effect, from none through dragging, panning and zooming.
 */
namespace Galtevik.View
{
    public enum MouseHandlingMode
    {
        None,
        DraggingRectangles,
        Panning,
        Zooming,
        DragZooming,
    }
}
