namespace GalvaRa.Core;

using System.Collections.Generic;

/// <summary>A word that the Turkish spelling pass restored.</summary>
public sealed record TurkishSpellChange(string Before, string After);

/// <summary>The text after restoration together with the changes that produced it.</summary>
public sealed record TurkishSpellResult(string Text, IReadOnlyList<TurkishSpellChange> Changes);
