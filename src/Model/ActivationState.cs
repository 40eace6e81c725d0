/*
 * Activation states, from no code entered through expired to perpetual.
 */
namespace Galtevik.Model
{
    internal enum ActivationState
    {
        ACNotEntered,
        ACNotValid,
        TimeLimited,
        Expired,
        Perpetual
    }
}
