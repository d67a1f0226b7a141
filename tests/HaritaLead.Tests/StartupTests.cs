/*
 * Checks that building the services creates the SQLite file and that a fresh install reports
 * unlicensed, NotActivated, with a hardware code starting "HL-".
 */
using HaritaLead.Core.Enums;
using HaritaLead.Core.Interfaces;
using Xunit;

namespace HaritaLead.Tests;

public class StartupTests
{
    [Fact]
    public async Task Start_creates_the_database_and_a_new_install_is_not_licensed()
    {
        await using var services = await TestServices.CreateAsync();

        Assert.True(File.Exists(Path.Combine(services.Folder, "haritalead.db")));
        var state = await services.Get<ILicenseClient>().GetCurrentStateAsync();

        Assert.False(state.IsLicensed);
        Assert.Equal(LicenseValidationStatus.NotActivated, state.Status);
        Assert.StartsWith("HL-", state.HwidDisplayCode);
    }
}
