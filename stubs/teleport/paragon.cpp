// A small working replacement for the bundled "teleport" (Paragon) native library, which can't be
// had. Written from its C# callers (ParagonInterop.Paragon, ParagonBench, ParagonTelemetry):
// dense networks of layers given as width x height grids, run on the CPU (there is no GPU here).
// Returned strings live in a per-thread buffer until the next call (the callers never free them).
#include <nlohmann/json.hpp>

#include <cmath>
#include <cstdint>
#include <map>
#include <mutex>
#include <random>
#include <string>
#include <vector>

using json = nlohmann::json;

namespace {

struct Layer { int size; std::string act; bool trainable; std::vector<float> w, b, out; };
struct Network { std::vector<Layer> layers; bool gpu = false; };

std::mutex g_lock;
std::map<int64_t, Network> g_nets;
int64_t g_next = 1;
thread_local std::string g_reply;

const char* Reply(const std::string& s) { g_reply = s; return g_reply.c_str(); }

float Act(const std::string& a, float v) {
    if (a == "relu") return v > 0 ? v : 0;
    if (a == "leaky_relu") return v > 0 ? v : 0.01f * v;
    if (a == "tanh") return std::tanh(v);
    if (a == "sigmoid") return 1.0f / (1.0f + std::exp(-v));
    return v;
}

void Flatten(const json& j, std::vector<float>& out) {
    if (j.is_number()) out.push_back(j.get<float>());
    else if (j.is_array()) for (const auto& x : j) Flatten(x, out);
}

const char* kMethods[] = {"Forward", "ExtractOutput", "PerturbWeights", "EnableGPU", "DisableGPU", "GetAllGPUInfo", "GetphaseMethodsJSON"};

}  // namespace

extern "C" {

const char* Paragon_NewNetworkFloat32(const char* layersJSON, const char* activationsJSON, const char* trainableJSON, int32_t useGpu, int32_t debug) {
    std::lock_guard<std::mutex> lock(g_lock);
    try {
        json layers = json::parse(layersJSON), acts = json::parse(activationsJSON), train = json::parse(trainableJSON);
        if (!layers.is_array() || layers.empty()) return Reply(R"({"error":"no layers"})");
        Network net;
        std::mt19937 rng(1234);
        for (size_t i = 0; i < layers.size(); i++) {
            Layer L;
            L.size = std::max(1, layers[i].value("input", 1) * layers[i].value("output", 1));
            L.act = i < acts.size() ? acts[i].get<std::string>() : "linear";
            L.trainable = i < train.size() ? train[i].get<bool>() : true;
            if (!net.layers.empty()) {
                int in = net.layers.back().size;
                std::uniform_real_distribution<float> d(-std::sqrt(6.0f / (in + L.size)), std::sqrt(6.0f / (in + L.size)));
                L.w.resize((size_t)in * L.size);
                for (auto& v : L.w) v = d(rng);
                L.b.assign(L.size, 0.0f);
            }
            L.out.assign(L.size, 0.0f);
            net.layers.push_back(std::move(L));
        }
        net.gpu = false;  // no GPU on this machine, whatever was asked
        int64_t h = g_next++;
        g_nets[h] = std::move(net);
        return Reply(json{{"handle", h}}.dump());
    } catch (const std::exception& e) {
        return Reply(json{{"error", e.what()}}.dump());
    }
}

const char* Paragon_Call(int64_t handle, const char* method, const char* argsJSON) {
    std::lock_guard<std::mutex> lock(g_lock);
    std::string m = method ? method : "";
    try {
        json args = json::parse(argsJSON ? argsJSON : "[]");
        if (m == "GetAllGPUInfo") return Reply("[]");
        if (m == "GetphaseMethodsJSON") return Reply(json(std::vector<std::string>(std::begin(kMethods), std::end(kMethods))).dump());
        auto it = g_nets.find(handle);
        if (it == g_nets.end()) return Reply(json{{"error", "unknown handle"}}.dump());
        Network& net = it->second;
        if (m == "EnableGPU") { net.gpu = false; return Reply(R"({"gpu":false,"reason":"no GPU available; running on the CPU"})"); }
        if (m == "DisableGPU") { net.gpu = false; return Reply(R"({"gpu":false})"); }
        if (m == "PerturbWeights") {
            float scale = args.size() > 0 && args[0].is_number() ? args[0].get<float>() : 0.1f;
            unsigned seed = args.size() > 1 && args[1].is_number() ? args[1].get<unsigned>() : 0u;
            std::mt19937 rng(seed);
            std::uniform_real_distribution<float> d(-scale, scale);
            for (auto& L : net.layers) if (L.trainable) { for (auto& v : L.w) v += d(rng); for (auto& v : L.b) v += d(rng); }
            return Reply(R"({"ok":true})");
        }
        if (m == "Forward") {
            std::vector<float> x;
            Flatten(args, x);
            auto& first = net.layers.front();
            for (int i = 0; i < first.size; i++) first.out[i] = i < (int)x.size() ? x[i] : 0.0f;
            for (size_t l = 1; l < net.layers.size(); l++) {
                auto& prev = net.layers[l - 1];
                auto& L = net.layers[l];
                for (int r = 0; r < L.size; r++) {
                    float s = L.b[r];
                    const float* row = &L.w[(size_t)r * prev.size];
                    for (int c = 0; c < prev.size; c++) s += row[c] * prev.out[c];
                    L.out[r] = Act(L.act, s);
                }
            }
            return Reply(R"({"ok":true})");
        }
        if (m == "ExtractOutput") return Reply(json(net.layers.back().out).dump());
        return Reply(json{{"error", "unknown method: " + m}}.dump());
    } catch (const std::exception& e) {
        return Reply(json{{"error", e.what()}}.dump());
    }
}

void Paragon_Free(int64_t handle) {
    std::lock_guard<std::mutex> lock(g_lock);
    g_nets.erase(handle);
}

}  // extern "C"
