/*
 * Carries output text, applied rule ids and a sentence-punctuation-preserved flag.
 */
using System.Security.Cryptography;

namespace GalvaRa.Core;

internal sealed record LiteralDictionaryResult(
    string Text,
    IReadOnlyList<string> AppliedRuleIds,
    bool SentencePunctuationPreserved);
