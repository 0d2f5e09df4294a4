/*
 * Supplies a fixed bearer token and expiry to Azure SDK clients as a TokenCredential; both token
 * methods return the stored value whatever scopes or cancellation token are passed.
 */
using Azure;
using Azure.Core;

namespace PriveRex.Managers;
public class BearerTokenCredential : TokenCredential
{
    private AccessToken accesstoken;
    public BearerTokenCredential(string token, DateTimeOffset dateTimeOffset)
    {
        accesstoken = new(token, dateTimeOffset);
    }

    public string AccessToken => accesstoken.Token;
    public override AccessToken GetToken(TokenRequestContext requestContext,
        CancellationToken cancellationToken) => accesstoken;

    public override ValueTask<AccessToken> GetTokenAsync(TokenRequestContext requestContext,
        CancellationToken cancellationToken) =>
        new(accesstoken);
}
