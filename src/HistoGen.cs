/// <summary>
/// Releases what histogram generation holds when a MoodMachine is disabled. Nothing in the project
/// builds a histogram yet, so there is nothing to release.
/// </summary>
public static class HistoGen
{
    public static void Dispose()
    {
    }
}
