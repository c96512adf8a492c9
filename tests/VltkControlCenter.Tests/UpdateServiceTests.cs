using Velopack;
using VltkControlCenter.Licensing;
using VltkControlCenter.Services;

namespace VltkControlCenter.Tests;

public class UpdateServiceTests
{
    [Fact]
    public async Task CheckAsync_reports_not_installed_for_a_relative_url_and_for_a_build_that_is_not_installed()
    {
        // A relative UpdateUrl is turned away, with a message starting "Update URL".
        var relative = await new UpdateService(new CommercialOptions { UpdateUrl = "updates/" }).CheckAsync();
        Assert.False(relative.Available);
        Assert.False(relative.Installed);
        Assert.StartsWith("Update URL", relative.Message);

        // As Bootstrapper does before anything else.
        VelopackApp.Build().Run();
        // The test build is not an installed copy, so it must report not installed even with an
        // absolute URL.
        var notInstalled = await new UpdateService(new CommercialOptions { UpdateUrl = "http://localhost:9/" }).CheckAsync();
        Assert.False(notInstalled.Available);
        Assert.False(notInstalled.Installed);
        Assert.StartsWith("Güncelleme SADECE", notInstalled.Message);
    }
}
