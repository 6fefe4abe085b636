/*
 * Holds a required seed string plus optional session and subject strings, compared by value.
 */
using System.Collections.Generic;

namespace Torterix.Core
{
    /// <summary>
    /// Session and Subject default to empty strings when omitted.
    /// </summary>
    internal sealed record AfterDarkIdentity(string Seed, string Session = "", string Subject = "");
}
