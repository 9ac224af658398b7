/*
 * Runs a text through a fixed chain of correction layers and returns the final text, a trace of
 * each stage and one record per layer. The order is V4, abbreviations, U8, spelling, suffix
 * splitting and then numbers, each layer taking the previous layer's view. Cancellation is checked
 * between stages, and a layer record marked as cancelled stops the chain. A final multiset check
 * can undo the numbers layer. Tasi carries locked ranges from one text to an edited one through a
 * character alignment.
 */
using System.Collections.Immutable;
using GalvaRa.Core.Makbuz;

namespace GalvaRa.Text.YeniHat;

public static class YeniHatDevami {
    public static YeniBitisSonucu Bitir(
        MetinGorunumu input, DikteAnlik snapshot, bool numbers, TermTextFinisher finisher, bool v4Enabled, MetinIzi trace,
        IMetinKatmani? v4 = null, bool u8Enabled = true, IMetinKatmani? u8 = null,
        IMetinKatmani? yazim = null, IMetinKatmani? ekKesme = null, CancellationToken ct = default,
        YeniSureOlcumu? sure = null, YeniSayiAdaptor? sayi = null, bool v4Butce = true,
        Func<string, IReadOnlySet<string>, YeniYazimOnarimi>? yazimOnarimi = null,
        KisaltmaPaketi? kisaltmaPaketi = null, bool kisaltmaKurallar = true) {
        ct.ThrowIfCancellationRequested();
        // Cleared up front so the snapshot holds a numbers record only when this call reaches its
        // end.
        snapshot.Sayilar.Kayit = null;
        // Applies an empty plan at the view's own version, so any structural rejection comes from
        // the view itself and not from edits.
        if (input == null || MetinUygulayici.Uygula(input, new DuzenlemePlani(input.Surum, ImmutableArray<Duzenleme>.Empty), KatmanPolitikasi.KilitKoru).YapisalRet) {
            var ret = MetinGorunumu.Olustur(input?.Metin ?? "");
            trace.Pipeline = ret.Metin;
            using (var s = sure?.Olc(YeniSpan.Final) ?? default) {
                trace.Final = MetinZinciri.Final(ret.Metin);
                s.Bitir(YeniSpanSonucu.Uygulandi);
            }
            // The run as a whole is closed as an error, even though the final span inside it
            // reports Uygulandi.
            sure?.Tamamla(YeniSpanSonucu.Hata);
            return new YeniBitisSonucu(trace.Final, Atla(ret, MakbuzN.YapisalRet)) {
                YapisalRet = true, U8 = YeniU8Calistirici.Atla(ret, MakbuzN.YapisalRet),
                Yazim = YeniSonKatmanCalistirici.Atla(ret, 7, MakbuzN.YapisalRet),
                EkKesme = YeniSonKatmanCalistirici.Atla(ret, 8, MakbuzN.YapisalRet)
            };
        }
        var v = input;
        trace.Pipeline = input.Metin;
        trace.V4 = trace.U8 = trace.Yazim = trace.Sayi = v.Metin;
        trace.V4Kurallar = Array.Empty<string>();
        // These default records stay in place when the text is blank or whitespace; the reason is
        // AtlandiSahipsiz when the layer is enabled and AtlandiKapali when it is not.
        var r4 = Atla(v, v4Enabled ? MakbuzN.AtlandiSahipsiz : MakbuzN.AtlandiKapali);
        var ru8 = YeniU8Calistirici.Atla(v, u8Enabled ? MakbuzN.AtlandiSahipsiz : MakbuzN.AtlandiKapali);
        var rSpell = YeniSonKatmanCalistirici.Atla(v, 7, MakbuzN.AtlandiSahipsiz);
        var rSonU8 = YeniSonKatmanCalistirici.Atla(v, 8, MakbuzN.AtlandiSahipsiz);
        var kayitKisaltma = new MakbuzL { k = "K04b", sira = 4, d = MakbuzD.AtlandiHata, n = kisaltmaPaketi == null ? MakbuzN.AtlandiKapali : MakbuzN.AtlandiSahipsiz };
        string? kisaltmaIz = null; IReadOnlyList<int> kisaltmaSatirlari = Array.Empty<int>();
        ct.ThrowIfCancellationRequested();
        if (!string.IsNullOrWhiteSpace(v.Metin)) {
            // The keep set is built only when both readiness flags are set. Cancellation is
            // rethrown, and other non-critical failures leave keep null, which skips the protected
            // layers.
            HashSet<string>? keep = null; try { if (snapshot.KorumaHazir && snapshot.KelimelerimHazir) keep = finisher.BuildKeep(); } catch (OperationCanceledException) { throw; } catch (Exception ex) when (!TextFailure.IsCritical(ex)) { }
            // Without a keep set, V4, abbreviations, U8 and spelling are recorded as skipped for
            // data reasons, but suffix splitting still runs below.
            if (keep == null) {
                kayitKisaltma = new MakbuzL { k = "K04b", sira = 4, d = MakbuzD.AtlandiHata, n = kisaltmaPaketi == null ? MakbuzN.AtlandiKapali : MakbuzN.AtlandiVeri };
                r4 = Atla(v, MakbuzN.AtlandiVeri) with { Kayit = YeniHataSiniri.Veri("K04", 4, "VERI-KORUMA") };
                ru8 = YeniU8Calistirici.Atla(v, MakbuzN.AtlandiVeri) with { Kayit = YeniHataSiniri.Veri("K05", 5, "VERI-KORUMA") };
                rSpell = YeniSonKatmanCalistirici.Atla(v, 7, MakbuzN.AtlandiVeri) with { Kayit = YeniHataSiniri.Veri("K07", 7, "VERI-KORUMA") };
            } else {
                // Layers run synchronously through GetResult. When V4 is enabled but the rule
                // package is not ready, it is skipped with VERI-KURAL-PAKETI and the text is left
                // unchanged.
                using (var s = sure?.Olc(YeniSpan.V4) ?? default) { r4 = v4Enabled ? (snapshot.PaketHazir ? YeniV4Calistirici.Calistir(v4 ?? new YeniV4Adaptor(keep, v4Butce), v, snapshot, ct).GetAwaiter().GetResult() : Atla(v, MakbuzN.AtlandiVeri) with { Kayit = YeniHataSiniri.Veri("K04", 4, "VERI-KURAL-PAKETI") }) : Atla(v, MakbuzN.AtlandiKapali); s.Bitir(r4.Kayit); }
                Stop(r4.Kayit);
                v = r4.Gorunum; trace.V4 = v.Metin; trace.V4Kurallar = r4.Kurallar;
                // Receives the rules V4 fired, together with the same keep set that the U8 and
                // spelling adaptors get later.
                finisher.ProtectAndLog(r4.Kurallar, keep);
                using (var s = sure?.Olc(YeniSpan.Kisaltma) ?? default) {
                    if (kisaltmaPaketi != null) {
                        // When the snapshot's U8 is ready, words are checked through
                        // KisaltmaDenetimi; otherwise every word answers Turkcelik.Bilinmiyor. The
                        // record's aday count is the number of changed lines returned.
                        try { var ks = new KisaltmaKatmani(kisaltmaPaketi, kisaltmaKurallar); var ku = snapshot.U8; var sonuc = ks.Calistir(v, ku != null && ku.Hazir ? (w => KisaltmaDenetimi.Denetle(ku, w, ct)) : (_ => Turkcelik.Bilinmiyor)); v = sonuc.Gorunum; kisaltmaSatirlari = sonuc.Satirlar; kayitKisaltma = new MakbuzL { k = "K04b", sira = 4, d = MakbuzD.Calisti, n = MakbuzN.Uygulandi, aday = sonuc.Satirlar.Count }; }
                        catch (OperationCanceledException) { throw; } catch (Exception ex) when (!TextFailure.IsCritical(ex)) { kayitKisaltma = new MakbuzL { k = "K04b", sira = 4, d = MakbuzD.AtlandiHata, n = MakbuzN.AtlandiHata }; }
                    }
                    // Set even without a package, in which case it holds the text after V4.
                    kisaltmaIz = v.Metin;
                    s.Bitir(kayitKisaltma);
                }
                using (var s = sure?.Olc(YeniSpan.U8) ?? default) { ru8 = u8Enabled ? YeniU8Calistirici.Calistir(u8 ?? new YeniU8Adaptor(keep), v, snapshot, ct).GetAwaiter().GetResult() : YeniU8Calistirici.Atla(v, MakbuzN.AtlandiKapali); s.Bitir(ru8.Kayit); }
                Stop(ru8.Kayit);
                v = ru8.Gorunum; trace.U8 = v.Metin;
                using (var s = sure?.Olc(YeniSpan.Spell) ?? default) { rSpell = YeniSonKatmanCalistirici.Calistir(yazim ?? new YeniYazimAdaptor(finisher.Repair, keep, yazimOnarimi), v, snapshot, 7, ct).GetAwaiter().GetResult(); s.Bitir(rSpell.Kayit); }
                Stop(rSpell.Kayit);
                v = rSpell.Gorunum; trace.Yazim = v.Metin;
            }
            // Suffix splitting runs as layer 8 whenever the text is not blank, whether or not a
            // keep set was built.
            using (var s = sure?.Olc(YeniSpan.EkKesme) ?? default) { rSonU8 = YeniSonKatmanCalistirici.Calistir(ekKesme ?? new YeniEkKesmeAdaptor(), v, snapshot, 8, ct).GetAwaiter().GetResult(); s.Bitir(rSonU8.Kayit); }
            Stop(rSonU8.Kayit);
            v = rSonU8.Gorunum;
        }
        // Layer records are passed to the timer only after all layers have finished, followed by
        // the snapshot's error records with no span attached.
        sure?.KatmanKaydi(YeniSpan.V4, r4.Kayit); sure?.KatmanKaydi(YeniSpan.Kisaltma, kayitKisaltma); sure?.KatmanKaydi(YeniSpan.U8, ru8.Kayit); sure?.KatmanKaydi(YeniSpan.Spell, rSpell.Kayit); sure?.KatmanKaydi(YeniSpan.EkKesme, rSonU8.Kayit);
        for (var i = 0; i < snapshot.HataKayitlari.Count; i++) sure?.KatmanKaydi(null, snapshot.HataKayitlari[i]);
        ct.ThrowIfCancellationRequested();
        // The text before the numbers layer is kept so that the gate below can fall back to it.
        var sayiGirdi = v;
        YeniSayiSonucu rSayilar;
        using (var s = sure?.Olc(YeniSpan.Numbers) ?? default) { rSayilar = (sayi ?? new YeniSayiAdaptor()).Calistir(v, numbers, ct); v = rSayilar.Gorunum; s.Bitir(rSayilar.Kayit); }
        trace.Sayi = v.Metin;
        using (var s = sure?.Olc(YeniSpan.Final) ?? default) { trace.Final = MetinZinciri.Final(v.Metin); s.Bitir(YeniSpanSonucu.Uygulandi); }
        try {
            // Compares the input's starting text with the final text; when they differ, the
            // mismatch is blamed either on the numbers layer or on earlier layers.
            if (!YeniSayiKapisi.CokluKumeEsit(input.BaslangicMetni, trace.Final)) {
                var oncekiFinal = MetinZinciri.Final(sayiGirdi.Metin);
                // The mismatch is blamed on numbers only when that layer changed the text and the
                // final text computed without it also differs from the final with it; otherwise
                // SAYI-UC-DIGER is recorded.
                var rGeriAlinir = v.Metin != sayiGirdi.Metin && !YeniSayiKapisi.CokluKumeEsit(oncekiFinal, trace.Final);
                var sayiKurallar = new Dictionary<string, int>(rSayilar.Kayit.kurallar ?? new());
                sayiKurallar[rGeriAlinir ? "SAYI-UC-GERI" : "SAYI-UC-DIGER"] = 1;
                if (rGeriAlinir) {
                    // Applied edits are moved into the uncertain-rejection count. For example,
                    // RET-BELIRSIZ 1 and UYGULANAN 3 become 4 and 0.
                    sayiKurallar["SAYI-RET-BELIRSIZ"] = sayiKurallar.GetValueOrDefault("SAYI-RET-BELIRSIZ") + sayiKurallar.GetValueOrDefault("SAYI-UYGULANAN");
                    sayiKurallar["SAYI-UYGULANAN"] = 0;
                    rSayilar = rSayilar with {
                        Gorunum = sayiGirdi,
                        Kayit = rSayilar.Kayit with { n = MakbuzN.IzoleHata, dusen_duzenleme = rSayilar.Kayit.dusen_duzenleme + rSayilar.Kayit.kurallar.GetValueOrDefault("SAYI-UYGULANAN") }
                    };
                    trace.Sayi = sayiGirdi.Metin;
                    trace.Final = oncekiFinal;
                }
                rSayilar = rSayilar with { Kayit = rSayilar.Kayit with { kurallar = sayiKurallar } };
            }
            ct.ThrowIfCancellationRequested();
        } catch (OperationCanceledException) { throw; } catch (Exception ex) when (!TextFailure.IsCritical(ex)) {
            // Any non-critical failure in the gate discards the numbers result, records the
            // failure code as the only rule and restores the trace to the pre-numbers text.
            rSayilar = new YeniSayiSonucu(sayiGirdi, YeniSayiAdaptor.Atla(sayiGirdi, YeniHataSiniri.Neden(ex)).Kayit with { kurallar = new() { [YeniHataSiniri.Kod(ex)] = 1 } });
            trace.Sayi = sayiGirdi.Metin; trace.Final = MetinZinciri.Final(sayiGirdi.Metin);
        }
        snapshot.Sayilar.Kayit = rSayilar.Kayit;
        sure?.KatmanKaydi(YeniSpan.Numbers, rSayilar.Kayit);
        sure?.Tamamla(YeniSpanSonucu.Uygulandi);
        return new YeniBitisSonucu(trace.Final, r4) { U8 = ru8, Yazim = rSpell, EkKesme = rSonU8, Sayilar = rSayilar, KisaltmaKayit = kayitKisaltma, KisaltmaIzi = kisaltmaIz, KisaltmaSatirlari = kisaltmaSatirlari };
    }
    /// <summary>
    /// Turns a layer's cancelled-skip record into an exception, so that later layers do not run on
    /// a run that is already cancelled.
    /// </summary>
    private static void Stop(MakbuzL record) { if (record.n == MakbuzN.IptalAtlandi) throw new OperationCanceledException(); }
    /// <summary>
    /// Used both for the defaults and for skip paths; other results can be derived from it with a
    /// with-expression that replaces Kayit.
    /// </summary>
    public static YeniV4Sonucu Atla(MetinGorunumu view, MakbuzN reason) => new(view, new MakbuzL { k = "K04", sira = 4, d = MakbuzD.AtlandiHata, n = reason, tavan_ms = 100, kilit_ret = 0, kurallar = new() }, Array.Empty<string>());
    public static MetinGorunumu Tasi(MetinGorunumu before, string after) {
        if (before.Metin == after) return before;
        // With no locks to carry, only the version is bumped and the lock list stays empty.
        if (before.Kilitler.Length == 0) return new MetinGorunumu(before.Surum + 1, after, MetinGorunumu.Liste(after, ImmutableArray<Aralik>.Empty), ImmutableArray<Aralik>.Empty) { BaslangicMetni = before.BaslangicMetni };
        // positions[i] is the index in the new text of character i of the old text, or -1 when
        // that character has no match.
        var positions = Enumerable.Repeat(-1, before.Metin.Length).ToArray();
        Rd(0, before.Metin.Length, 0, after.Length);
        var b = ImmutableArray.CreateBuilder<Aralik>();
        foreach (var body in before.Kilitler) {
            int start = positions[body.Baslangic];
            // A lock is kept at its full length only if its first character is mapped and every
            // following character maps to the next index in turn.
            if (start < 0 || Enumerable.Range(0, body.Uzunluk).Any(i => positions[body.Baslangic + i] != start + i)) {
                var sınır = body.Baslangic - 1; while (sınır >= 0 && positions[sınır] < 0) sınır--;
                var bitiş = body.Son; while (bitiş < positions.Length && positions[bitiş] < 0) bitiş++;
                // Otherwise the lock is widened to the gap between its nearest mapped neighbours,
                // scanning left from its start and right from Son; a lock whose gap is empty is
                // dropped.
                start = sınır < 0 ? 0 : positions[sınır] + 1;
                var end = bitiş == positions.Length ? after.Length : positions[bitiş];
                if (end > start) b.Add(new Aralik(start, end - start));
            } else b.Add(new Aralik(start, body.Uzunluk));
        }
        var locks = b.ToImmutable();
        return new MetinGorunumu(before.Surum + 1, after, MetinGorunumu.Liste(after, locks), locks) { BaslangicMetni = before.BaslangicMetni };

        // Aligns old[a..a+n) with new[b2..b2+m) by Hirschberg-style divide and conquer. For
        // example, "abc" against "axc" maps a to 0 and c to 2 through the prefix and suffix trims,
        // then finds no "b" in "x", leaving -1.
        void Rd(int a, int n, int b2, int m) {
            while (n > 0 && m > 0 && before.Metin[a] == after[b2]) { positions[a++] = b2++; n--; m--; }
            while (n > 0 && m > 0 && before.Metin[a + n - 1] == after[b2 + m - 1]) positions[a + --n] = b2 + --m;
            // When one side runs out, the remaining characters of the other side stay unmapped.
            if (n == 0 || m == 0) return;
            // A single leftover character maps to its first occurrence in the window, if any.
            if (n == 1) {
                int hit = after.IndexOf(before.Metin[a], b2, m);
                if (hit >= 0) positions[a] = hit;
                return;
            }
            int mid = n / 2;
            var left = Lcs(a, mid, b2, m, false);
            var right = Lcs(a + mid, n - mid, b2, m, true);
            int split = 0;
            // Picks the split of the new window that maximises the combined LCS length of the left
            // and right halves; on ties the strict comparison keeps the smallest j.
            for (int j = 1; j <= m; j++) if (left[j] + right[m - j] > left[split] + right[m - split]) split = j;
            Rd(a, mid, b2, split);
            Rd(a + mid, n - mid, b2 + split, m - split);
        }
        // Returns the last row of the LCS table in O(m) memory. In reverse mode, row[j] is the LCS
        // of the slice with the last j characters of the window.
        int[] Lcs(int a, int n, int b, int m, bool reverse) {
            var row = new int[m + 1];
            for (int i = 0; i < n; i++) {
                int old = 0;
                for (int j = 1; j <= m; j++) {
                    int keep = row[j];
                    // old carries the previous row's value at j-1, the diagonal cell, before
                    // row[j] is overwritten.
                    row[j] = before.Metin[a + (reverse ? n - i - 1 : i)] == after[b + (reverse ? m - j : j - 1)] ? old + 1 : Math.Max(row[j], row[j - 1]);
                    old = keep;
                }
            }
            return row;
        }
    }
}
