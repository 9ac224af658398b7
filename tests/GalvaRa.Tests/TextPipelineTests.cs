/*
 * Feeds the same raw Turkish transcript and the personal term Karınca through both text paths and
 * expects the same finished sentence from each. The resources for each path are loaded from the
 * test's output folder.
 */
using GalvaRa.Core;
using GalvaRa.Core.Makbuz;
using GalvaRa.Text;
using GalvaRa.Text.YeniHat;

namespace GalvaRa.Tests;

public class TextPipelineTests
{
    [Fact]
    public void Transcript_becomes_finished_text()
    {
        var words = new PersonalTermStoreSnapshot(true,
            [new PersonalTermDefinition("USER-1", "Karınca", ["karinca"], PersonalTermCasePolicy.TurkishIgnoreCase)]);
        var pipeline = MetinGirdileri.Pipeline(AppContext.BaseDirectory, words);
        // The raw text checks three rewrites at once: the spoken git hab becomes GitHub, on ikide
        // becomes 12'de, and karinca becomes the user's term.
        var raw = "git hab toplantısı saat on ikide karinca ile";
        var output = pipeline.Process(new TextPipelineRequest(raw, default, TextPipelineTargetKind.GeneralText)).Output;
        // Numbers are converted first, and the term finisher then applies each term's canonical
        // spelling.
        var numbers = MetinZinciri.Sayilar(output, true);
        var finished = new TermTextFinisher(() => true, () => words.Terms.Select(t => t.Canonical)).Apply(numbers);
        Assert.Equal("GitHub toplantısı saat 12'de Karınca ile", MetinZinciri.Final(finished.Text));
    }
}

public class YeniHatTests
{
    [Fact]
    public void New_line_finishes_text_with_a_valid_receipt()
    {
        var words = new PersonalTermStoreSnapshot(true,
            [new PersonalTermDefinition("USER-1", "Karınca", ["karinca"], PersonalTermCasePolicy.TurkishIgnoreCase)]);
        var anlik = DikteAnlik.Al(AppContext.BaseDirectory, words);
        MakbuzR? receipt = null;
        // The receipt is captured through the check callback, so the next asserts can inspect it.
        var core = new YeniMetinHatti().Process("git hab toplantısı saat on ikide karinca ile", anlik, makbuzDenetimi: r => receipt = r);
        var finisher = new TermTextFinisher(() => true, () => anlik.EkTerimler);
        var finish = YeniHatDevami.Bitir(core.Gorunum, anlik, numbers: true, finisher, v4Enabled: true, new MetinIzi());
        Assert.True(core.MakbuzGecerli);
        // The receipt must have exactly one part, and its second layer must carry the code K03.
        Assert.Equal("K03", Assert.Single(receipt!.parcalar).katmanlar[1].k);
        Assert.Equal("GitHub toplantısı saat 12'de Karınca ile", finish.Metin);
    }
}
