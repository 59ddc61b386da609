// A small working replacement for the bundled native ML library ("welvet"/libloom), which can't be
// had. Written from its C# callers (LoomInterop.Loom): one global current network built from a JSON
// config (dense, conv2d and single-step lstm layers), forward passes, mse training, save/load as
// JSON, and a step API (one sample at a time, gradients accumulated then applied). The chat exports
// answer that no language model is available. Every returned string is malloc'd and freed through
// FreeLoomString; one lock guards every entry point.
#include <nlohmann/json.hpp>

#include <algorithm>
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

// ── Chat exports: no language model in this part ─────────────────────────────
char* LoadTokenizerFromBytes(const uint8_t*, int32_t) { return Reply(R"({"success":false,"error":"no tokenizer support in this library"})"); }
char* LoadTransformerFromBytes(const uint8_t*, int32_t, const uint8_t*, int32_t) { return Reply(R"({"success":false,"error":"no transformer support in this library"})"); }
char* EncodeText(const char*, int32_t) { return Reply(R"({"success":false,"error":"no tokenizer loaded"})"); }
char* DecodeTokens(const char*, int32_t) { return Reply(R"({"success":false,"error":"no tokenizer loaded"})"); }
char* GenerateText(const char*, int32_t, float) { return Reply(R"({"success":false,"error":"no transformer loaded"})"); }
char* GenerateNextToken(const char*, float) { return Reply(R"({"success":false,"error":"no transformer loaded"})"); }

}  // extern "C"
