using System;

/// <summary>
/// Holds a fixed UTC timestamp recorded as the build date.
/// </summary>
internal static class BuildInfo
{
    public static DateTime Date = new DateTime(2023, 1, 17, 0, 9, 13, DateTimeKind.Utc);
}
