/*
 * Reads a JWT string into a JsonWebToken so that LicenseService can pull subscription claims from
 * the license token.
 */
using Microsoft.IdentityModel.JsonWebTokens;

namespace CynoRia.Helpers;

public static class JwtDecoder
{
    public static JsonWebToken DecodeJwt(string jwtToken)
    {
        var handler = new JsonWebTokenHandler();

        // Malformed input becomes an ArgumentException here, and LicenseService catches it and
        // returns null.
        if (!handler.CanReadToken(jwtToken))
        {
            throw new ArgumentException("Invalid JWT token", nameof(jwtToken));
        }

        return handler.ReadJsonWebToken(jwtToken);
    }
}
