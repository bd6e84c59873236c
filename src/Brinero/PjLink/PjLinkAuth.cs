using System;
using System.Security.Cryptography;
using System.Text;

namespace Brinero.PjLink;

/// <summary>
/// PJLink command authentication digest: seed ++ password is hashed with the generation the
/// device offered in its greeting.
/// </summary>
public static class PjLinkAuth
{
    /// <summary>
    /// Lowercase hex digest of (<paramref name="seed"/> + <paramref name="password"/>) under the
    /// given generation — 32 hex chars for MD5, 64 for SHA256. The input is encoded as ASCII;
    /// null is returned if hashing fails.
    /// </summary>
    public static string? ComputeDigest(string seed, string password, PjLinkAuthGeneration generation)
    {
        try
        {
            byte[] bytes = Encoding.ASCII.GetBytes(seed + password);
            byte[] hash = generation == PjLinkAuthGeneration.Sha256
                ? SHA256.HashData(bytes)
                : MD5.HashData(bytes);
            return Convert.ToHexString(hash).ToLowerInvariant();
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Decide the generation to hash with. <see cref="PjLinkAuthMode.Md5"/> /
    /// <see cref="PjLinkAuthMode.Sha256"/> force it regardless of the greeting;
    /// any other mode follows the device's offer.
    /// </summary>
    public static PjLinkAuthGeneration ResolveGeneration(PjLinkAuthMode mode, PjLinkAuthGeneration offered)
    {
        return mode switch
        {
            PjLinkAuthMode.Md5 => PjLinkAuthGeneration.Md5,
            PjLinkAuthMode.Sha256 => PjLinkAuthGeneration.Sha256,
            _ => offered,
        };
    }
}
