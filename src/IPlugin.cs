/*
 * Plugins implementing this contract give the host a WPF Window.
 */
using System.Windows;

namespace Galtevik
{
    public interface IPlugin
    {
        Window PluginWindow { get; }
    }
}
