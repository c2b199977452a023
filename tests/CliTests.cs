using Xunit;

public class CliTests {
    [Fact]
    public void C2_RefusesAnIncompleteInstall() {
        // The build output has no app two folders above it and no daemon beside it.
        var (code, output, error) = Programs.Run(Programs.Cli, "status");
        Assert.Equal(1, code);
        Assert.Equal("", output);
        Assert.Equal("cyvatec: Cyvatec Bot installation is incomplete. Reinstall the desktop app.\n", error);
    }
}
