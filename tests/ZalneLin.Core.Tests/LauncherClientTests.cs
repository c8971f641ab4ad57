/*
 * Checks that LauncherClient refuses an address outside UrlPolicy.Galdetra before sending any
 * request, and that it fails with UpdateException on an error status or an oversized body.
 */
using ZalneLin.Core;

namespace ZalneLin.Core.Tests;

public sealed class LauncherClientTests
{
    readonly FakeServer server = new();

    [Fact]
    public async Task An_address_outside_the_policy_is_refused_before_any_request()
    {
        await Assert.ThrowsAsync<UpdateException>(
            () => server.Client().GetNewsJsonAsync(new Uri("https://baska.example/launcher/feed.json"), default));

        Assert.Empty(server.Log);
    }

    [Theory]
    [InlineData(null)]
    [InlineData(2 * 1024 * 1024 + 1)]
    public async Task An_error_status_or_an_oversized_body_fails(int? bodySize)
    {
        if (bodySize is { } size)
            server.Bodies[Endpoints.News.AbsoluteUri] = new byte[size];

        await Assert.ThrowsAsync<UpdateException>(() => server.Client().GetNewsJsonAsync(Endpoints.News, default));
    }
}
