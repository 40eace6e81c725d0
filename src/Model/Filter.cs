/*
 * Holds four private double values: a threshold, a difference and a from–to range.
 */
namespace Galtevik.Model
{
    class Filter
    {
        private double Threshold;
        private double Diff;
        private double From;
        private double To;
    }
}
