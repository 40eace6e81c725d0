/*
 * A serializable choice between displaying intensity or positivity index values.
 */
using System;

namespace Galtevik.ViewModel
{
    [Serializable]
    public enum DisplayValueType
    {
        Intensity,
        PositivityIndex
    }
}
