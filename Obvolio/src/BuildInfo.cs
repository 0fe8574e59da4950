/// <summary>
/// Exposes one fixed UTC timestamp as a static field for other code to read.
/// </summary>
internal static class BuildInfo
{
	public static System.DateTime Date = new System.DateTime(2023, 1, 17, 0, 9, 13, System.DateTimeKind.Utc);
}
