using System.Collections.Generic;

namespace Torterix.Core
{
    public sealed record AfterDarkCatalog(string Pack, List<AfterDarkCharacter> Characters, string Grant);
    /// <summary>
    /// AccessSource is "subscription" when a caller leaves it out; every other claim must be
    /// supplied.
    /// </summary>
    public sealed record AfterDarkClaims(int V, string Iss, string Aud, string Sub, string Device, string Pack, long Iat, long Exp, int Revision, bool Paid, bool Adult, string Consent, string Environment, string AccessSource = "subscription");
    /// <summary>
    /// Only Seed is required; Session and Subject default to empty strings.
    /// </summary>
    internal sealed record AfterDarkIdentity(string Seed, string Session = "", string Subject = "");
}
