using FenmeTor.Windows.Services;
using Xunit;

namespace FenmeTor.Windows.Tests;

/// <summary>
/// LocalApplicationData follows XDG_DATA_HOME on Linux, so each test points it at a folder of its
/// own and no real saved Box is touched.
/// </summary>
public sealed class OriginStoreTests : IDisposable
{
    private readonly string dataFolder = Directory.CreateTempSubdirectory("fenmetor-").FullName;

    public OriginStoreTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataFolder);

    [Fact]
    public void SavedOriginIsLoadedByANewStoreUntilCleared()
    {
        Assert.Null(new OriginStore().Load());

        new OriginStore().Save("https://box.company.ru");
        Assert.Equal("https://box.company.ru", new OriginStore().Load());

        new OriginStore().Clear();
        Assert.Null(new OriginStore().Load());
    }

    [Fact]
    public void MalformedSettingsLoadAsNothingSaved()
    {
        var store = new OriginStore();
        File.WriteAllText(Path.Combine(dataFolder, "FenmeTor", "settings.json"), """{"origin": """);

        Assert.Null(store.Load());
    }

    public void Dispose() => Directory.Delete(dataFolder, recursive: true);
}
