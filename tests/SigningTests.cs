using System.Text;

public class SigningTests
{
    static readonly byte[] Body = Encoding.UTF8.GetBytes("{\"version\":\"1.2.3\"}");

    [Fact]
    public void ASignatureFromANewKeyVerifiesWithItsPublicHalf()
    {
        var (secret, shared) = Signing.NewKey();
        var signature = Signing.Sign(Body, secret);
        Assert.Equal(shared, Signing.PublicOf(secret));
        Assert.True(Signing.Verify(Body, signature, [shared]));
        // The embedded keys are not this one: refused, without throwing.
        Assert.False(Signing.Verify(Body, signature));
    }

    [Fact]
    public void RefusedForAnotherKeyAChangedBodyAndASignatureThatIsNotBase64()
    {
        var (secret, shared) = Signing.NewKey();
        var signature = Signing.Sign(Body, secret);
        Assert.False(Signing.Verify(Body, signature, [Signing.NewKey().Public]));
        Assert.False(Signing.Verify(Encoding.UTF8.GetBytes("{\"version\":\"9.9.9\"}"), signature, [shared]));
        Assert.False(Signing.Verify(Body, "not base64!", [shared]));
        // A bad key in the list is skipped, and the next one still verifies.
        Assert.True(Signing.Verify(Body, signature, ["AAAA", shared]));
    }
}
