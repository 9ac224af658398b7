/*
 * Builds, once per type argument, the regular expressions the term rules use to find phonetic or
 * misspelled renderings of tech terms in mostly Turkish text and rewrite them to canonical forms
 * such as Claude, RAG, Llama or n8n. Character-level building blocks come first. Keyword lists are
 * then turned into pattern sources with Guard and joined by alternation. Those sources are
 * compiled through Pattern into context regexes, which the ordered rule arrays then reference. A
 * last group handles literals such as URLs, paths and file names, plus words, suffixes and
 * initialisms.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace GalvaRa.Core.Text;

public static partial class TermRulesV4
{
    private static partial class RuleSet<T>
    {
        /// <summary>
        /// Ordered rules that pair a pattern with one fixed replacement string; each entry carries
        /// an identifier, the compiled pattern, the replacement and a flag.
        /// </summary>
        private static readonly TextRule[] TextRules;
        /// <summary>
        /// Ordered rules whose replacement is computed by a delegate from the match and the
        /// sentence; some entries also take a context regex as a fifth argument.
        /// </summary>
        private static readonly SentenceRule[] SentenceRules;

        /// <summary>
        /// Because RuleSet&lt;T&gt; is generic, this constructor runs separately for each T, so Bmp
        /// and non-Bmp instantiations hold independent copies of every field. Assignment order
        /// matters: later sources are concatenated from earlier ones, and the rule arrays read
        /// context regex fields that would still be null if assigned afterwards.
        /// </summary>
        static RuleSet()
        {
            // With Bmp the word class is BmpWord; otherwise a word character is a letter, digit or
            // underscore, or whatever BuildAstralWord matches for characters outside the Basic
            // Multilingual Plane.
            Word = typeof(T) == typeof(Bmp) ? BmpWord : "(?:[\\p{L}\\p{N}_]|" + BuildAstralWord() + ")";
            // Scalar matches one code point. The Bmp form accepts any single non-surrogate UTF-16
            // unit, so surrogates never match. The other form takes a valid surrogate pair as one
            // unit and also accepts an unpaired high or low surrogate on its own, so a lone
            // surrogate still counts as one scalar.
            Scalar = typeof(T) == typeof(Bmp) ? "[^\\uD800-\\uDFFF]" : "(?:[\\uD800-\\uDBFF][\\uDC00-\\uDFFF]|[\\uD800-\\uDBFF](?![\\uDC00-\\uDFFF])|(?<![\\uD800-\\uDBFF])[\\uDC00-\\uDFFF]|[^\\uD800-\\uDFFF])";
            // Same as Scalar except that it never matches a line feed, so patterns built on it
            // stay within one line.
            ScalarExceptNewline = typeof(T) == typeof(Bmp) ? "[^\\uD800-\\uDFFF\\n]" : "(?:[\\uD800-\\uDBFF][\\uDC00-\\uDFFF]|[\\uD800-\\uDBFF](?![\\uDC00-\\uDFFF])|(?<![\\uD800-\\uDBFF])[\\uDC00-\\uDFFF]|[^\\uD800-\\uDFFF\\n])";
            // Needs Word and Scalar assigned first. In the non-Bmp form, a scalar counts as
            // non-word only when Word fails at that position, and Scalar then consumes a surrogate
            // pair whole rather than as two halves.
            NonWord = typeof(T) == typeof(Bmp) ? "[^\\p{L}\\p{N}_]" : "(?:(?!" + Word + ")" + Scalar + ")";
            // Keyword list for AI and software talk. In the trailing Guard for "fine tun", any \s+
            // text in the guarded pattern is replaced by .?, so the two parts may be joined by one
            // optional character of any kind, as in "fine-tune" or "finetune".
            YZ_METINSource = Guard(
                ("model", false), ("modeli", false), ("modelle", false), ("modelin", false),
                ("yapay zek", false), ("prompt", false), ("token", false), ("claude", false),
                ("gpt", false), ("chatgpt", false), ("gemini", false), ("codex", false),
                ("ajan", false), ("agent", false), ("llm", false), ("rag", false),
                ("embedding", false), ("vektör", false), ("eğitim verisi", false), ("dil modeli", false),
                ("openai", false), ("anthropic", false), ("cursor", false), ("copilot", false),
                ("midjourney", false), ("vibe", false), ("kod", false), ("yazılım", false), ("api", false))
                + "|" + Guard(("fine tun", false)).Replace("\\s+", ".?");
            // The \s*$ anchor makes a brand or qualifier count only as the last word of the tested
            // text, with trailing spaces allowed, as in text ending "Google ".
            NEG_BEFORESource = Guard(
                ("google", false), ("aws", false), ("amazon", false), ("azure", false), ("microsoft", false),
                ("oracle", false), ("ibm", false), ("sound", false), ("word", false), ("point", false), ("next", false),
                ("own", false), ("private", false), ("public", false), ("hybrid", false), ("alibaba", false),
                ("huawei", false), ("salesforce", false), ("tag", false), ("i", true)) + "\\s*$";
            // The ^\W* anchor limits these service words to the very start of the tested text,
            // after any punctuation or spaces.
            NEG_AFTERSource = "^\\W*" + Guard(
                ("computing", false), ("storage", false), ("server", false), ("sunucu", false), ("servis", false),
                ("hizmet", false), ("depolama", false), ("bilişim", false), ("hosting", false), ("platform", false),
                ("console", false), ("konsol", false), ("run", true), ("function", false), ("functions", false),
                ("shell", false), ("sql", false), ("tabanlı", false), ("native", false), ("provider", false),
                ("sağlayıcı", false), ("security", false), ("güvenlik", false), ("altyapı", false), ("mimari", false),
                ("ortam", false), ("yedek", false), ("yükle", false), ("depola", false), ("drive", false), ("bulut", false));
            // These words may appear anywhere within the first 40 characters of the tested text;
            // the lazy quantifier tries the nearest position first.
            NEG_NEAR_AFTERSource = "^.{0,40}?" + Guard(("yükle", false), ("yedek", false), ("taşı", false), ("depola", false),
                ("indir", false), ("senkron", false), ("eşitle", false), ("sakla", false), ("backup", false), ("upload", false),
                ("dosya paylaş", false), ("sözcük", false), ("kelime", false));
            // Single cloud keyword, compiled as Cloud below.
            BULUTSource = Guard(("bulut", false));
            // Widens the AI list with document and database words; RUG_BAGLAMSource reuses this
            // wider form, and Ai is compiled from it.
            YZSource = YZ_METINSource + "|" + Guard(("belge", false), ("doküman", false), ("veri taban", false), ("veritaban", false));
            // Words that contain AI-list stems but are unrelated, such as "kodaman" (stem "kod"),
            // "ajanda" (stem "ajan") and "belgesel" (stem "belge").
            YZ_DEGILSource = Guard(("kodaman", false), ("belgesel", false), ("ajanda", false));
            // Legal, regulatory and ethics vocabulary, compiled as Law, which E2 receives as its
            // context regex.
            HUKUKSource = Guard(("kanun", false), ("madde", false), ("hukuk", false), ("medeni", false), ("ceza", false),
                ("ticaret", false), ("mahkeme", false), ("roma", false), ("justinyen", false), ("yasa", false), ("mevzuat", false),
                ("dava", false), ("gıda", false), ("etik", false), ("ahlak", false), ("davranış", false), ("meslek", false),
                ("onur", false), ("napolyon", false), ("alimentarius", false), ("uluslararası", false));
            // The final alternative matches "n roll", "n'roll" or "n' roll" when the n is not
            // preceded by a word character, so "rock 'n' roll" phrasing is caught.
            MUZIKSource = Guard(("müzi", false), ("şarkı", false), ("grup", false), ("gitar", false), ("konser", false),
                ("dinle", false), ("albüm", false), ("band", false), ("metal", false), ("caz", false), ("punk", false),
                ("davul", false), ("sahne", false), ("festival", false), ("yıldız", false), ("roll", false), ("açıyorum", false),
                ("çalıyor", false), ("çalan", false)) + "|(?<!\\w)n'? ?" + Guard(("roll", false));
            // The last alternative needs "düşün" and "ve" separated by whitespace, so those two
            // words count only together.
            REACTSource = Guard(("akıl yürüt", false), ("döngü", false), ("harekete geç", false), ("react", false), ("reasoning", false))
                + "|" + Guard(("düşün", false)) + "\\s+" + Guard(("ve", false));
            // Built by concatenation, so MUZIKSource and REACTSource must already be assigned.
            MUZIK_REACTSource = MUZIKSource + "|" + REACTSource;
            // Extends the music and reasoning sources with server-rack, drink and account words;
            // compiled as NotRak and passed to the "rak" rule E6.
            RAK_DEGILSource = MUZIK_REACTSource + "|" + Guard(("sunucu", false), ("server", false), ("kabin", false),
                ("dolap", false), ("dolab", false), ("rack", false), ("switch", false), ("içtik", false), ("içki", false), ("hesap", false));
            // Matches a provider or deployment word, then "cloud", then "kod", each separated by
            // whitespace, as in "google cloud kod"; compiled as CloudBefore and passed to E3.
            BULUT_ONSource = Guard(("google", false), ("aws", false), ("amazon", false), ("azure", false), ("microsoft", false),
                ("oracle", false), ("ibm", false), ("alibaba", false), ("huawei", false), ("salesforce", false),
                ("private", false), ("public", false), ("hybrid", false)) + "\\s+" + Guard(("cloud", false)) + "\\s+" + Guard(("kod", false));
            // Mathematical, machine-learning and other genuine matrix contexts; compiled as
            // RealMatrix and passed to E14.
            MATRIS_GERCEKSource = Guard(
                ("matemati", false), ("çarpım", false), ("determinant", false), ("satır", false), ("sütun", false),
                ("vektör", false), ("cebir", false), ("lineer", false), ("doğrusal", false), ("denklem", false),
                ("transpoz", false), ("tersini", false), ("köşegen", false), ("risk", false), ("karar matri", false),
                ("ağırlık", false), ("attention", false), ("embedding", false), ("karışıklık", false), ("confusion", false),
                ("hücre", false), ("selüler", false), ("doku", true), ("dokusu", false), ("polimer", false),
                ("yetki", false), ("sorumluluk", false), ("led", true), ("dönüşüm", false), ("tablet", false));
            // Aviation words, compiled as Aviation and passed to the Copilot rule E16.
            HAVACILIKSource = Guard(("uçak", false), ("uçağ", false), ("uçuş", false), ("kokpit", false), ("kaptan", false),
                ("iniş", false), ("kalkış", false), ("havayol", false), ("koltu", false), ("pilotluk", false),
                ("landed", false), ("plane", false), ("flight", false));
            // Racing words; the last alternative needs "zamanı", whitespace and a digit, as in
            // "zamanı 1:23".
            YARISSource = Guard(("tur", true), ("tur at", false), ("pist", false), ("yarış", false), ("koşu", true),
                ("sürücü", false), ("formula", false), ("f1", true), ("lap zaman", false)) + "|" + Guard(("zamanı", false)) + "\\s+\\d";
            // Piping and flow vocabulary, compiled as Orifice and passed to E20.
            ORIFISSource = Guard(("tıka", false), ("boru", false), ("valf", false), ("basınç", false), ("debi", false),
                ("akışkan", false), ("vana", false), ("plaka", false), ("orifis", true));
            // Place, travel and language words, compiled as NotPerplexity and passed to E17.
            PERP_DEGILSource = Guard(("şehir", false), ("kent", false), ("ankara", false), ("istanbul", false), ("izmir", false),
                ("gezi", false), ("seyahat", false), ("turist", false), ("ingilizce", false), ("zarf", false));
            // AI list plus contract words, compiled as RugContext.
            RUG_BAGLAMSource = YZSource + "|" + Guard(("sözleşme", false), ("ekle", false));
            // Theme and appearance words, compiled as MatrixContext.
            MATRIX_BAGLAMSource = Guard(("kehribar", false), ("koloni", false), ("asci", false), ("ascı", false), ("tema", false), ("görünüş", false));
            // Automation words compiled as N8nContext; N8N_NOKTA_BAGLAMSource below matches "iş
            // akış" or "işakış" where this list matches bare "akış".
            N8N_BAGLAMSource = Guard(("workflow", false), ("otomasyon", false), ("otomati", false), ("akış", false), ("e-posta", false), ("eposta", false),
                ("tetikle", false), ("entegrasyon", false), ("zapier", false), ("webhook", false));
            // Model and LLM ecosystem words, compiled as LlamaContext.
            LLAMA_BAGLAMSource = Guard(
                ("model", false), ("sürüm", false), ("mistral", false), ("gemini", false), ("gpt", false), ("claude", false),
                ("meta", false), ("açık kaynak", false), ("parametre", false), ("yerel", false), ("bilgisayar", false),
                ("ollama", false), ("llm", false), ("deepseek", false), ("qwen", false), ("token", false), ("fine", false),
                ("benchmark", false), ("ağırlık", false));
            // The lookahead is checked where the "sürü" alternative begins, so text starting with
            // "sürüm" is excluded while "sürü" and its other forms still match.
            HAYVANSource = "(?!sürüm)" + Guard(("sürü", false)) + "|" + Guard(("çiftli", false), ("hayvan", false), ("yün", false), ("eşek", false),
                ("dağ", false), ("otla", false), ("deve", false), ("tibet", false), ("dalai", false), ("peru", false), ("and dağ", false),
                ("kuzu", false), ("koyun", false), ("ahır", false));
            // Context list for the dotted n.a.t.m spelling, compiled as DottedN8nContext.
            N8N_NOKTA_BAGLAMSource = Guard(("workflow", false), ("otomasyon", false), ("otomati", false), ("iş akış", false), ("işakış", false), ("e-posta", false), ("eposta", false),
                ("tetikle", false), ("entegrasyon", false), ("zapier", false), ("webhook", false));
            // Tunnel construction words, compiled as Tunnel.
            TUNELSource = Guard(("tünel", false), ("kazı", false), ("yöntem", false), ("metro", false), ("inşaat", false), ("kaya", false));
            // Each source string is compiled here through Pattern, and every field assigned from
            // here on must exist before the rule arrays reference it.
            NegativeBefore = Pattern(NEG_BEFORESource, RegexOptions.None, false, null);
            NegativeAfter = Pattern(NEG_AFTERSource, RegexOptions.None, false, null);
            // Singleline lets the dot in NEG_NEAR_AFTERSource cross line breaks within its
            // 40-character window.
            NegativeNearAfter = Pattern(NEG_NEAR_AFTERSource, RegexOptions.Singleline, false, null);
            Cloud = Pattern(BULUTSource, RegexOptions.None, false, null);
            // Common English function words, matched only as whole words.
            EnglishStop = Pattern("\\b(the|is|are|was|to|for|with|we|i|and|of|this|that|use|asked)\\b", RegexOptions.None, false, null);
            Ai = Pattern(YZSource, RegexOptions.None, false, null);
            // Word-bounded product terms. "kod" and "ajan" take only a closed list of Turkish
            // endings, such as "kodun" or "ajanıyla", while "yazılım" and "model" take any
            // trailing word characters.
            ProductAi = Pattern("\\b(?:yazılım\\w*|kod(?:u|un|da|dan|la)?|api|model\\w*|ajan(?:ı|ını|ına|ıyla)?|llm|gpt|claude|codex|yapay\\s+zek[aâ]\\w*)\\b", RegexOptions.None, false, null);
            NotAi = Pattern(YZ_DEGILSource, RegexOptions.None, false, null);
            Law = Pattern(HUKUKSource, RegexOptions.None, false, null);
            MusicReact = Pattern(MUZIK_REACTSource, RegexOptions.None, false, null);
            NotRak = Pattern(RAK_DEGILSource, RegexOptions.None, false, null);
            CloudBefore = Pattern(BULUT_ONSource, RegexOptions.None, false, null);
            N8nContext = Pattern(N8N_BAGLAMSource, RegexOptions.None, false, null);
            RealMatrix = Pattern(MATRIS_GERCEKSource, RegexOptions.None, false, null);
            MatrixContext = Pattern(MATRIX_BAGLAMSource, RegexOptions.None, false, null);
            Aviation = Pattern(HAVACILIKSource, RegexOptions.None, false, null);
            Racing = Pattern(YARISSource, RegexOptions.None, false, null);
            Orifice = Pattern(ORIFISSource, RegexOptions.None, false, null);
            NotPerplexity = Pattern(PERP_DEGILSource, RegexOptions.None, false, null);
            RugContext = Pattern(RUG_BAGLAMSource, RegexOptions.None, false, null);
            LlamaContext = Pattern(LLAMA_BAGLAMSource, RegexOptions.None, false, null);
            Animal = Pattern(HAYVANSource, RegexOptions.None, false, null);
            // Matches the dotted spelling n.a.t.m with an optional final dot and no word character
            // after it; an apostrophe suffix such as "'yi" is captured in group 1.
            DottedN8n = Pattern("\\bn\\.a\\.t\\.m\\.?(?:['’](\\w+))?(?!\\w)", RegexOptions.None, false, null);
            DottedN8nContext = Pattern(N8N_NOKTA_BAGLAMSource, RegexOptions.None, false, null);
            Tunnel = Pattern(TUNELSource, RegexOptions.None, false, null);
            // Runs of non-word scalars; underscore is listed separately because Word treats it as
            // a word character, so here it also counts as a separator.
            NonLetters = new Regex("(?:_|" + NonWord + ")+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            // Anchored at both ends, so a string passes only if it is exactly one of the listed
            // endings: "nın" passes, "lerin" does not.
            TurkishSuffix = new Regex("\\A(s|i|ı|u|ü|e|a|in|ın|un|ün|nin|nın|yi|yı|ye|ya|de|da|te|ta|den|dan|ten|tan|le|la|ler|lar|leri|ları|" +
                "si|sı|sini|sını|sine|sına|sinde|sında|deki|daki|teki|taki|ini|ını|ine|ına|inde|ında|li|lı|siz|sız)\\z",
                RegexOptions.Compiled | RegexOptions.CultureInvariant);
            // A word optionally joined by one straight or curly apostrophe to a second word, so
            // "Claude’un" is one token, while "a'b'c" yields "a'b" and then "c".
            Words = new Regex(Word + "+(?:['’]" + Word + "+)?", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            // Each rule maps a pattern to a fixed replacement. C3 turns "claude md" or "cloud md"
            // into CLAUDE.md. C4 needs a non-word character or the end of the text after the
            // misspelled "kod", so "claude kodu" does not match it. M1 captures an optional
            // "'suffix" in group 2.
            TextRules =
            [
                new TextRule("C1", Pattern("\\bcloud\\b", RegexOptions.None, false, null), "Claude", true),
                new TextRule("C2", Pattern("\\b(klod|kılod|klaud|kloud|clod|claud)\\b", RegexOptions.None, false, null), "Claude", false),
                new TextRule("C3", Pattern("\\bclaude\\s*md\\b|\\bcloud\\s*md\\b", RegexOptions.None, false, null), "CLAUDE.md", false),
                new TextRule("C4", Pattern("\\bclaude\\s+(kod|cod|kot|colod)(?=[\\W_]|$)", RegexOptions.None, false, null), "Claude Code", false),
                new TextRule("L1", Pattern("\\b(elelem|el\\s*el\\s*em)\\b", RegexOptions.None, false, null), "LLM", false),
                new TextRule("M1", Pattern("(?:\\bmid\\s*-?\\s*(journey|jurney|cörni|jörni|curni|görni)\\b|\\bmidcörni\\b|\\bmidjörni\\b|\\bmidrin\\b)(?:'(\\w+))?", RegexOptions.None, false, null), "Midjourney", false),
                new TextRule("UCC", Pattern("\\bclaude\\s+code(?=[\\W_]|$)", RegexOptions.None, false, null), "Claude Code", false),
            ];
            // Replacements are built from the match. E12 is case-sensitive, so "laba" becomes
            // "lab'a" and "Lapta" becomes "Lab'da". ULAB drops the first letter of the ending and
            // adds "d", so "laptan" gives "lab'dan". E17 passes RepairSuffix whichever of groups 1
            // to 3 captured the suffix. UKOT keeps the garment phrase in group 1, so "kod
            // pantolonlarım" becomes "kot pantolonlarım". E8, E19 and ULAB capitalise only when
            // the text before the match passes PythonStripIsEmpty.
            SentenceRules =
            [
                new SentenceRule("E1", Pattern("\\belelem(ler|e|i|in|de|den|le|ler[ie]?)?\\b", RegexOptions.None, false, null), (m, _) => "LLM" + RepairSuffix(m, 1, "elelem", false), false),
                new SentenceRule("E2", Pattern("\\bkodeks(e|i|in|te|ten|le|ler)?\\b", RegexOptions.None, false, null), (m, _) => "Codex" + RepairSuffix(m, 1, "kodeks", false), false, Law),
                new SentenceRule("E3", Pattern("\\b(claude|cloud)\\s+(kod|kot)(a|u|un|da|dan|la)\\b", RegexOptions.None, false, null), (m, _) => "Claude Code" + RepairSuffix(m, 3, "klod kod", false), false, CloudBefore),
                new SentenceRule("E5", Pattern("\\b(?:meet|mit)\\s*-?\\s*(?:journey|jorni)(?:['’]?(de|den|e|i|in|le|y[ei]|nin))?\\b", RegexOptions.None, false, null), (m, _) => "Midjourney" + RepairSuffix(m, 1, "midcörni", false), false),
                new SentenceRule("E6", Pattern("\\brak(?:['’]?(lı|li|ta|tan|da|a))?\\b", RegexOptions.None, false, null), (m, _) => "RAG" + RepairSuffix(m, 1, "rag", true), false, NotRak),
                new SentenceRule("E7", Pattern("\\bcloth(?:['’]?(a|u|un|tan|ta|la))?\\b", RegexOptions.None, false, null), (m, _) => "Claude" + RepairSuffix(m, 1, "klod", true), false),
                new SentenceRule("E4", Pattern("\\brocks?(?:['’]?(ta|da|a|u|un|ı|ın|tan|dan|la|ın))?\\b", RegexOptions.None, false, null), (m, _) => "RAG" + RepairSuffix(m, 1, "rag", true), true, MusicReact),
                new SentenceRule("E8", Pattern("\\b(?:vibe-?coding|(?:wipe|vipe|wibe)[- ]?coding)\\b", RegexOptions.None, false, null), (m, sentence) => PythonStripIsEmpty(sentence.AsSpan(0, m.Index)) && char.IsUpper(m.Value[0]) ? "Vibe coding" : "vibe coding", false),
                new SentenceRule("E9", Pattern("\\b(?-i:rag|Rag|ragh|Ragh|RAGH)(?:['’](a|ı|ın|da|dan|ta|tan|la|lı|li|e|i|in|de|den|le))?\\b", RegexOptions.None, false, null), (m, _) => "RAG" + RepairSuffix(m, 1, "rag", true), false),
                new SentenceRule("E10", Pattern("\\b(lab\\s?)?(?:calf[ae]|kalfe)(?:['’]?(\\w+))?\\b", RegexOptions.None, false, null), Kalfa, false),
                new SentenceRule("E11", Pattern("\\b(?:kapsula|capsule['’]a)(?=\\s+bas)", RegexOptions.None, false, null), (m, _) => "Caps Lock'a", false),
                new SentenceRule("E12", Pattern("\\b(?-i:(L|l)a(ba|pta))\\b", RegexOptions.None, false, null), (m, _) => m.Groups[1].Value + "ab'" + (m.Groups[2].Value == "ba" ? "a" : "da"), false),
                new SentenceRule("E13", Pattern("\\b(k)areografi", RegexOptions.None, false, null), (m, _) => m.Groups[1].Value + "oreografi", false),
                new SentenceRule("E14", Pattern("\\bmatri([sz])(?:['’]?(\\w+))?\\b", RegexOptions.None, false, null), (m, _) => "Matrix" + RepairSuffix(m, 2, "matriks", false), false, RealMatrix),
                new SentenceRule("E15", Pattern("\\b(?:ntn|na10)(?:['’]?(\\w+))?\\b", RegexOptions.None, false, null), (m, _) => "n8n" + RepairSuffix(m, 1, "en ey ten", false), false),
                new SentenceRule("E16", Pattern("\\bco[- ]pilot(?:['’](\\w+))?\\b", RegexOptions.None, false, null), (m, _) => "Copilot" + RepairSuffix(m, 1, "kopilot", false), false, Aviation),
                new SentenceRule("E17", Pattern("\\b(?:perfectly['’](\\w+)|(?:perfect|perpex|purp[\\s-]?lex)[\\s-]?city(?:['’]?(\\w+))?|purple[\\s-]?lexity(?:['’]?(\\w+))?)", RegexOptions.None, false, null), (m, _) => "Perplexity" + RepairSuffix(m, m.Groups[1].Success ? 1 : m.Groups[2].Success ? 2 : 3, "perpleksiti", false), false, NotPerplexity),
                new SentenceRule("E18", Pattern("\\blama(?:['’](\\w+))?\\b", RegexOptions.None, false, null), (m, _) => "Llama" + RepairSuffix(m, 1, "lama", false), false),
                new SentenceRule("E19", Pattern("(?<![Ll]ap )\\b(?-i:(L|l)ap)(?:['’](a|ı|ın|e|ta|tan|da|dan|la|taki|daki)\\b|\\b(?!['’]\\w))(?!\\s+(?:lap|diye|top)\\b)", RegexOptions.None, true, null), (m, sentence) => (PythonStripIsEmpty(sentence.AsSpan(0, m.Index)) && m.Groups[1].Value == "L" ? "L" : "l") + "ab" + RepairSuffix(m, 2, "lab", true), false, Racing),
                new SentenceRule("E20", Pattern("\\b(k)ara\\s?or[eiı]fi", RegexOptions.None, false, null), (m, _) => m.Groups[1].Value + "oreografi", false, Orifice),
                new SentenceRule("E21", Pattern("\\b(?-i:RUG)(?:['’](\\w+))?\\b", RegexOptions.None, true, null), (m, _) => "RAG" + RepairSuffix(m, 1, "rag", true), false),
                new SentenceRule("E22", Pattern("\\b(f)ine\\s+(tune|tuning)\\b", RegexOptions.None, false, null), (m, _) => m.Groups[1].Value + "ine-" + m.Groups[2].Value.Replace("İ", "i̇", StringComparison.Ordinal).ToLowerInvariant(), false),
                new SentenceRule("UFT", Pattern("\\b(?:(fayn ?tuning|finetuning)|(fayn ?tun|finetune|finıtun))(?:['’]?(dan|den|tan|ten|daki|deki|nın|nin|nun|nün|lar|ler|yla|yle|da|de|ta|te|ya|ye|yı|yi|yu|yü|ın|in|un|ün|la|le|a|e|ı|i|u|ü))?\\b(?!['’]\\w)", RegexOptions.None, false, null), (m, _) => (char.IsUpper(m.Value[0]) ? "Fine-" : "fine-") + (m.Groups[1].Success ? "tuning" : "tune") + Suffix(m.Groups[3].Value, false), false),
                new SentenceRule("ULAB", Pattern("\\b[Ll]ap(taki|tan|ta)\\b(?!['’]\\w)", RegexOptions.None, true, null), (m, sentence) => (PythonStripIsEmpty(sentence.AsSpan(0, m.Index)) && char.IsUpper(m.Value[0]) ? "Lab'" : "lab'") + "d" + m.Groups[1].Value.Substring(1).ToLowerInvariant(), false, Racing),
                new SentenceRule("ULOG", Pattern("\\blok\\b(?!['’]\\w)(?!\\s+gibi\\b)", RegexOptions.None, false, null), (m, _) => "log", true),
                new SentenceRule("UGROK", Pattern("\\bgrog\\b(?!['’]\\w)", RegexOptions.None, false, null), (m, _) => "Grok", true, Pattern("\\b(?:içki\\w*|içtim|içtik|rom|kokteyl\\w*)\\b", RegexOptions.None, false, null)),
                new SentenceRule("UCAPS", Pattern("\\b(?:caps\\s+(?:log|jobs)|jobs\\s+lock)\\b", RegexOptions.None, false, null), (m, _) => "Caps Lock", false),
                new SentenceRule("UHERMES", Pattern("\\bermez\\b(?=\\s+ajan(?:ı|ını|ına|ıyla)?\\b)", RegexOptions.None, false, null), (m, _) => "Hermes", false),
                new SentenceRule("UUPLOAD", Pattern("\\b(?:uplog|aplod|aplog)\\b(?!['’]\\w)", RegexOptions.None, false, null), (m, _) => "upload", false),
                new SentenceRule("RREG", Pattern("\\brekreasyon(\\w*(?:['’]\\w+)?)\\b", RegexOptions.None, false, null), (m, _) => (char.IsUpper(m.Value[0]) ? "Regresyon" : "regresyon") + m.Groups[1].Value, false),
                new SentenceRule("UKOT", Pattern("\\bkod(\\s+(?:pantolon|ceket|ete[kğ]|şort|gömle[kğ]|kumaş)(?:(?:lar|ler))?(?:(?:[ıiuü])?(?:m[ıiuü]z|n[ıiuü]z|m|n)|s[ıiuü]|[ıiuü])?(?:n?[ıiuü]n|n?[ıiuü]|n?[ae]|n?[dt][ae](?:n|ki)?|[yl][ae])?\\b)(?!['’]\\w)", RegexOptions.None, false, null), (m, _) => (char.IsUpper(m.Value[0]) ? "Kot" : "kot") + m.Groups[1].Value, false),
            ];
            // Words joined by any number of straight apostrophes, so "ChatGPT'nin" is one match;
            // curly apostrophes are not included, unlike in Words.
            LanguageWords = Pattern("\\w+(?:'\\w+)*", RegexOptions.None, false, null);
            // Runs of one or more backticks, so ``` is a single match.
            Backticks = new Regex("`+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            Literal = Pattern("(?:[a-z][a-z0-9+.-]*://|www\\.)[^\\s<>\"`]+|[\\w.!#$%&'*+/=?^_`{|}~-]+@[\\w-]+(?:\\.[\\w-]+)+|[\"'](?:[a-z]:[\\\\/]|\\\\\\\\|/|\\.{1,2}[\\\\/])[^\\r\\n\"']+[\"']|(?<!\\w)(?:[a-z]:[\\\\/]|\\\\\\\\|/|\\.{1,2}[\\\\/]|~[\\\\/])[^\\s<>\"`]+|(?<![\\w.])[\\w.-]+[\\\\/][\\w./\\\\-]+|(?<![\\w.])[\\w-]+(?:\\.[\\w-]+)*\\.[a-z][a-z0-9]{0,15}(?!\\w|\\.\\w)", RegexOptions.None, false, null);
            LiteralTokens = new Regex("[^\\s\\u001c-\\u001f]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            // Dot, slash, backslash and at sign, the separators the Literal alternatives are built
            // around.
            LiteralMarkers = ['.', '/', '\\', '@'];
            // Whole-string check for letters each followed by a dot, at least two letters, last
            // dot optional: "A.B." and "a.b.c" pass, "A." fails.
            Initialism = new Regex("\\A(?:\\p{L}\\.)+\\p{L}\\.?\\z", RegexOptions.Compiled | RegexOptions.CultureInvariant);
            // A double-quoted span, or a single-quoted span whose opening quote is not preceded by
            // a word character, so the apostrophe in "Claude'un" does not open one; neither span
            // may cross a line break.
            QuotedPath = Pattern("\"[^\"\\r\\n]*\"|(?<!\\w)'[^'\\r\\n]*'", RegexOptions.None, false, null);
            // Anchored with \z, so it tests whether the text ends in the whole word "dr", "vb" or
            // "örn".
            Abbreviation = Pattern("\\b(?:dr|vb|örn)\\z", RegexOptions.None, false, null);
            // Tests only whether the text begins with a word character.
            OneWord = Pattern("\\A\\w", RegexOptions.None, false, null);
            // Cache of Lazy<Regex> values keyed by ordinal string comparison, so keys differing
            // only in case are separate entries.
            PrefixCache = new ConcurrentDictionary<string, Lazy<Regex>>(StringComparer.Ordinal);
            // Lock object created alongside the cache; neither is populated in this constructor.
            PrefixCacheLock = new object();
        }
    }
}
