/*
 * Groups of tab page views; CANopenBasicViews is the zero default value.
 */
namespace CANopentool
{
    public enum TabPageViewGroup
    {
        CANopenBasicViews,

        IxBaudrateAndNodeIdChangeView,
    }
}
