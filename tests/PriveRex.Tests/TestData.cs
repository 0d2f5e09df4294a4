using PriveRex.Managers.Distribution;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriveRex.Tests;

/// <summary>
/// Each test that touches the program's data gets a fresh data folder through the same setting the
/// program reads (PRIVEREX_APPDATA).
/// </summary>
public static class TestData
{
    public static string NewRoot()
    {
        Environment.SetEnvironmentVariable("PRIVEREX_APPDATA", Directory.CreateTempSubdirectory("privex-data").FullName);
        return DistributionData.Root;
    }

    public static async Task<bool> WaitFor(Func<bool> condition, int seconds = 10)
    {
        for (var i = 0; i < seconds * 10 && !condition(); i++)
        {
            await Task.Delay(100);
        }
        return condition();
    }
}
