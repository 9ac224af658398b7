/*
 * Immutable text edit: a start position, a length and replacement text.
 */
namespace GalvaRa.Core;

public sealed record U8PlanDuzenleme(int Baslangic, int Uzunluk, string Hedef);
