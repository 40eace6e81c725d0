/*
 * A serializable proxy setting: none, system default or manual.
 */
using System;

namespace Galtevik.ViewModel
{
    [Serializable]
    public enum ProxyType
    {
        None,
        SystemDefault,
        Manual
    }
}
