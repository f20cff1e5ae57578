using Evergreen.Core;
using Xunit;

namespace Evergreen.Tests;

/// <summary>One test a job, through the program's own code on the winget stand-in.</summary>
public sealed class JobTests : World
{
    [Fact]
    public void CheckFindsTheWaitingUpdate()
    {
        Start();
        Check();

        var update = Assert.Single(Engine.Updates);
        Assert.Equal(("Acme.Editor", "1.0", "2.0", "winget"), (update.Id, update.Installed, update.Available, update.Source));
        Assert.True(App("Acme.Viewer").Tracked && !App("Acme.Viewer").HasUpdate);
        Assert.False(Engine.Snap.Apps.Single(a => a.Name == "Printer Driver").Tracked);
        Assert.Equal(3, Db.GetState<Snapshot>("snapshot")!.Apps.Count);
    }
}
