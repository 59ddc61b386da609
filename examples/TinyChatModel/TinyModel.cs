using System.Text;
using System.Text.Json;

/// <summary>Writes a tiny model in the Hugging Face layout AIChat loads (LLaMA config, byte-level BPE
/// tokenizer, safetensors weights from a seed), into user://models/name.</summary>
public static class TinyModel
{
    public static string Write(string userDir, string name, int seed, string dtype = "F32")
    {
        string dir = Directory.CreateDirectory(Path.Combine(userDir, "models", name)).FullName;
        // Byte-level BPE: each byte has a character; three merges on top.
        var vocab = new Dictionary<string, int>();
        int extra = 0;
        for (int b = 0; b < 256; b++)
        {
            bool printable = (b >= '!' && b <= '~') || (b >= 0xA1 && b <= 0xAC) || (b >= 0xAE && b <= 0xFF);
            vocab[char.ConvertFromUtf32(printable ? b : 256 + extra++)] = b + 1;
        }
        string[] merges = { "h e", "l l", "Ġ w" };
        foreach (var m in merges) vocab[m.Replace(" ", "")] = vocab.Count + 1;
        var tokenizer = new
        {
            added_tokens = new[] { new { id = 0, content = "<|endoftext|>", special = true } },
            model = new { type = "BPE", vocab, merges },
        };
        File.WriteAllText(Path.Combine(dir, "tokenizer.json"), JsonSerializer.Serialize(tokenizer));
        int V = vocab.Count + 1, H = 16, I = 32, heads = 2, kv = 1, hd = H / heads, layers = 2;
        File.WriteAllText(Path.Combine(dir, "config.json"), JsonSerializer.Serialize(new
        {
            architectures = new[] { "LlamaForCausalLM" }, model_type = "llama", hidden_size = H, intermediate_size = I,
            num_attention_heads = heads, num_key_value_heads = kv, num_hidden_layers = layers, vocab_size = V,
            rms_norm_eps = 1e-5, rope_theta = 10000.0, tie_word_embeddings = true, eos_token_id = 0,
        }));
        var tensors = new List<(string name, int[] shape)> { ("model.embed_tokens.weight", new[] { V, H }), ("model.norm.weight", new[] { H }) };
        for (int l = 0; l < layers; l++)
        {
            string p = $"model.layers.{l}.";
            tensors.AddRange(new[]
            {
                (p + "input_layernorm.weight", new[] { H }), (p + "self_attn.q_proj.weight", new[] { heads * hd, H }),
                (p + "self_attn.k_proj.weight", new[] { kv * hd, H }), (p + "self_attn.v_proj.weight", new[] { kv * hd, H }),
                (p + "self_attn.o_proj.weight", new[] { H, heads * hd }), (p + "post_attention_layernorm.weight", new[] { H }),
                (p + "mlp.gate_proj.weight", new[] { I, H }), (p + "mlp.up_proj.weight", new[] { I, H }), (p + "mlp.down_proj.weight", new[] { H, I }),
            });
        }
        var rng = new Random(seed);
        var header = new Dictionary<string, object>();
        var data = new MemoryStream();
        int width = dtype == "F32" ? 4 : 2;
        foreach (var (tensor, shape) in tensors)
        {
            long start = data.Length;
            int count = shape.Aggregate(1, (a, b) => a * b);
            for (int i = 0; i < count; i++)
            {
                float v = tensor.EndsWith("norm.weight") ? 1f : (float)(rng.NextDouble() * 2 - 1) * 0.5f;
                var bytes = BitConverter.GetBytes(v);
                data.Write(dtype == "F32" ? bytes : dtype == "BF16" ? bytes[2..4] : BitConverter.GetBytes((Half)v));
            }
            header[tensor] = new { dtype, shape, data_offsets = new[] { start, data.Length } };
        }
        var headerBytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(header));
        using var file = File.Create(Path.Combine(dir, "model.safetensors"));
        file.Write(BitConverter.GetBytes((ulong)headerBytes.Length));
        file.Write(headerBytes);
        data.Position = 0;
        data.CopyTo(file);
        return dir;
    }
}
