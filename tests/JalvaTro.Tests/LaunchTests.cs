/*
 * With no portal served, checks that launch tries the portal URL, toasts the failure, lands on the
 * status page with its three links, and exits on quit.
 */
namespace JalvaTro.Tests;

public class LaunchTests
{
    [Fact]
    public void Launch_ends_on_the_status_page_while_the_portal_cannot_be_reached()
    {
        using var host = new Host();
        host.Expect("load " + Portal.LaunchUrl);
        host.Expect("toast Unable to load Elraren: ");
        var status = host.Expect("html https://elraren.local/status/");
        Assert.EndsWith("links: elraren://retry, elraren://browser, elraren://mode-toggle", status);
        host.Send("quit");
        Assert.True(host.Exited());
    }
}
