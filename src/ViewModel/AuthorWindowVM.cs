/*
 * Holds a single settable Name for binding, without change notification.
 */
namespace Galtevik.ViewModel
{
    class AuthorWindowVM
    {
        public string Name { get; set; }
    }
}
