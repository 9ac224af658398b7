// TinyWhisperModel: a generator of a tiny, random-weight Whisper model in the legacy ggml binary
// format that whisper.cpp (as bundled by Whisper.net.Runtime) loads. It exists for tests and local
// runs only: the weights are random, so its transcripts are noise. BCL only, single file.
//
// Layout (little-endian): magic 0x67676d6c; 11 int32 hparams; mel filters (n_mel, n_fft, floats);
// vocab (count, then uint32 length + UTF-8 bytes per token); then each tensor as
// n_dims, name length, ggml type, dims (ne0 first), name bytes, data.
using System;
using System.IO;
using System.Text;

public static class TinyWhisperModel
{
    const int NVocab = 51865;      // >= 51865 => whisper.cpp treats the model as multilingual ("tr" works)
    const int NFileTokens = 50257; // byte-level BPE tokens stored in the file; whisper.cpp adds the special ones
    const int NAudioCtx = 1500, NTextCtx = 448; // standard contexts: 30 s windows, 448 text positions
    const int NState = 32, NHead = 2, NAudioLayer = 4, NTextLayer = 4;
    const int NMels = 80, NFft = 201;
    const int FtypeF16 = 1, TypeF32 = 0, TypeF16 = 1;
    const string Letters = "abcçdefgğhıijklmnoöpqrsştuüvwxyz";

    public static void Write(string path, int seed = 1)
    {
        var rng = new Random(seed);
        using var w = new BinaryWriter(new BufferedStream(File.Create(path), 1 << 16), Encoding.UTF8);

        w.Write(0x67676d6c);
        foreach (var h in new[] { NVocab, NAudioCtx, NState, NHead, NAudioLayer, NTextCtx, NState, NHead, NTextLayer, NMels, FtypeF16 })
            w.Write(h);

        // Mel filter bank: simple overlapping triangles spread over the 201 FFT bins.
        w.Write(NMels);
        w.Write(NFft);
        for (int m = 0; m < NMels; m++)
            for (int f = 0; f < NFft; f++)
                w.Write(MathF.Max(0f, 1f - MathF.Abs(f - (1f + m * (NFft - 2) / (float)(NMels - 1))) / 2.5f));

        // Vocabulary: printable ASCII symbols (incl. " ", which whisper.cpp looks up by text), then
        // distinct short lowercase Turkish letter strings, each once bare and once with a leading space.
        w.Write(NFileTokens);
        for (int i = 0; i < NFileTokens; i++)
        {
            var bytes = Encoding.UTF8.GetBytes(TokenText(i));
            w.Write(bytes.Length);
            w.Write(bytes);
        }

        // Tensors. ggml dims are listed fastest-varying first, e.g. a linear layer is [in, out].
        void Tensor(string name, int type, float scale, float offset, params int[] ne)
        {
            var nameBytes = Encoding.UTF8.GetBytes(name);
            w.Write(ne.Length);
            w.Write(nameBytes.Length);
            w.Write(type);
            foreach (var n in ne) w.Write(n);
            w.Write(nameBytes);
            long count = 1;
            foreach (var n in ne) count *= n;
            for (long i = 0; i < count; i++)
            {
                float v = offset + scale * (rng.NextSingle() * 2f - 1f);
                if (type == TypeF16) w.Write((Half)v); else w.Write(v);
            }
        }
        void Linear(string name, int nIn, int nOut, bool bias = true)
        {
            Tensor(name + ".weight", TypeF16, 1f / MathF.Sqrt(nIn), 0f, nIn, nOut);
            if (bias) Tensor(name + ".bias", TypeF32, 0.02f, 0f, nOut);
        }
        void LayerNorm(string name)
        {
            Tensor(name + ".weight", TypeF32, 0f, 1f, NState);
            Tensor(name + ".bias", TypeF32, 0f, 0f, NState);
        }
        void Attention(string p)
        {
            Linear(p + ".query", NState, NState);
            Linear(p + ".key", NState, NState, bias: false);
            Linear(p + ".value", NState, NState);
            Linear(p + ".out", NState, NState);
        }
        void Block(string p, bool cross)
        {
            LayerNorm(p + "attn_ln");
            Attention(p + "attn");
            if (cross)
            {
                LayerNorm(p + "cross_attn_ln");
                Attention(p + "cross_attn");
            }
            LayerNorm(p + "mlp_ln");
            Linear(p + "mlp.0", NState, 4 * NState);
            Linear(p + "mlp.2", 4 * NState, NState);
        }

        Tensor("encoder.positional_embedding", TypeF32, 0.1f, 0f, NState, NAudioCtx);
        Tensor("encoder.conv1.weight", TypeF16, 1f / MathF.Sqrt(3 * NMels), 0f, 3, NMels, NState);
        Tensor("encoder.conv1.bias", TypeF32, 0.02f, 0f, 1, NState);
        Tensor("encoder.conv2.weight", TypeF16, 1f / MathF.Sqrt(3 * NState), 0f, 3, NState, NState);
        Tensor("encoder.conv2.bias", TypeF32, 0.02f, 0f, 1, NState);
        for (int i = 0; i < NAudioLayer; i++) Block($"encoder.blocks.{i}.", cross: false);
        LayerNorm("encoder.ln_post");

        Tensor("decoder.positional_embedding", TypeF32, 0.1f, 0f, NState, NTextCtx);
        Tensor("decoder.token_embedding.weight", TypeF16, 0.1f, 0f, NState, NVocab);
        for (int i = 0; i < NTextLayer; i++) Block($"decoder.blocks.{i}.", cross: true);
        LayerNorm("decoder.ln");
    }

    // 0..64: ' '..'`', 65..68: '{'..'~' (printable ASCII without a-z); then bijective base-32 letter strings.
    static string TokenText(int i)
    {
        if (i < 69) return ((char)(i < 65 ? 32 + i : 123 + i - 65)).ToString();
        var sb = new StringBuilder((i - 69) % 2 == 1 ? " " : "");
        int start = sb.Length;
        for (int n = (i - 69) / 2 + 1; n > 0; n = (n - 1) / Letters.Length)
            sb.Insert(start, Letters[(n - 1) % Letters.Length]);
        return sb.ToString();
    }
}
