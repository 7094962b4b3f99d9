using GALRALIX.Connector.Desktop.Core;

namespace Desktop.Core.Tests;

public class NavigationPolicyTests
{
    [Theory]
    [InlineData(NavigationPolicy.Home)]
    [InlineData("http://127.0.0.1:5208/Setup/Welcome?step=2#top")]
    public void ServiceAddressesLoadInTheWindow(string address) =>
        Assert.Equal(NavigationTarget.Application, NavigationPolicy.Classify(address));

    [Fact]
    public void SecurePublicSitesOpenInTheBrowser() =>
        Assert.Equal(NavigationTarget.ExternalBrowser, NavigationPolicy.Classify("https://example.com/ajuda"));

    [Theory]
    [InlineData("/Setup/Welcome")] // relative
    [InlineData("http://admin:secret@127.0.0.1:5208/")] // login details
    [InlineData("http://127.0.0.1:5209/")] // another local port
    [InlineData("http://localhost:5208/")] // the service only under its IP literal
    [InlineData("https://127.0.0.1:5208/")] // secure but an IP literal
    [InlineData("https://localhost/")] // secure but loopback
    [InlineData("http://example.com/")] // public but not secure
    [InlineData("file:///C:/Windows/win.ini")]
    public void EverythingElseIsBlocked(string address) =>
        Assert.Equal(NavigationTarget.Blocked, NavigationPolicy.Classify(address));
}
