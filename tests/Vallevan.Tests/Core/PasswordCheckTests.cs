using System.Net;
using Vallevan.Core.Modules.Common;
using Vallevan.Core.Security;
using Xunit;

namespace Vallevan.Tests.Core;

public class PasswordCheckTests
{
    /// <summary>Answers every request with a fixed body and keeps the requests; nothing leaves the process.</summary>
    private sealed class RangeReply(string body) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
        }
    }

    [Fact]
    public async Task Check_SendsOnlyHashPrefix_CountsSuffix_WipesPassword()
    {
        // SHA-1("password") = 5BAA6 1E4C9B93F3F0682250B6CF8331B7EE68FD8
        var reply = new RangeReply("0018A45C4D1DEF81644B54AB7F969B88D65:0\r\n1E4C9B93F3F0682250B6CF8331B7EE68FD8:42\r\n");
        var module = new PasswordCheckModule(() => new PasswordLeakChecker("1.0", reply));
        var secret = "password".ToCharArray();

        var result = await module.CheckAsync(secret, CancellationToken.None);
        Assert.Equal(42, result.Count);
        Assert.True(result.Seen);
        var sent = Assert.Single(reply.Requests);
        Assert.EndsWith("/range/5BAA6", sent.RequestUri!.AbsoluteUri);
        Assert.True(sent.Headers.Contains("Add-Padding"));
        Assert.All(secret, c => Assert.Equal('\0', c));

        var garbled = new PasswordCheckModule(() => new PasswordLeakChecker("1.0", new RangeReply("<html>")));
        await Assert.ThrowsAsync<PasswordCheckException>(() => garbled.CheckAsync("x".ToCharArray(), CancellationToken.None));
    }
}
