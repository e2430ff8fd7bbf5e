/*
 * Checks KdmValidityEval.Evaluate against a fixed window running from 1 to 31 March, at instants
 * before, inside, near the end of and after it. An unparseable start yields Unknown with its fixed
 * phrase.
 */
using SelreRa.Core.DCP;
using Xunit;

namespace SelreRa.Tests.Core;

public class KdmValidityEvalTests
{
    private const string From = "2024-03-01T00:00:00+00:00";
    private const string To = "2024-03-31T00:00:00+00:00";

    /// <summary>
    /// 28 February is before the window and 5 March is well inside it. 20 March is 11 days before
    /// the end and is expected to count as expiring soon. 1 April is past the end.
    /// </summary>
    [Theory]
    [InlineData("2024-02-28T12:00:00Z", KdmValidity.NotYetValid)]
    [InlineData("2024-03-05T00:00:00Z", KdmValidity.Valid)]
    [InlineData("2024-03-20T00:00:00Z", KdmValidity.ExpiringSoon)]
    [InlineData("2024-04-01T00:00:00Z", KdmValidity.Expired)]
    public void Evaluate_JudgesTheWindowAtTheInstant(string now, KdmValidity expected)
    {
        var v = KdmValidityEval.Evaluate(From, To, DateTimeOffset.Parse(now), out var phrase);

        Assert.Equal(expected, v);
        Assert.False(string.IsNullOrEmpty(phrase));
    }

    [Fact]
    public void Evaluate_UnreadableWindow_IsUnknown()
    {
        Assert.Equal(KdmValidity.Unknown, KdmValidityEval.Evaluate("soon", To, DateTimeOffset.UtcNow, out var phrase));
        Assert.Equal("validity unknown", phrase);
    }
}
