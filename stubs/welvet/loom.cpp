// A small working replacement for the bundled native ML library ("welvet"/libloom), which can't be
// had. Written from its C# callers (LoomInterop.Loom): one global current network built from a JSON
// config (dense, conv2d and single-step lstm layers), forward passes, mse training, save/load as
// JSON, and a step API (one sample at a time, gradients accumulated then applied); and for the chat,
// a byte-level BPE tokenizer (tokenizer.json) and a LLaMA-layout transformer (config.json and
// model.safetensors in F32, F16 or BF16) that samples the next token. Every returned string is
// malloc'd and freed through FreeLoomString; one lock guards every entry point.
#include <nlohmann/json.hpp>

#include <algorithm>
#include <cctype>
#include <set>
#include <cmath>
#include <cstdint>
#include <cstdlib>
#include <cstring>
#include <map>
#include <mutex>
#include <random>
#include <string>
#include <vector>

using json = nlohmann::json;

namespace {

std::mutex g_lock;
std::mt19937 g_rng{std::random_device{}()};

char* Reply(const std::string& s) {
    char* p = static_cast<char*>(std::malloc(s.size() + 1));
    std::memcpy(p, s.c_str(), s.size() + 1);
    return p;
}
char* Error(const std::string& msg) { return Reply(json{{"error", msg}}.dump()); }

int SizeOf(const json& layer, std::initializer_list<const char*> keys) {
    for (const char* k : keys)
        if (layer.contains(k) && layer[k].is_number()) return layer[k].get<int>();
    return 0;
}

// ── Layers ──────────────────────────────────────────────────────────────────
struct Layer {
    std::string type = "dense", act = "linear";
    int in = 0, out = 0;
    // conv2d
    int inC = 0, outC = 0, k = 3, stride = 1, pad = 0, inH = 0, inW = 0, outH = 0, outW = 0;
    // Weights: dense out×in; conv2d outC×inC×k×k; lstm (4·hidden)×in (gates i, f, g, o).
    std::vector<float> w, b, gw, gb;
    // Caches of the last forward pass.
    std::vector<float> x, z, y, gates, cell;

    void Init() {
        size_t wn = type == "conv2d" ? (size_t)outC * inC * k * k : type == "lstm" ? (size_t)4 * out * in : (size_t)out * in;
        size_t bn = type == "conv2d" ? outC : type == "lstm" ? 4 * out : out;
        int fanIn = type == "conv2d" ? inC * k * k : in;
        float limit = std::sqrt(6.0f / std::max(1, fanIn + (type == "conv2d" ? outC : out)));
        std::uniform_real_distribution<float> d(-limit, limit);
        w.resize(wn); b.assign(bn, 0.0f);
        for (auto& v : w) v = d(g_rng);
        gw.assign(wn, 0.0f); gb.assign(bn, 0.0f);
    }
};

float Act(const std::string& a, float v) {
    if (a == "relu") return v > 0 ? v : 0;
    if (a == "leaky_relu") return v > 0 ? v : 0.01f * v;
    if (a == "tanh") return std::tanh(v);
    if (a == "sigmoid") return 1.0f / (1.0f + std::exp(-v));
    return v;
}
float ActGrad(const std::string& a, float z, float y) {
    if (a == "relu") return z > 0 ? 1.0f : 0.0f;
    if (a == "leaky_relu") return z > 0 ? 1.0f : 0.01f;
    if (a == "tanh") return 1.0f - y * y;
    if (a == "sigmoid") return y * (1.0f - y);
    return 1.0f;
}
float Sigmoid(float v) { return 1.0f / (1.0f + std::exp(-v)); }

void ApplyActivation(Layer& L) {
    L.y.resize(L.z.size());
    if (L.act == "softmax") {
        float m = L.z.empty() ? 0 : *std::max_element(L.z.begin(), L.z.end()), s = 0;
        for (size_t i = 0; i < L.z.size(); i++) { L.y[i] = std::exp(L.z[i] - m); s += L.y[i]; }
        for (auto& v : L.y) v /= s;
    } else {
        for (size_t i = 0; i < L.z.size(); i++) L.y[i] = Act(L.act, L.z[i]);
    }
}

const std::vector<float>& Forward(Layer& L, const std::vector<float>& input) {
    L.x = input;
    L.x.resize(L.in, 0.0f);
    if (L.type == "conv2d") {
        L.z.assign((size_t)L.outC * L.outH * L.outW, 0.0f);
        for (int oc = 0; oc < L.outC; oc++)
            for (int oy = 0; oy < L.outH; oy++)
                for (int ox = 0; ox < L.outW; ox++) {
                    float s = L.b[oc];
                    for (int ic = 0; ic < L.inC; ic++)
                        for (int ky = 0; ky < L.k; ky++)
                            for (int kx = 0; kx < L.k; kx++) {
                                int iy = oy * L.stride - L.pad + ky, ix = ox * L.stride - L.pad + kx;
                                if (iy < 0 || ix < 0 || iy >= L.inH || ix >= L.inW) continue;
                                s += L.w[((oc * L.inC + ic) * L.k + ky) * L.k + kx] * L.x[(ic * L.inH + iy) * L.inW + ix];
                            }
                    L.z[(oc * L.outH + oy) * L.outW + ox] = s;
                }
        ApplyActivation(L);
    } else if (L.type == "lstm") {
        // One time step from a zero state: c = i·g, h = o·act(c).
        int H = L.out;
        L.gates.assign(4 * H, 0.0f);
        for (int r = 0; r < 4 * H; r++) {
            float s = L.b[r];
            for (int c = 0; c < L.in; c++) s += L.w[(size_t)r * L.in + c] * L.x[c];
            L.gates[r] = s;
        }
        L.cell.assign(H, 0.0f); L.z.assign(H, 0.0f); L.y.assign(H, 0.0f);
        for (int h = 0; h < H; h++) {
            float i = Sigmoid(L.gates[h]), g = std::tanh(L.gates[2 * H + h]), o = Sigmoid(L.gates[3 * H + h]);
            L.cell[h] = i * g;
            L.z[h] = L.cell[h];
            L.y[h] = o * std::tanh(L.cell[h]);
        }
    } else {
        L.z.assign(L.out, 0.0f);
        for (int r = 0; r < L.out; r++) {
            float s = L.b[r];
            const float* row = &L.w[(size_t)r * L.in];
            for (int c = 0; c < L.in; c++) s += row[c] * L.x[c];
            L.z[r] = s;
        }
        ApplyActivation(L);
    }
    return L.y;
}

// Takes dL/dz (dense, conv2d) or dL/dh (lstm); accumulates parameter gradients; returns dL/dx.
std::vector<float> Backward(Layer& L, const std::vector<float>& dz) {
    std::vector<float> dx(L.in, 0.0f);
    if (L.type == "conv2d") {
        for (int oc = 0; oc < L.outC; oc++)
            for (int oy = 0; oy < L.outH; oy++)
                for (int ox = 0; ox < L.outW; ox++) {
                    float g = dz[(oc * L.outH + oy) * L.outW + ox];
                    L.gb[oc] += g;
                    for (int ic = 0; ic < L.inC; ic++)
                        for (int ky = 0; ky < L.k; ky++)
                            for (int kx = 0; kx < L.k; kx++) {
                                int iy = oy * L.stride - L.pad + ky, ix = ox * L.stride - L.pad + kx;
                                if (iy < 0 || ix < 0 || iy >= L.inH || ix >= L.inW) continue;
                                size_t wi = ((oc * L.inC + ic) * L.k + ky) * L.k + kx, xi = (ic * L.inH + iy) * L.inW + ix;
                                L.gw[wi] += g * L.x[xi];
                                dx[xi] += g * L.w[wi];
                            }
                }
    } else if (L.type == "lstm") {
        int H = L.out;
        std::vector<float> dg(4 * H, 0.0f);
        for (int h = 0; h < H; h++) {
            float i = Sigmoid(L.gates[h]), g = std::tanh(L.gates[2 * H + h]), o = Sigmoid(L.gates[3 * H + h]);
            float tc = std::tanh(L.cell[h]);
            float dc = dz[h] * o * (1 - tc * tc);
            dg[h] = dc * g * i * (1 - i);
            dg[2 * H + h] = dc * i * (1 - g * g);
            dg[3 * H + h] = dz[h] * tc * o * (1 - o);
        }
        for (int r = 0; r < 4 * H; r++) {
            L.gb[r] += dg[r];
            for (int c = 0; c < L.in; c++) {
                L.gw[(size_t)r * L.in + c] += dg[r] * L.x[c];
                dx[c] += dg[r] * L.w[(size_t)r * L.in + c];
            }
        }
    } else {
        for (int r = 0; r < L.out; r++) {
            L.gb[r] += dz[r];
            float* grow = &L.gw[(size_t)r * L.in];
            const float* row = &L.w[(size_t)r * L.in];
            for (int c = 0; c < L.in; c++) { grow[c] += dz[r] * L.x[c]; dx[c] += dz[r] * row[c]; }
        }
    }
    return dx;
}

// dL/dy of a layer's output → dL/dz (for lstm the output's gradient itself).
std::vector<float> ThroughActivation(const Layer& L, const std::vector<float>& dy, bool logitsGiven) {
    if (L.type == "lstm" || logitsGiven) return dy;
    std::vector<float> dz(dy.size());
    if (L.act == "softmax") {
        float dot = 0;
        for (size_t j = 0; j < dy.size(); j++) dot += dy[j] * L.y[j];
        for (size_t i = 0; i < dy.size(); i++) dz[i] = L.y[i] * (dy[i] - dot);
    } else {
        for (size_t i = 0; i < dy.size(); i++) dz[i] = dy[i] * ActGrad(L.act, L.z[i], L.y[i]);
    }
    return dz;
}

struct Network {
    std::vector<Layer> layers;
    int InputSize() const { return layers.empty() ? 0 : layers.front().in; }
    std::vector<float> Run(const std::vector<float>& input) {
        std::vector<float> v = input;
        for (auto& L : layers) v = Forward(L, v);
        return v;
    }
    // Backpropagates dL/d(output); the last layer's softmax is skipped when the caller gives logits' gradient.
    void Back(std::vector<float> grad, bool logitsGiven) {
        for (int i = (int)layers.size() - 1; i >= 0; i--) {
            auto& L = layers[i];
            grad.resize(L.y.size(), 0.0f);
            grad = Backward(L, ThroughActivation(L, grad, logitsGiven && i == (int)layers.size() - 1 && L.act == "softmax"));
        }
    }
    void Apply(float lr) {
        for (auto& L : layers) {
            for (size_t i = 0; i < L.w.size(); i++) { L.w[i] -= lr * L.gw[i]; L.gw[i] = 0; }
            for (size_t i = 0; i < L.b.size(); i++) { L.b[i] -= lr * L.gb[i]; L.gb[i] = 0; }
        }
    }
};

Network g_net;
std::map<int64_t, std::vector<float>> g_states;  // step handle → its input
std::map<int64_t, std::vector<float>> g_outputs;
int64_t g_nextHandle = 1;

// Builds the layers from any of the config dialects the callers send.
Network Build(const json& cfg) {
    const json* list = nullptr;
    for (const char* key : {"layers", "hidden_layers", "layerList"})
        if (cfg.contains(key) && cfg[key].is_array()) { list = &cfg[key]; break; }
    if (!list || list->empty()) throw std::runtime_error("config has no layer list (layers, hidden_layers or layerList)");
    Network net;
    int prev = 0;
    for (const auto& j : *list) {
        Layer L;
        L.type = j.value("type", std::string("dense"));
        L.act = j.value("activation", std::string(L.type == "lstm" ? "tanh" : "linear"));
        if (L.type == "conv2d") {
            L.inC = SizeOf(j, {"inChannels", "in_channels"}); L.outC = SizeOf(j, {"outChannels", "out_channels"});
            L.k = SizeOf(j, {"kernelSize", "kernel_size"}); L.stride = std::max(1, SizeOf(j, {"stride"}));
            L.pad = SizeOf(j, {"padding"}); L.inH = SizeOf(j, {"inHeight", "in_height"}); L.inW = SizeOf(j, {"inWidth", "in_width"});
            L.outH = SizeOf(j, {"outHeight", "out_height"}); L.outW = SizeOf(j, {"outWidth", "out_width"});
            if (L.k <= 0) L.k = 3;
            if (L.outH <= 0) L.outH = (L.inH + 2 * L.pad - L.k) / L.stride + 1;
            if (L.outW <= 0) L.outW = (L.inW + 2 * L.pad - L.k) / L.stride + 1;
            L.in = L.inC * L.inH * L.inW; L.out = L.outC * L.outH * L.outW;
        } else if (L.type == "lstm") {
            L.in = SizeOf(j, {"input", "input_size", "inputs", "inputSize"});
            L.out = SizeOf(j, {"hidden", "hidden_size", "output", "output_size", "outputs", "outputSize"});
        } else if (L.type == "dense") {
            L.in = SizeOf(j, {"input_size", "inputs", "input", "inputSize"});
            L.out = SizeOf(j, {"output_size", "outputs", "output", "outputSize"});
        } else {
            throw std::runtime_error("unknown layer type: " + L.type);
        }
        if (L.in <= 0) L.in = prev;
        if (L.in <= 0 || L.out <= 0) throw std::runtime_error("layer " + std::to_string(net.layers.size()) + " has no sizes");
        static const char* acts[] = {"relu", "leaky_relu", "tanh", "sigmoid", "softmax", "linear"};
        if (std::find_if(std::begin(acts), std::end(acts), [&](const char* a) { return L.act == a; }) == std::end(acts))
            throw std::runtime_error("unknown activation: " + L.act);
        L.Init();
        prev = L.out;
        net.layers.push_back(std::move(L));
    }
    return net;
}

json ToJson(const std::vector<float>& v) {
    json a = json::array();
    for (float f : v) a.push_back(std::isfinite(f) ? f : 0.0f);
    return a;
}
std::vector<float> FromPtr(const float* p, int n) { return p && n > 0 ? std::vector<float>(p, p + n) : std::vector<float>(); }
std::vector<float> FromJson(const json& a) {
    std::vector<float> v;
    if (a.is_array()) for (const auto& x : a) v.push_back(x.is_number() ? x.get<float>() : 0.0f);
    return v;
}


// ── Byte-level BPE tokenizer (Hugging Face tokenizer.json) ──────────────────
struct Tokenizer {
    std::map<std::string, int> vocab;
    std::vector<std::string> idToToken;
    std::map<std::pair<std::string, std::string>, int> ranks;
    std::vector<std::pair<std::string, int>> added;  // content, id (longest first)
    std::map<int, bool> special;
    std::string byteToUnicode[256];
    std::map<std::string, uint8_t> unicodeToByte;
};
Tokenizer g_tok;

std::string Utf8(uint32_t cp) {
    std::string s;
    if (cp < 0x80) s += (char)cp;
    else if (cp < 0x800) { s += (char)(0xC0 | (cp >> 6)); s += (char)(0x80 | (cp & 0x3F)); }
    else { s += (char)(0xE0 | (cp >> 12)); s += (char)(0x80 | ((cp >> 6) & 0x3F)); s += (char)(0x80 | (cp & 0x3F)); }
    return s;
}

// Splits a UTF-8 string into its characters.
std::vector<std::string> Chars(const std::string& s) {
    std::vector<std::string> out;
    for (size_t i = 0; i < s.size();) {
        unsigned char c = s[i];
        size_t n = c < 0x80 ? 1 : (c >> 5) == 6 ? 2 : (c >> 4) == 14 ? 3 : 4;
        out.push_back(s.substr(i, n));
        i += n;
    }
    return out;
}

void LoadTokenizer(const json& j) {
    Tokenizer t;
    // The byte-to-character table of byte-level BPE: printable bytes stand for themselves, the
    // others take the characters from 256 on.
    int n = 0;
    for (int b = 0; b < 256; b++) {
        bool printable = (b >= '!' && b <= '~') || (b >= 0xA1 && b <= 0xAC) || (b >= 0xAE && b <= 0xFF);
        t.byteToUnicode[b] = Utf8(printable ? b : 256 + n++);
        t.unicodeToByte[t.byteToUnicode[b]] = (uint8_t)b;
    }
    const json& model = j.at("model");
    if (model.value("type", std::string("BPE")) != "BPE") throw std::runtime_error("only BPE models are supported");
    for (auto it = model.at("vocab").begin(); it != model.at("vocab").end(); ++it) t.vocab[it.key()] = it.value().get<int>();
    int rank = 0;
    for (const auto& m : model.value("merges", json::array())) {
        std::string a, b;
        if (m.is_string()) { std::string s = m.get<std::string>(); size_t sp = s.find(' '); a = s.substr(0, sp); b = s.substr(sp + 1); }
        else { a = m[0].get<std::string>(); b = m[1].get<std::string>(); }
        t.ranks[{a, b}] = rank++;
    }
    for (const auto& a : j.value("added_tokens", json::array())) {
        int id = a.at("id").get<int>();
        std::string content = a.at("content").get<std::string>();
        t.vocab[content] = id;
        t.added.push_back({content, id});
        t.special[id] = a.value("special", false);
    }
    std::sort(t.added.begin(), t.added.end(), [](auto& x, auto& y) { return x.first.size() > y.first.size(); });
    int maxId = 0;
    for (auto& [tok, id] : t.vocab) maxId = std::max(maxId, id);
    t.idToToken.assign(maxId + 1, "");
    for (auto& [tok, id] : t.vocab) t.idToToken[id] = tok;
    g_tok = std::move(t);
}

enum CharClass { Letter, Digit, Space, Other };
CharClass ClassOf(unsigned char c) {
    if (std::isalpha(c) || c >= 0x80) return Letter;
    if (std::isdigit(c)) return Digit;
    if (std::isspace(c)) return Space;
    return Other;
}

// Pre-tokenization as byte-level BPE does it: an optional leading space joined to a run of
// letters, of digits or of other signs; runs of spaces stand alone.
std::vector<std::string> PreTokenize(const std::string& text) {
    std::vector<std::string> pieces;
    size_t i = 0, n = text.size();
    while (i < n) {
        size_t start = i;
        if (text[i] == ' ' && i + 1 < n && ClassOf(text[i + 1]) != Space) i++;
        CharClass k = ClassOf(text[i]);
        if (k == Space) {
            size_t j = i;
            while (j < n && ClassOf(text[j]) == Space) j++;
            // The last space before a word stays with the word.
            if (j < n && j - i > 1 && text[j - 1] == ' ') j--;
            i = j;
        } else {
            while (i < n && ClassOf(text[i]) == k) i++;
        }
        pieces.push_back(text.substr(start, i - start));
    }
    return pieces;
}

void BpeWord(const std::string& word, std::vector<int>& out) {
    std::vector<std::string> parts;
    for (unsigned char c : word) parts.push_back(g_tok.byteToUnicode[c]);
    while (parts.size() > 1) {
        int best = INT32_MAX; size_t at = 0;
        for (size_t i = 0; i + 1 < parts.size(); i++) {
            auto r = g_tok.ranks.find({parts[i], parts[i + 1]});
            if (r != g_tok.ranks.end() && r->second < best) { best = r->second; at = i; }
        }
        if (best == INT32_MAX) break;
        parts[at] += parts[at + 1];
        parts.erase(parts.begin() + at + 1);
    }
    for (auto& p : parts) {
        auto v = g_tok.vocab.find(p);
        if (v != g_tok.vocab.end()) out.push_back(v->second);
        else for (auto& ch : Chars(p)) { auto c = g_tok.vocab.find(ch); if (c != g_tok.vocab.end()) out.push_back(c->second); }
    }
}

std::vector<int> Encode(const std::string& text) {
    std::vector<int> ids;
    size_t i = 0, plain = 0;
    auto flush = [&](size_t upto) { for (auto& w : PreTokenize(text.substr(plain, upto - plain))) BpeWord(w, ids); };
    while (i < text.size()) {
        bool matched = false;
        for (auto& [content, id] : g_tok.added)
            if (!content.empty() && text.compare(i, content.size(), content) == 0) {
                flush(i); ids.push_back(id); i += content.size(); plain = i; matched = true; break;
            }
        if (!matched) i++;
    }
    flush(text.size());
    return ids;
}

std::string Decode(const std::vector<int>& ids, bool skipSpecial) {
    std::string out;
    for (int id : ids) {
        if (id < 0 || id >= (int)g_tok.idToToken.size()) continue;
        if (g_tok.special.count(id)) { if (!skipSpecial || !g_tok.special[id]) out += g_tok.idToToken[id]; continue; }
        for (auto& ch : Chars(g_tok.idToToken[id])) {
            auto b = g_tok.unicodeToByte.find(ch);
            out += b != g_tok.unicodeToByte.end() ? std::string(1, (char)b->second) : ch;
        }
    }
    return out;
}

// ── LLaMA-layout transformer from config.json and model.safetensors ────────
struct LlmLayer { std::vector<float> attnNorm, q, k, v, o, mlpNorm, gate, up, down; };
struct Llm {
    int H = 0, I = 0, nHeads = 0, nKv = 0, headDim = 0, V = 0;
    float eps = 1e-5f, theta = 10000.0f;
    std::vector<float> embed, norm, lmHead;
    std::vector<LlmLayer> layers;
    std::set<int> eos;
    std::mt19937 rng{42};
};
Llm g_llm;

float Half(uint16_t h) {
    uint32_t sign = (h & 0x8000u) << 16, exp = (h >> 10) & 0x1F, mant = h & 0x3FF, f;
    if (exp == 0) { if (mant == 0) f = sign; else { exp = 1; while (!(mant & 0x400)) { mant <<= 1; exp--; } mant &= 0x3FF; f = sign | ((exp + 112) << 23) | (mant << 13); } }
    else if (exp == 31) f = sign | 0x7F800000u | (mant << 13);
    else f = sign | ((exp + 112) << 23) | (mant << 13);
    float out; std::memcpy(&out, &f, 4); return out;
}

struct Tensors {
    json header;
    const uint8_t* data = nullptr;
    size_t size = 0;
    bool Has(const std::string& name) const { return header.contains(name); }
    std::vector<float> Get(const std::string& name, size_t expected) const {
        if (!header.contains(name)) throw std::runtime_error("missing tensor " + name);
        const json& t = header[name];
        std::string dtype = t.at("dtype");
        size_t from = t.at("data_offsets")[0], to = t.at("data_offsets")[1];
        if (to > size || from > to) throw std::runtime_error("tensor " + name + " is out of the file");
        size_t width = dtype == "F32" ? 4 : (dtype == "F16" || dtype == "BF16") ? 2 : 0;
        if (width == 0) throw std::runtime_error("tensor " + name + " has unsupported dtype " + dtype);
        size_t n = (to - from) / width;
        if (n != expected) throw std::runtime_error("tensor " + name + " has " + std::to_string(n) + " values, expected " + std::to_string(expected));
        std::vector<float> out(n);
        const uint8_t* p = data + from;
        for (size_t i = 0; i < n; i++) {
            if (dtype == "F32") std::memcpy(&out[i], p + 4 * i, 4);
            else {
                uint16_t h; std::memcpy(&h, p + 2 * i, 2);
                if (dtype == "F16") out[i] = Half(h);
                else { uint32_t f = (uint32_t)h << 16; std::memcpy(&out[i], &f, 4); }
            }
        }
        return out;
    }
};

void LoadModel(const json& cfg, const uint8_t* weights, int32_t len) {
    bool llama = false;
    for (const auto& a : cfg.value("architectures", json::array())) if (a.get<std::string>() == "LlamaForCausalLM") llama = true;
    if (!llama && cfg.value("model_type", std::string()) != "llama") throw std::runtime_error("only the LlamaForCausalLM architecture is supported");
    if (len < 8) throw std::runtime_error("model.safetensors is too short");
    uint64_t hlen; std::memcpy(&hlen, weights, 8);
    if (8 + hlen > (uint64_t)len) throw std::runtime_error("model.safetensors header is cut");
    Tensors t;
    t.header = json::parse(std::string(reinterpret_cast<const char*>(weights) + 8, hlen));
    t.data = weights + 8 + hlen;
    t.size = len - 8 - hlen;
    Llm m;
    m.H = cfg.at("hidden_size"); m.I = cfg.at("intermediate_size"); m.nHeads = cfg.at("num_attention_heads");
    m.nKv = cfg.value("num_key_value_heads", m.nHeads); m.V = cfg.at("vocab_size");
    m.headDim = cfg.value("head_dim", m.H / m.nHeads);
    m.eps = cfg.value("rms_norm_eps", 1e-5f); m.theta = cfg.value("rope_theta", 10000.0f);
    const json& eos = cfg.contains("eos_token_id") ? cfg["eos_token_id"] : json();
    if (eos.is_number()) m.eos.insert(eos.get<int>());
    else if (eos.is_array()) for (const auto& e : eos) m.eos.insert(e.get<int>());
    int L = cfg.at("num_hidden_layers");
    size_t H = m.H, I = m.I, qd = (size_t)m.nHeads * m.headDim, kvd = (size_t)m.nKv * m.headDim;
    m.embed = t.Get("model.embed_tokens.weight", (size_t)m.V * H);
    m.norm = t.Get("model.norm.weight", H);
    bool tied = cfg.value("tie_word_embeddings", false) || !t.Has("lm_head.weight");
    m.lmHead = tied ? m.embed : t.Get("lm_head.weight", (size_t)m.V * H);
    for (int l = 0; l < L; l++) {
        std::string p = "model.layers." + std::to_string(l) + ".";
        LlmLayer ly;
        ly.attnNorm = t.Get(p + "input_layernorm.weight", H);
        ly.q = t.Get(p + "self_attn.q_proj.weight", qd * H);
        ly.k = t.Get(p + "self_attn.k_proj.weight", kvd * H);
        ly.v = t.Get(p + "self_attn.v_proj.weight", kvd * H);
        ly.o = t.Get(p + "self_attn.o_proj.weight", H * qd);
        ly.mlpNorm = t.Get(p + "post_attention_layernorm.weight", H);
        ly.gate = t.Get(p + "mlp.gate_proj.weight", I * H);
        ly.up = t.Get(p + "mlp.up_proj.weight", I * H);
        ly.down = t.Get(p + "mlp.down_proj.weight", H * I);
        m.layers.push_back(std::move(ly));
    }
    g_llm = std::move(m);
}

void MatVec(const std::vector<float>& w, const float* x, float* y, size_t rows, size_t cols) {
    for (size_t r = 0; r < rows; r++) {
        const float* row = &w[r * cols];
        float s = 0;
        for (size_t c = 0; c < cols; c++) s += row[c] * x[c];
        y[r] = s;
    }
}

void RmsNorm(const float* x, const std::vector<float>& w, float* out, size_t n, float eps) {
    float ss = 0;
    for (size_t i = 0; i < n; i++) ss += x[i] * x[i];
    float inv = 1.0f / std::sqrt(ss / n + eps);
    for (size_t i = 0; i < n; i++) out[i] = x[i] * inv * w[i];
}

// Rotary embedding on one head, in the rotate-half layout.
void Rope(float* v, int pos, int headDim, float theta) {
    int half = headDim / 2;
    for (int i = 0; i < half; i++) {
        float freq = std::pow(theta, -2.0f * i / headDim), a = pos * freq, c = std::cos(a), s = std::sin(a);
        float x1 = v[i], x2 = v[i + half];
        v[i] = x1 * c - x2 * s;
        v[i + half] = x2 * c + x1 * s;
    }
}

// The logits of the token after the sequence (the whole sequence is run, with causal attention).
std::vector<float> Logits(const std::vector<int>& ids) {
    Llm& m = g_llm;
    size_t T = ids.size(), H = m.H, hd = m.headDim, qd = (size_t)m.nHeads * hd, kvd = (size_t)m.nKv * hd;
    std::vector<float> x(T * H), h(H), q(T * qd), k(T * kvd), v(T * kvd), att(qd), o(H), g(m.I), u(m.I), scores(T);
    for (size_t t = 0; t < T; t++) {
        int id = ids[t];
        if (id < 0 || id >= m.V) throw std::runtime_error("token id " + std::to_string(id) + " is out of the vocabulary");
        std::memcpy(&x[t * H], &m.embed[(size_t)id * H], H * sizeof(float));
    }
    for (auto& ly : m.layers) {
        for (size_t t = 0; t < T; t++) {
            RmsNorm(&x[t * H], ly.attnNorm, h.data(), H, m.eps);
            MatVec(ly.q, h.data(), &q[t * qd], qd, H);
            MatVec(ly.k, h.data(), &k[t * kvd], kvd, H);
            MatVec(ly.v, h.data(), &v[t * kvd], kvd, H);
            for (int hh = 0; hh < m.nHeads; hh++) Rope(&q[t * qd + hh * hd], (int)t, (int)hd, m.theta);
            for (int hh = 0; hh < m.nKv; hh++) Rope(&k[t * kvd + hh * hd], (int)t, (int)hd, m.theta);
        }
        int group = m.nHeads / m.nKv;
        for (size_t t = 0; t < T; t++) {
            for (int hh = 0; hh < m.nHeads; hh++) {
                const float* qh = &q[t * qd + hh * hd];
                int kvh = hh / group;
                float mx = -INFINITY;
                for (size_t s = 0; s <= t; s++) {
                    const float* kh = &k[s * kvd + kvh * hd];
                    float d = 0;
                    for (size_t i = 0; i < hd; i++) d += qh[i] * kh[i];
                    scores[s] = d / std::sqrt((float)hd);
                    mx = std::max(mx, scores[s]);
                }
                float sum = 0;
                for (size_t s = 0; s <= t; s++) { scores[s] = std::exp(scores[s] - mx); sum += scores[s]; }
                float* out = &att[hh * hd];
                std::fill(out, out + hd, 0.0f);
                for (size_t s = 0; s <= t; s++) {
                    const float* vh = &v[s * kvd + kvh * hd];
                    for (size_t i = 0; i < hd; i++) out[i] += scores[s] / sum * vh[i];
                }
            }
            MatVec(ly.o, att.data(), o.data(), H, qd);
            for (size_t i = 0; i < H; i++) x[t * H + i] += o[i];
            RmsNorm(&x[t * H], ly.mlpNorm, h.data(), H, m.eps);
            MatVec(ly.gate, h.data(), g.data(), m.I, H);
            MatVec(ly.up, h.data(), u.data(), m.I, H);
            for (int i = 0; i < m.I; i++) g[i] = g[i] / (1.0f + std::exp(-g[i])) * u[i];
            MatVec(ly.down, g.data(), o.data(), H, m.I);
            for (size_t i = 0; i < H; i++) x[t * H + i] += o[i];
        }
    }
    RmsNorm(&x[(T - 1) * H], m.norm, h.data(), H, m.eps);
    std::vector<float> logits(m.V);
    MatVec(m.lmHead, h.data(), logits.data(), m.V, H);
    return logits;
}

int Sample(const std::vector<float>& logits, float temperature) {
    if (temperature <= 0) return (int)(std::max_element(logits.begin(), logits.end()) - logits.begin());
    float mx = *std::max_element(logits.begin(), logits.end());
    std::vector<double> p(logits.size());
    double sum = 0;
    for (size_t i = 0; i < logits.size(); i++) { p[i] = std::exp((logits[i] - mx) / temperature); sum += p[i]; }
    double r = std::uniform_real_distribution<double>(0.0, sum)(g_llm.rng);
    for (size_t i = 0; i < p.size(); i++) { r -= p[i]; if (r <= 0) return (int)i; }
    return (int)p.size() - 1;
}

}  // namespace

extern "C" {

void FreeLoomString(char* str) { std::free(str); }

char* CreateLoomNetwork(const char* jsonConfig) {
    std::lock_guard<std::mutex> lock(g_lock);
    try {
        g_net = Build(json::parse(jsonConfig ? jsonConfig : ""));
        json sizes = json::array();
        for (auto& L : g_net.layers) sizes.push_back({{"type", L.type}, {"input", L.in}, {"output", L.out}, {"activation", L.act}});
        return Reply(json{{"success", true}, {"layers", sizes}}.dump());
    } catch (const std::exception& e) {
        return Error(std::string("CreateLoomNetwork: ") + e.what());
    }
}

char* LoomForward(const float* inputs, int32_t length) {
    std::lock_guard<std::mutex> lock(g_lock);
    if (g_net.layers.empty()) return Error("no network: call CreateLoomNetwork first");
    return Reply(ToJson(g_net.Run(FromPtr(inputs, length))).dump());
}

// Trains on [{"Input","Output"}] or [{"input","target"}] batches with mse, per-sample SGD.
char* LoomTrain(const char* batchesJSON, const char* configJSON) {
    std::lock_guard<std::mutex> lock(g_lock);
    try {
        if (g_net.layers.empty()) return Reply(json::array({{{"error", "no network: call CreateLoomNetwork first"}}}).dump());
        json batches = json::parse(batchesJSON ? batchesJSON : "[]"), cfg = json::parse(configJSON ? configJSON : "{}");
        int epochs = std::max(1, cfg.value("Epochs", 1));
        float lr = cfg.value("LearningRate", 0.01f), clip = cfg.value("GradientClip", 0.0f);
        std::vector<std::pair<std::vector<float>, std::vector<float>>> samples;
        for (const auto& b : batches) {
            const json& in = b.contains("Input") ? b["Input"] : b.contains("input") ? b["input"] : json();
            const json& out = b.contains("Output") ? b["Output"] : b.contains("target") ? b["target"] : b.contains("output") ? b["output"] : json();
            if (in.is_array() && out.is_array()) samples.emplace_back(FromJson(in), FromJson(out));
        }
        if (samples.empty()) return Reply(json::array({{{"error", "no training samples"}}}).dump());
        std::vector<float> history;
        float best = INFINITY;
        for (int e = 0; e < epochs; e++) {
            double total = 0;
            for (auto& [x, t] : samples) {
                auto y = g_net.Run(x);
                std::vector<float> dy(y.size(), 0.0f);
                for (size_t i = 0; i < y.size(); i++) {
                    float target = i < t.size() ? t[i] : 0.0f, d = y[i] - target;
                    total += d * d / y.size();
                    dy[i] = 2.0f * d / y.size();
                }
                if (clip > 0) {
                    float n = 0; for (float g : dy) n += g * g; n = std::sqrt(n);
                    if (n > clip) for (auto& g : dy) g *= clip / n;
                }
                g_net.Back(dy, false);
                g_net.Apply(lr);
            }
            float loss = (float)(total / samples.size());
            history.push_back(loss);
            best = std::min(best, loss);
        }
        return Reply(json::array({{{"FinalLoss", history.back()}, {"BestLoss", best}, {"LossHistory", ToJson(history)}, {"Epochs", epochs}}}).dump());
    } catch (const std::exception& e) {
        return Reply(json::array({{{"error", std::string("LoomTrain: ") + e.what()}}}).dump());
    }
}

char* LoomSaveModel(const char* modelID) {
    std::lock_guard<std::mutex> lock(g_lock);
    if (g_net.layers.empty()) return Error("no network to save");
    json layers = json::array();
    for (auto& L : g_net.layers) {
        json j = {{"type", L.type}, {"activation", L.act}, {"input_size", L.in}, {"output_size", L.out}, {"weights", ToJson(L.w)}, {"biases", ToJson(L.b)}};
        if (L.type == "conv2d")
            j.update({{"inChannels", L.inC}, {"outChannels", L.outC}, {"kernelSize", L.k}, {"stride", L.stride}, {"padding", L.pad},
                      {"inHeight", L.inH}, {"inWidth", L.inW}, {"outHeight", L.outH}, {"outWidth", L.outW}});
        if (L.type == "lstm") j["hidden"] = L.out, j["input"] = L.in;
        layers.push_back(j);
    }
    return Reply(json{{"format", "loom-replacement-1"}, {"id", modelID ? modelID : "model"}, {"layers", layers}}.dump());
}

char* LoomLoadModel(const char* jsonString, const char* modelID) {
    std::lock_guard<std::mutex> lock(g_lock);
    try {
        json m = json::parse(jsonString ? jsonString : "");
        if (m.contains("error")) return Error("the model text is an error reply");
        Network net = Build(m);
        for (size_t i = 0; i < net.layers.size(); i++) {
            const json& j = m["layers"][i];
            auto w = FromJson(j.value("weights", json::array())), b = FromJson(j.value("biases", json::array()));
            if (w.size() != net.layers[i].w.size() || b.size() != net.layers[i].b.size())
                return Error("layer " + std::to_string(i) + " has weights of the wrong size");
            net.layers[i].w = w; net.layers[i].b = b;
        }
        g_net = std::move(net);
        return Reply(json{{"success", true}, {"id", modelID ? modelID : ""}, {"layers", g_net.layers.size()}}.dump());
    } catch (const std::exception& e) {
        return Error(std::string("LoomLoadModel: ") + e.what());
    }
}

char* LoomEvaluateNetwork(const char* inputsJSON, const char* expectedOutputsJSON) {
    std::lock_guard<std::mutex> lock(g_lock);
    try {
        if (g_net.layers.empty()) return Error("no network");
        json ins = json::parse(inputsJSON), exp = json::parse(expectedOutputsJSON);
        double total = 0; int correct = 0, n = std::min(ins.size(), exp.size());
        for (int s = 0; s < n; s++) {
            auto y = g_net.Run(FromJson(ins[s]));
            // An expected value is an output vector, or one number: the output itself for a
            // one-output network, else the index of the class that should win.
            std::vector<float> t = exp[s].is_array() ? FromJson(exp[s]) : std::vector<float>();
            if (exp[s].is_number()) {
                if (y.size() == 1) t = {exp[s].get<float>()};
                else { t.assign(y.size(), 0.0f); int k = exp[s].get<int>(); if (k >= 0 && k < (int)y.size()) t[k] = 1.0f; }
            }
            double se = 0;
            for (size_t i = 0; i < y.size(); i++) { double d = y[i] - (i < t.size() ? t[i] : 0); se += d * d; }
            total += y.empty() ? 0 : se / y.size();
            if (!y.empty() && !t.empty() &&
                std::max_element(y.begin(), y.end()) - y.begin() == std::max_element(t.begin(), t.end()) - t.begin()) correct++;
        }
        return Reply(json{{"success", true}, {"mse", n ? total / n : 0}, {"accuracy", n ? (double)correct / n : 0}, {"samples", n}}.dump());
    } catch (const std::exception& e) {
        return Error(std::string("LoomEvaluateNetwork: ") + e.what());
    }
}

// ── Step API ────────────────────────────────────────────────────────────────
int64_t LoomInitStepState(int32_t inputSize) {
    std::lock_guard<std::mutex> lock(g_lock);
    int64_t h = g_nextHandle++;
    g_states[h] = std::vector<float>(std::max(0, inputSize), 0.0f);
    return h;
}

void LoomSetInput(int64_t handle, const float* input, int32_t length) {
    std::lock_guard<std::mutex> lock(g_lock);
    auto it = g_states.find(handle);
    if (it != g_states.end()) it->second = FromPtr(input, length);
}

int64_t LoomStepForward(int64_t handle) {
    std::lock_guard<std::mutex> lock(g_lock);
    auto it = g_states.find(handle);
    if (it == g_states.end() || g_net.layers.empty()) return 0;
    g_outputs[handle] = g_net.Run(it->second);
    return 1;
}

char* LoomGetOutput(int64_t handle) {
    std::lock_guard<std::mutex> lock(g_lock);
    auto it = g_outputs.find(handle);
    return Reply(ToJson(it == g_outputs.end() ? std::vector<float>() : it->second).dump());
}

// The gradient is of the output (of the logits where the last layer is softmax); it is accumulated
// into the network and applied by LoomApplyGradients.
char* LoomStepBackward(int64_t handle, const float* gradients, int32_t length) {
    std::lock_guard<std::mutex> lock(g_lock);
    auto it = g_states.find(handle);
    if (it == g_states.end()) return Error("unknown step state");
    if (g_net.layers.empty() || length <= 0) return Reply(json{{"success", false}, {"reason", "nothing to backpropagate"}}.dump());
    g_net.Run(it->second);  // the caches of this state's input
    g_net.Back(FromPtr(gradients, length), true);
    return Reply(json{{"success", true}}.dump());
}

void LoomApplyGradients(float learningRate) {
    std::lock_guard<std::mutex> lock(g_lock);
    g_net.Apply(learningRate);
}

void LoomFreeStepState(int64_t handle) {
    std::lock_guard<std::mutex> lock(g_lock);
    g_states.erase(handle);
    g_outputs.erase(handle);
}

// ── Chat exports: a byte-level BPE tokenizer and a LLaMA-layout transformer ────
char* LoadTokenizerFromBytes(const uint8_t* data, int32_t dataLen) {
    std::lock_guard<std::mutex> lock(g_lock);
    try {
        LoadTokenizer(json::parse(std::string(reinterpret_cast<const char*>(data), dataLen)));
        return Reply(json{{"success", true}, {"vocab_size", g_tok.vocab.size()}}.dump());
    } catch (const std::exception& e) {
        g_tok = Tokenizer();
        return Reply(json{{"success", false}, {"error", std::string("tokenizer: ") + e.what()}}.dump());
    }
}

char* LoadTransformerFromBytes(const uint8_t* cfg, int32_t cfgLen, const uint8_t* weights, int32_t weightsLen) {
    std::lock_guard<std::mutex> lock(g_lock);
    try {
        LoadModel(json::parse(std::string(reinterpret_cast<const char*>(cfg), cfgLen)), weights, weightsLen);
        return Reply(json{{"success", true}, {"layers", g_llm.layers.size()}, {"hidden_size", g_llm.H}, {"vocab_size", g_llm.V}}.dump());
    } catch (const std::exception& e) {
        g_llm = Llm();
        return Reply(json{{"success", false}, {"error", std::string("transformer: ") + e.what()}}.dump());
    }
}

char* EncodeText(const char* text, int32_t addSpecialTokens) {
    std::lock_guard<std::mutex> lock(g_lock);
    if (g_tok.vocab.empty()) return Reply(R"({"success":false,"error":"no tokenizer loaded"})");
    return Reply(json{{"success", true}, {"ids", Encode(text ? text : "")}}.dump());
}

char* DecodeTokens(const char* idsJSON, int32_t skipSpecialTokens) {
    std::lock_guard<std::mutex> lock(g_lock);
    try {
        if (g_tok.vocab.empty()) return Reply(R"({"success":false,"error":"no tokenizer loaded"})");
        std::vector<int> ids = json::parse(idsJSON ? idsJSON : "[]").get<std::vector<int>>();
        return Reply(json{{"success", true}, {"text", Decode(ids, skipSpecialTokens != 0)}}.dump(-1, ' ', false, json::error_handler_t::replace));
    } catch (const std::exception& e) {
        return Reply(json{{"success", false}, {"error", e.what()}}.dump());
    }
}

char* GenerateNextToken(const char* idsJSON, float temperature) {
    std::lock_guard<std::mutex> lock(g_lock);
    try {
        if (g_llm.layers.empty()) return Reply(R"({"success":false,"error":"no transformer loaded"})");
        std::vector<int> ids = json::parse(idsJSON ? idsJSON : "[]").get<std::vector<int>>();
        if (ids.empty()) return Reply(R"({"success":false,"error":"no input ids"})");
        int token = Sample(Logits(ids), temperature);
        return Reply(json{{"success", true}, {"token", token}, {"is_eos", g_llm.eos.count(token) > 0}}.dump());
    } catch (const std::exception& e) {
        return Reply(json{{"success", false}, {"error", e.what()}}.dump());
    }
}

char* GenerateText(const char* prompt, int32_t maxTokens, float temperature) {
    std::lock_guard<std::mutex> lock(g_lock);
    try {
        if (g_llm.layers.empty() || g_tok.vocab.empty()) return Reply(R"({"success":false,"error":"no model loaded"})");
        std::vector<int> ids = Encode(prompt ? prompt : ""), out;
        for (int i = 0; i < maxTokens && !ids.empty(); i++) {
            int token = Sample(Logits(ids), temperature);
            if (g_llm.eos.count(token)) break;
            ids.push_back(token);
            out.push_back(token);
        }
        return Reply(json{{"success", true}, {"ids", out}, {"text", Decode(out, true)}}.dump(-1, ' ', false, json::error_handler_t::replace));
    } catch (const std::exception& e) {
        return Reply(json{{"success", false}, {"error", e.what()}}.dump());
    }
}

}  // extern "C"
