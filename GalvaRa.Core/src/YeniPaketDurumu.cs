/*
 * Immutable record of a package's source, outcome, reason, version and SHA-256.
 */
namespace GalvaRa.Core;

public sealed record YeniPaketDurumu(
    string Kaynak,
    string Sonuc,
    string Neden,
    string Surum,
    string Sha256);
