/*
 * A description is either synchronized or dirty, with nothing between.
 */
namespace Galtevik.Model
{
    public enum DescriptionSynchState { Synchronized, Dirty };
}
