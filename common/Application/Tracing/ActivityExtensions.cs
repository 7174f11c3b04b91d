using System.Diagnostics;

namespace Melnolio.Common.Application.Tracing;

/// <summary>
/// Activity helpers
/// </summary>
public static class ActivityExtensions
{
    /// <summary>
    /// Records the exception as an event of the activity
    /// </summary>
    public static Activity AddExceptions(this Activity activity, Exception exception) =>
        activity.AddException(exception);
}
