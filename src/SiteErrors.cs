/*
 * Two exception types signal site failures; a rejection can carry a ProtectionRequired flag,
 * defaulting false.
 */
using System;

internal sealed class SiteUnavailable : Exception {}
internal sealed class SiteRejected : Exception {
public readonly bool ProtectionRequired;
public SiteRejected (bool protectionRequired = false) {
ProtectionRequired = protectionRequired;
}
}
