// Native kinematic graph: assemblies (asmb) holding anchors and child assemblies, and branches from a
// fletch anchor to an arrow anchor that carry a transformer (BranchData records, see TransformerCodec).
// A branch matrix maps arrow coordinates to fletch coordinates; a path composes them (see topo_graph.h).
#include "core_api.h"
#include "topo_graph.h"

#include <algorithm>
#include <chrono>
#include <cmath>
#include <cstring>
#include <deque>
#include <map>
#include <mutex>
#include <optional>
#include <random>
#include <set>
#include <string>
#include <unordered_map>

namespace {

struct Vec3 { double x, y, z; };
struct Guid { uint8_t b[16]; };

// TopoInterop.BranchData: one transformer record (field names of the C# struct in comments).
struct BranchData {
    int32_t kind;        // SourceId: TopoStatus 0..10
    int32_t nc;          // TargetId: 1 for NcTranslation/NcRotation
    int32_t count;       // ErrorTermIndex: element count of a stack
    int32_t flags;       // Flags
    Vec3 axis;           // StartPoint
    Vec3 pivot;          // EndPoint
    Vec3 trans;          // ControlPoint
    double value;        // Length: translation length (mm) or angle (rad)
    double scale;        // Step: scale of a general transform
    double mat[16];      // Transform
    double inv[16];      // InverseTransform
    double strokeMin, strokeMax, speedLimit;
    uint8_t key[8];
};
static_assert(sizeof(BranchData) == 392, "BranchData");
struct IdPair { int64_t a, b; };
struct ChainEntry { int64_t branch; int32_t forward; int32_t index; };
struct Mat4dEntry { int64_t id; double m[16]; };
static_assert(sizeof(IdPair) == 16 && sizeof(ChainEntry) == 16 && sizeof(Mat4dEntry) == 136, "entries");

using Name = std::optional<std::string>;
struct AsmbNode { Name name; Guid guid; int64_t parent = 0; std::vector<int64_t> anchors, children; };
struct AnchorNode { Name name; Guid guid; int64_t parent = 0; std::vector<int64_t> out, in; };
struct BranchNode { int64_t fletch, arrow; Name name; Guid guid; int32_t errorTerm = 0; std::vector<BranchData> recs; };

std::recursive_mutex mtx;
std::unordered_map<int64_t, AsmbNode> asmbs;
std::unordered_map<int64_t, AnchorNode> anchors;
std::unordered_map<int64_t, BranchNode> branches;
int64_t nextId = 1;

using Lock = std::lock_guard<std::recursive_mutex>;

template <class M> auto find(M& map, int64_t id) -> decltype(&map.begin()->second) {
    auto it = map.find(id);
    return it == map.end() ? nullptr : &it->second;
}

Guid newGuid() {
    static std::mt19937_64 rng{std::random_device{}() ^ (uint64_t)std::chrono::steady_clock::now().time_since_epoch().count()};
    Guid g;
    uint64_t a = rng(), b = rng();
    std::memcpy(g.b, &a, 8);
    std::memcpy(g.b + 8, &b, 8);
    g.b[7] = (uint8_t)((g.b[7] & 0x0F) | 0x40);
    g.b[8] = (uint8_t)((g.b[8] & 0x3F) | 0x80);
    return g;
}

Name toName(const char* s) { return s ? Name(std::string(s)) : Name(); }

int32_t copyName(const Name& name, uint8_t* buf, int32_t cap) {
    if (!name) return -1;
    int32_t len = (int32_t)name->size();
    if (buf && cap > 0) {
        int32_t n = std::min(len, cap - 1);
        std::memcpy(buf, name->data(), (size_t)n);
        buf[n] = 0;
    }
    return len;
}

template <class T> int32_t copyOut(const std::vector<T>& v, T* buf, int32_t cap) {
    if (buf && cap > 0) std::copy_n(v.begin(), std::min<size_t>(v.size(), (size_t)cap), buf);
    return (int32_t)v.size();
}

void erase(std::vector<int64_t>& v, int64_t id) { v.erase(std::remove(v.begin(), v.end(), id), v.end()); }

// --- transformer records -> matrix --------------------------------------------------------------------
bool parse(const BranchData* r, size_t n, size_t& i, topo::Mat& m) {
    if (i >= n) return false;
    const BranchData& d = r[i++];
    const double axis[3] = {d.axis.x, d.axis.y, d.axis.z}, pivot[3] = {d.pivot.x, d.pivot.y, d.pivot.z};
    const double trans[3] = {d.trans.x, d.trans.y, d.trans.z};
    switch (d.kind) {
    case 0: case 1: m = topo::identity(); return true;
    case 2: m = topo::translation(trans); return true;
    case 3: case 7: m = topo::rotation(axis, d.value, pivot); return true;
    case 4: case 8: std::memcpy(m.m, d.mat, sizeof m.m); return true;
    case 5: {
        topo::Mat s = topo::identity();
        for (int k = 0; k < 3; ++k) s.m[k * 5] = d.scale;
        m = topo::mul(topo::mul(s, topo::rotation(axis, d.value, pivot)), topo::translation(trans));
        return true;
    }
    case 6: { const double v[3] = {axis[0] * d.value, axis[1] * d.value, axis[2] * d.value}; m = topo::translation(v); return true; }
    case 9: {
        if (d.count < 0 || (size_t)d.count > n - i) return false;
        m = topo::identity();
        for (int k = 0; k < d.count; ++k) {
            topo::Mat e;
            if (!parse(r, n, i, e)) return false;
            m = topo::mul(m, e);
        }
        return true;
    }
    default: return false;
    }
}

topo::Mat branchMat(const BranchNode& b) {
    topo::Mat m = topo::identity();
    size_t i = 0;
    if (!b.recs.empty()) parse(b.recs.data(), b.recs.size(), i, m);
    return m;
}

bool validRecords(const BranchData* r, int32_t n, std::vector<BranchData>& out) {
    out.clear();
    if (!r || n <= 0) return true;
    size_t i = 0;
    topo::Mat m;
    if (!parse(r, (size_t)n, i, m) || i != (size_t)n) return false;
    out.assign(r, r + n);
    return true;
}

// --- structure ------------------------------------------------------------------------------------------
bool inAsmb(int64_t asmb, int64_t anchor) {
    AnchorNode* a = find(anchors, anchor);
    if (!a) return false;
    if (asmb == 0) return true;
    for (int64_t p = a->parent; p; p = asmbs[p].parent)
        if (p == asmb) return true;
    return false;
}

void descendantAnchors(int64_t asmb, std::vector<int64_t>& out) {
    AsmbNode& n = asmbs[asmb];
    out.insert(out.end(), n.anchors.begin(), n.anchors.end());
    for (int64_t c : n.children) descendantAnchors(c, out);
}

void descendantAsmbs(int64_t asmb, std::vector<int64_t>& out) {
    out.push_back(asmb);
    for (int64_t c : asmbs[asmb].children) descendantAsmbs(c, out);
}

std::vector<int64_t> innerBranches(int64_t asmb) {
    std::vector<int64_t> ancs, out;
    descendantAnchors(asmb, ancs);
    std::set<int64_t> set(ancs.begin(), ancs.end());
    for (int64_t a : ancs)
        for (int64_t b : anchors[a].out)
            if (set.count(branches[b].arrow)) out.push_back(b);
    std::sort(out.begin(), out.end());
    return out;
}

// Breadth-first walk over the branches whose ends both lie in asmb (any branch when asmb is 0).
// Fills the hop that reached each anchor (branch 0 for the start).
void walk(int64_t asmb, int64_t start, std::map<int64_t, topo::Hop>& via, std::vector<int64_t>& order) {
    via[start] = topo::Hop{0, false};
    order.push_back(start);
    for (size_t q = 0; q < order.size(); ++q) {
        AnchorNode& u = anchors[order[q]];
        for (int pass = 0; pass < 2; ++pass)
            for (int64_t bid : pass ? u.in : u.out) {
                BranchNode& b = branches[bid];
                int64_t v = pass ? b.fletch : b.arrow;
                if (via.count(v) || !inAsmb(asmb, v)) continue;
                via[v] = topo::Hop{bid, pass == 1};
                order.push_back(v);
            }
    }
}

void detachBranch(int64_t id) {
    BranchNode* b = find(branches, id);
    if (!b) return;
    erase(anchors[b->fletch].out, id);
    erase(anchors[b->arrow].in, id);
    branches.erase(id);
}

void deleteAnchor(int64_t id) {
    AnchorNode& a = anchors[id];
    std::vector<int64_t> bs = a.out;
    bs.insert(bs.end(), a.in.begin(), a.in.end());
    for (int64_t b : bs) detachBranch(b);
    anchors.erase(id);
}

void deleteSubtree(int64_t id) {
    AsmbNode& n = asmbs[id];
    for (int64_t c : std::vector<int64_t>(n.children)) deleteSubtree(c);
    for (int64_t a : n.anchors) deleteAnchor(a);
    if (AsmbNode* p = find(asmbs, n.parent)) erase(p->children, id);
    asmbs.erase(id);
}

int64_t otherEnd(const BranchNode& b, int64_t a) { return b.fletch == a ? b.arrow : b.fletch; }

struct CloneMap { int64_t root; std::vector<IdPair> pairs[3]; };

}  // namespace

// --- topo_graph.h ---------------------------------------------------------------------------------------
namespace topo {

Mat identity() { Mat m{}; m.m[0] = m.m[5] = m.m[10] = m.m[15] = 1; return m; }

Mat mul(const Mat& a, const Mat& b) {
    Mat c;
    for (int i = 0; i < 4; ++i)
        for (int j = 0; j < 4; ++j) {
            double s = 0;
            for (int k = 0; k < 4; ++k) s += a.m[4 * i + k] * b.m[4 * k + j];
            c.m[4 * i + j] = s;
        }
    return c;
}

Mat inverse(const Mat& a) {
    const double* m = a.m;
    double c00 = m[5] * m[10] - m[6] * m[9], c01 = m[2] * m[9] - m[1] * m[10], c02 = m[1] * m[6] - m[2] * m[5];
    double c10 = m[6] * m[8] - m[4] * m[10], c11 = m[0] * m[10] - m[2] * m[8], c12 = m[2] * m[4] - m[0] * m[6];
    double c20 = m[4] * m[9] - m[5] * m[8], c21 = m[1] * m[8] - m[0] * m[9], c22 = m[0] * m[5] - m[1] * m[4];
    double det = m[0] * c00 + m[1] * c10 + m[2] * c20, f = 1 / det;
    Mat r = identity();
    double l[9] = {c00 * f, c01 * f, c02 * f, c10 * f, c11 * f, c12 * f, c20 * f, c21 * f, c22 * f};
    for (int i = 0; i < 3; ++i)
        for (int j = 0; j < 3; ++j) r.m[4 * i + j] = l[3 * i + j];
    for (int j = 0; j < 3; ++j) r.m[12 + j] = -(m[12] * r.m[j] + m[13] * r.m[4 + j] + m[14] * r.m[8 + j]);
    return r;
}

Mat translation(const double v[3]) { Mat m = identity(); m.m[12] = v[0]; m.m[13] = v[1]; m.m[14] = v[2]; return m; }

Mat rotation(const double axis[3], double angle, const double pivot[3]) {
    double len = std::sqrt(axis[0] * axis[0] + axis[1] * axis[1] + axis[2] * axis[2]);
    Mat m = identity();
    if (len == 0 || angle == 0) return m;
    double x = axis[0] / len, y = axis[1] / len, z = axis[2] / len, c = std::cos(angle), s = std::sin(angle), t = 1 - c;
    // Column-vector rotation R; stored so that p * M = R p, i.e. m[4i+j] = R(j,i).
    double R[3][3] = {{t * x * x + c, t * x * y - s * z, t * x * z + s * y},
                      {t * x * y + s * z, t * y * y + c, t * y * z - s * x},
                      {t * x * z - s * y, t * y * z + s * x, t * z * z + c}};
    for (int i = 0; i < 3; ++i)
        for (int j = 0; j < 3; ++j) m.m[4 * i + j] = R[j][i];
    for (int j = 0; j < 3; ++j) m.m[12 + j] = pivot[j] - (R[j][0] * pivot[0] + R[j][1] * pivot[1] + R[j][2] * pivot[2]);
    return m;
}

bool anchor_in_asmb(int64_t asmb, int64_t anchor) {
    Lock lock(mtx);
    return (asmb == 0 || find(asmbs, asmb)) && inAsmb(asmb, anchor);
}

bool find_path(int64_t asmb, int64_t from, int64_t to, std::vector<Hop>& hops) {
    Lock lock(mtx);
    hops.clear();
    if ((asmb && !find(asmbs, asmb)) || !inAsmb(asmb, from) || !inAsmb(asmb, to)) return false;
    std::map<int64_t, Hop> via;
    std::vector<int64_t> order;
    walk(asmb, to, via, order);  // walked from `to`, read back from `from`
    if (!via.count(from)) return false;
    for (int64_t a = from; a != to;) {
        Hop h = via[a];
        BranchNode& b = branches[h.branch];
        hops.push_back(Hop{h.branch, b.arrow == a});
        a = otherEnd(b, a);
    }
    return true;
}

bool try_get_mat4d(int64_t asmb, int64_t from, int64_t to, Mat& out) {
    Lock lock(mtx);
    std::vector<Hop> hops;
    if (!find_path(asmb, from, to, hops)) return false;
    out = identity();
    for (const Hop& h : hops) {
        Mat m = branchMat(branches[h.branch]);
        out = mul(out, h.toFletch ? m : inverse(m));
    }
    return true;
}

bool try_get_step(int64_t branch, double& step) {
    Lock lock(mtx);
    BranchNode* b = find(branches, branch);
    if (!b || b->recs.empty() || (b->recs[0].kind != 6 && b->recs[0].kind != 7)) return false;
    step = b->recs[0].value;
    return true;
}

bool try_set_step(int64_t branch, double step) {
    Lock lock(mtx);
    BranchNode* b = find(branches, branch);
    if (!b || b->recs.empty() || (b->recs[0].kind != 6 && b->recs[0].kind != 7)) return false;
    b->recs[0].value = step;
    return true;
}

bool view_branch(int64_t branch, BranchView& out) {
    Lock lock(mtx);
    BranchNode* b = find(branches, branch);
    if (!b) return false;
    out = BranchView{};
    out.kind = b->recs.empty() ? 0 : b->recs[0].kind;
    out.errorTerm = b->errorTerm != 0;
    out.mat = branchMat(*b);
    if (out.kind == 6 || out.kind == 7) {
        const BranchData& d = b->recs[0];
        out.axis[0] = d.axis.x; out.axis[1] = d.axis.y; out.axis[2] = d.axis.z;
        out.pivot[0] = d.pivot.x; out.pivot[1] = d.pivot.y; out.pivot[2] = d.pivot.z;
        out.step = d.value;
    }
    return true;
}

}  // namespace topo

// --- topo_asmb__* ----------------------------------------------------------------------------------------
CORE_API int64_t topo_asmb__new(const char* name) {
    Lock lock(mtx);
    int64_t id = nextId++;
    AsmbNode& n = asmbs[id];
    n.name = toName(name);
    n.guid = newGuid();
    return id;
}

CORE_API int32_t topo_asmb__is_alive(int64_t id) { Lock lock(mtx); return find(asmbs, id) ? 1 : 0; }

// Deletes a top-level asmb with everything under it; an asmb that still has a parent stays.
CORE_API int32_t topo_asmb__try_delete_subtree(int64_t id) {
    Lock lock(mtx);
    AsmbNode* n = find(asmbs, id);
    if (!n || n->parent) return 0;
    deleteSubtree(id);
    return 1;
}

CORE_API int32_t topo_asmb__get_name(int64_t id, uint8_t* buf, int32_t cap) {
    Lock lock(mtx);
    AsmbNode* n = find(asmbs, id);
    return n ? copyName(n->name, buf, cap) : -1;
}

CORE_API void topo_asmb__set_name(int64_t id, const char* name) {
    Lock lock(mtx);
    if (AsmbNode* n = find(asmbs, id)) n->name = toName(name);
}

CORE_API void topo_asmb__get_guid(int64_t id, Guid* out) {
    Lock lock(mtx);
    AsmbNode* n = find(asmbs, id);
    *out = n ? n->guid : Guid{};
}

CORE_API void topo_asmb__set_guid(int64_t id, const Guid* guid) {
    Lock lock(mtx);
    if (AsmbNode* n = find(asmbs, id)) n->guid = *guid;
}

CORE_API int64_t topo_asmb__get_parent(int64_t id) {
    Lock lock(mtx);
    AsmbNode* n = find(asmbs, id);
    return n ? n->parent : 0;
}

// Moves the anchor into the asmb.
CORE_API int32_t topo_asmb__add_anchor(int64_t asmb, int64_t anchor) {
    Lock lock(mtx);
    AsmbNode* n = find(asmbs, asmb);
    AnchorNode* a = find(anchors, anchor);
    if (!n || !a) return 0;
    if (a->parent == asmb) return 1;
    if (AsmbNode* p = find(asmbs, a->parent)) erase(p->anchors, anchor);
    a->parent = asmb;
    n->anchors.push_back(anchor);
    return 1;
}

// Moves the child under the parent; refused when the child is the parent or one of its ancestors.
CORE_API int32_t topo_asmb__add_asmb(int64_t parent, int64_t child) {
    Lock lock(mtx);
    AsmbNode* p = find(asmbs, parent);
    AsmbNode* c = find(asmbs, child);
    if (!p || !c) return 0;
    for (int64_t a = parent; a; a = asmbs[a].parent)
        if (a == child) return 0;
    if (c->parent == parent) return 1;
    if (AsmbNode* old = find(asmbs, c->parent)) erase(old->children, child);
    c->parent = parent;
    p->children.push_back(child);
    return 1;
}

CORE_API int32_t topo_asmb__remove_asmb(int64_t parent, int64_t child) {
    Lock lock(mtx);
    AsmbNode* p = find(asmbs, parent);
    AsmbNode* c = find(asmbs, child);
    if (!p || !c || c->parent != parent) return 0;
    erase(p->children, child);
    c->parent = 0;
    return 1;
}

CORE_API int32_t topo_asmb__get_child_ancs(int64_t id, int64_t* buf, int32_t cap) {
    Lock lock(mtx);
    AsmbNode* n = find(asmbs, id);
    return n ? copyOut(n->anchors, buf, cap) : -1;
}

CORE_API int32_t topo_asmb__get_child_asmbs(int64_t id, int64_t* buf, int32_t cap) {
    Lock lock(mtx);
    AsmbNode* n = find(asmbs, id);
    return n ? copyOut(n->children, buf, cap) : -1;
}

// Anchors of the asmb, then those of each child asmb in preorder.
CORE_API int32_t topo_asmb__descendant_anchors(int64_t id, int64_t* buf, int32_t cap) {
    Lock lock(mtx);
    if (!find(asmbs, id)) return -1;
    std::vector<int64_t> v;
    descendantAnchors(id, v);
    return copyOut(v, buf, cap);
}

// Branches whose two anchors both lie under the asmb, in creation order.
CORE_API int32_t topo_asmb__inner_branches(int64_t id, int64_t* buf, int32_t cap) {
    Lock lock(mtx);
    if (!find(asmbs, id)) return -1;
    return copyOut(innerBranches(id), buf, cap);
}

// Pose of every anchor reachable from root inside the asmb, in root's frame (root first, identity).
// A non-empty id list keeps only those anchors.
CORE_API int32_t topo_asmb__get_mat4d_map(int64_t asmb, int64_t root, const int64_t* ids, int32_t idCount,
                                          Mat4dEntry* buf, int32_t cap) {
    Lock lock(mtx);
    if (!find(asmbs, asmb) || !inAsmb(asmb, root)) return -1;
    std::map<int64_t, topo::Hop> via;
    std::vector<int64_t> order;
    walk(asmb, root, via, order);
    std::set<int64_t> keep;
    if (ids && idCount > 0) keep.insert(ids, ids + idCount);
    std::map<int64_t, topo::Mat> pose;
    std::vector<Mat4dEntry> out;
    for (int64_t a : order) {
        topo::Hop h = via[a];
        if (h.branch == 0) pose[a] = topo::identity();
        else {
            BranchNode& b = branches[h.branch];
            topo::Mat m = branchMat(b);
            pose[a] = topo::mul(b.arrow == a ? m : topo::inverse(m), pose[otherEnd(b, a)]);
        }
        if (!keep.empty() && !keep.count(a)) continue;
        Mat4dEntry e{a, {}};
        std::memcpy(e.m, pose[a].m, sizeof e.m);
        out.push_back(e);
    }
    return copyOut(out, buf, cap);
}

CORE_API int32_t topo_asmb__try_get_mat4d(int64_t asmb, int64_t from, int64_t to, topo::Mat* out) {
    if (asmb == 0) { *out = topo::identity(); return 0; }
    topo::Mat m;
    if (!topo::try_get_mat4d(asmb, from, to, m)) { *out = topo::identity(); return 0; }
    *out = m;
    return 1;
}

// Branches from a to b inside the asmb; forward = 1 when walked fletch -> arrow. -1: no path.
CORE_API int32_t topo_asmb__get_branch_chain(int64_t asmb, int64_t a, int64_t b, ChainEntry* buf, int32_t cap) {
    std::vector<topo::Hop> hops;
    if (asmb == 0 || !topo::find_path(asmb, a, b, hops)) return -1;
    std::vector<ChainEntry> v;
    for (size_t i = 0; i < hops.size(); ++i) v.push_back(ChainEntry{hops[i].branch, hops[i].toFletch ? 0 : 1, (int32_t)i});
    return copyOut(v, buf, cap);
}

// Anchors from a to b inside the asmb, both ends included. -1: no path.
CORE_API int32_t topo_asmb__get_anchor_chain(int64_t asmb, int64_t a, int64_t b, int64_t* buf, int32_t cap) {
    Lock lock(mtx);
    std::vector<topo::Hop> hops;
    if (asmb == 0 || !topo::find_path(asmb, a, b, hops)) return -1;
    std::vector<int64_t> v{a};
    for (const topo::Hop& h : hops) v.push_back(otherEnd(branches[h.branch], v.back()));
    return copyOut(v, buf, cap);
}

// "child/grandchild/anchor": names of the asmbs below `asmb` down to the anchor, then the anchor's name.
CORE_API int32_t topo_asmb__get_anchor_path(int64_t asmb, int64_t anchor, uint8_t* buf, int32_t cap) {
    Lock lock(mtx);
    if (!find(asmbs, asmb) || !inAsmb(asmb, anchor)) return -1;
    std::string path = anchors[anchor].name.value_or("");
    for (int64_t p = anchors[anchor].parent; p != asmb; p = asmbs[p].parent)
        path = asmbs[p].name.value_or("") + "/" + path;
    return copyName(path, buf, cap);
}

// Error-term branches inside the asmb get a no-transform transformer (the flag stays); returns their ids.
CORE_API int32_t topo_asmb__take_error_terms_as_no_transform(int64_t asmb, int64_t* buf, int32_t cap) {
    Lock lock(mtx);
    if (!find(asmbs, asmb)) return -1;
    std::vector<int64_t> v;
    for (int64_t id : innerBranches(asmb)) {
        BranchNode& b = branches[id];
        if (!b.errorTerm) continue;
        BranchData d{};
        d.kind = 1;
        b.recs.assign(1, d);
        v.push_back(id);
    }
    return copyOut(v, buf, cap);
}

// Copies the asmb's subtree (asmbs, anchors, inner branches with names, guids, error terms and
// transformers) as a new top-level asmb. The map lists (source, copy) id pairs.
CORE_API void* topo_asmb__clone_subtree(int64_t asmb) {
    Lock lock(mtx);
    if (!find(asmbs, asmb)) return nullptr;
    auto* map = new CloneMap{};
    std::map<int64_t, int64_t> ids;
    std::vector<int64_t> subtree;
    descendantAsmbs(asmb, subtree);
    for (int64_t src : subtree) {
        int64_t dst = nextId++;
        ids[src] = dst;
        AsmbNode n = asmbs[src];
        n.parent = src == asmb ? 0 : ids[n.parent];
        n.children.clear();
        n.anchors.clear();
        asmbs[dst] = n;
        if (n.parent) asmbs[n.parent].children.push_back(dst);
        map->pairs[0].push_back(IdPair{src, dst});
        for (int64_t a : asmbs[src].anchors) {
            int64_t ad = nextId++;
            ids[a] = ad;
            AnchorNode c = anchors[a];
            c.parent = dst;
            c.out.clear();
            c.in.clear();
            anchors[ad] = c;
            asmbs[dst].anchors.push_back(ad);
            map->pairs[1].push_back(IdPair{a, ad});
        }
    }
    for (int64_t b : innerBranches(asmb)) {
        int64_t bd = nextId++;
        BranchNode c = branches[b];
        c.fletch = ids[c.fletch];
        c.arrow = ids[c.arrow];
        anchors[c.fletch].out.push_back(bd);
        anchors[c.arrow].in.push_back(bd);
        branches[bd] = c;
        map->pairs[2].push_back(IdPair{b, bd});
    }
    map->root = ids[asmb];
    return map;
}

CORE_API int64_t topo_clone_map__root_dst(void* map) { return map ? static_cast<CloneMap*>(map)->root : 0; }

// kind 0: asmbs, 1: anchors, 2: branches; each pair is (source id, copy id).
CORE_API int32_t topo_clone_map__get(void* map, int32_t kind, IdPair* buf, int32_t cap) {
    if (!map || kind < 0 || kind > 2) return -1;
    return copyOut(static_cast<CloneMap*>(map)->pairs[kind], buf, cap);
}

CORE_API void topo_clone_map__delete(void* map) { delete static_cast<CloneMap*>(map); }

// --- topo_anchor__* --------------------------------------------------------------------------------------
CORE_API int64_t topo_anchor__new(const char* name) {
    Lock lock(mtx);
    int64_t id = nextId++;
    AnchorNode& a = anchors[id];
    a.name = toName(name);
    a.guid = newGuid();
    return id;
}

CORE_API int32_t topo_anchor__is_alive(int64_t id) { Lock lock(mtx); return find(anchors, id) ? 1 : 0; }

// Deletes an anchor that belongs to no asmb (with its branches); an asmb's anchor goes with the asmb.
CORE_API int32_t topo_anchor__try_delete(int64_t id) {
    Lock lock(mtx);
    AnchorNode* a = find(anchors, id);
    if (!a || find(asmbs, a->parent)) return 0;
    deleteAnchor(id);
    return 1;
}

CORE_API int32_t topo_anchor__get_name(int64_t id, uint8_t* buf, int32_t cap) {
    Lock lock(mtx);
    AnchorNode* a = find(anchors, id);
    return a ? copyName(a->name, buf, cap) : -1;
}

CORE_API void topo_anchor__set_name(int64_t id, const char* name) {
    Lock lock(mtx);
    if (AnchorNode* a = find(anchors, id)) a->name = toName(name);
}

CORE_API void topo_anchor__get_guid(int64_t id, Guid* out) {
    Lock lock(mtx);
    AnchorNode* a = find(anchors, id);
    *out = a ? a->guid : Guid{};
}

CORE_API void topo_anchor__set_guid(int64_t id, const Guid* guid) {
    Lock lock(mtx);
    if (AnchorNode* a = find(anchors, id)) a->guid = *guid;
}

CORE_API int64_t topo_anchor__get_parent(int64_t id) {
    Lock lock(mtx);
    AnchorNode* a = find(anchors, id);
    return a ? a->parent : 0;
}

// (arrow, branch) for the branches leaving this anchor.
CORE_API int32_t topo_anchor__get_branch_map(int64_t id, IdPair* buf, int32_t cap) {
    Lock lock(mtx);
    AnchorNode* a = find(anchors, id);
    if (!a) return -1;
    std::vector<IdPair> v;
    for (int64_t b : a->out) v.push_back(IdPair{branches[b].arrow, b});
    return copyOut(v, buf, cap);
}

// (fletch, branch) for the branches arriving at this anchor.
CORE_API int32_t topo_anchor__get_branch_map_inv(int64_t id, IdPair* buf, int32_t cap) {
    Lock lock(mtx);
    AnchorNode* a = find(anchors, id);
    if (!a) return -1;
    std::vector<IdPair> v;
    for (int64_t b : a->in) v.push_back(IdPair{branches[b].fletch, b});
    return copyOut(v, buf, cap);
}

CORE_API int32_t topo_anchor__neighbor_anchors(int64_t id, int64_t* buf, int32_t cap) {
    Lock lock(mtx);
    AnchorNode* a = find(anchors, id);
    if (!a) return -1;
    std::vector<int64_t> v;
    for (int64_t b : a->out) v.push_back(branches[b].arrow);
    for (int64_t b : a->in) v.push_back(branches[b].fletch);
    std::sort(v.begin(), v.end());
    v.erase(std::unique(v.begin(), v.end()), v.end());
    return copyOut(v, buf, cap);
}

// Pose of this anchor in the frame of `other`, over any branch of the graph.
CORE_API int32_t topo_anchor__try_get_mat4d(int64_t id, int64_t other, topo::Mat* out) {
    topo::Mat m;
    if (!topo::try_get_mat4d(0, id, other, m)) { *out = topo::identity(); return 0; }
    *out = m;
    return 1;
}

// --- topo_branch__* --------------------------------------------------------------------------------------
// New branch fletch -> arrow carrying the records' transformer (none when the list is empty).
// 0 when an anchor is dead, both are one, they are already linked, or the records are malformed.
CORE_API int64_t topo_branch__attach(int64_t fletch, int64_t arrow, const BranchData* recs, int32_t count) {
    Lock lock(mtx);
    AnchorNode* f = find(anchors, fletch);
    AnchorNode* a = find(anchors, arrow);
    if (!f || !a || fletch == arrow) return 0;
    for (int64_t b : f->out) if (branches[b].arrow == arrow) return 0;
    for (int64_t b : f->in) if (branches[b].fletch == arrow) return 0;
    BranchNode n{fletch, arrow, Name(), newGuid(), 0, {}};
    if (!validRecords(recs, count, n.recs)) return 0;
    int64_t id = nextId++;
    branches[id] = n;
    f->out.push_back(id);
    anchors[arrow].in.push_back(id);
    return id;
}

// The branch linking the two anchors: a -> b first, else b -> a. 0 when none.
CORE_API int64_t topo_branch__find(int64_t a, int64_t b) {
    Lock lock(mtx);
    AnchorNode* n = find(anchors, a);
    if (!n) return 0;
    for (int64_t id : n->out) if (branches[id].arrow == b) return id;
    for (int64_t id : n->in) if (branches[id].fletch == b) return id;
    return 0;
}

CORE_API int32_t topo_branch__is_alive(int64_t id) { Lock lock(mtx); return find(branches, id) ? 1 : 0; }

CORE_API int32_t topo_branch__detach(int64_t id) {
    Lock lock(mtx);
    if (!find(branches, id)) return 0;
    detachBranch(id);
    return 1;
}

CORE_API int32_t topo_branch__try_get_ends(int64_t id, int64_t* fletch, int64_t* arrow) {
    Lock lock(mtx);
    BranchNode* b = find(branches, id);
    *fletch = b ? b->fletch : 0;
    *arrow = b ? b->arrow : 0;
    return b ? 1 : 0;
}

// -2: dead branch; -1: no name; else the UTF-8 length.
CORE_API int32_t topo_branch__try_get_name(int64_t id, uint8_t* buf, int32_t cap) {
    Lock lock(mtx);
    BranchNode* b = find(branches, id);
    return b ? copyName(b->name, buf, cap) : -2;
}

CORE_API int32_t topo_branch__try_set_name(int64_t id, const char* name) {
    Lock lock(mtx);
    BranchNode* b = find(branches, id);
    if (!b) return 0;
    b->name = toName(name);
    return 1;
}

CORE_API int32_t topo_branch__try_get_guid(int64_t id, Guid* out) {
    Lock lock(mtx);
    BranchNode* b = find(branches, id);
    *out = b ? b->guid : Guid{};
    return b ? 1 : 0;
}

CORE_API int32_t topo_branch__try_set_guid(int64_t id, const Guid* guid) {
    Lock lock(mtx);
    BranchNode* b = find(branches, id);
    if (!b) return 0;
    b->guid = *guid;
    return 1;
}

CORE_API int32_t topo_branch__try_get_error_term(int64_t id, int32_t* out) {
    Lock lock(mtx);
    BranchNode* b = find(branches, id);
    *out = b ? b->errorTerm : 0;
    return b ? 1 : 0;
}

CORE_API int32_t topo_branch__try_set_error_term(int64_t id, int32_t value) {
    Lock lock(mtx);
    BranchNode* b = find(branches, id);
    if (!b) return 0;
    b->errorTerm = value ? 1 : 0;
    return 1;
}

// The transformer records (0 when the branch carries none, -1 when it is dead).
CORE_API int32_t topo_branch__get_transformer(int64_t id, BranchData* buf, int32_t cap) {
    Lock lock(mtx);
    BranchNode* b = find(branches, id);
    return b ? copyOut(b->recs, buf, cap) : -1;
}

CORE_API int32_t topo_branch__try_set_transformer(int64_t id, const BranchData* recs, int32_t count) {
    Lock lock(mtx);
    BranchNode* b = find(branches, id);
    std::vector<BranchData> v;
    if (!b || !validRecords(recs, count, v)) return 0;
    b->recs = std::move(v);
    return 1;
}

// NaN when the branch is dead or its transformer is no dynamic translation/rotation.
CORE_API double topo_branch__get_step(int64_t id) {
    double v;
    return topo::try_get_step(id, v) ? v : std::nan("");
}

CORE_API int32_t topo_branch__try_set_step(int64_t id, double step) { return topo::try_set_step(id, step) ? 1 : 0; }

// --- topo__* ---------------------------------------------------------------------------------------------
CORE_API void topo__get_steps(const int64_t* ids, double* steps, int32_t count) {
    Lock lock(mtx);
    for (int32_t i = 0; i < count; ++i) steps[i] = topo_branch__get_step(ids[i]);
}

// NaN values leave the step as it is.
CORE_API void topo__set_steps(const int64_t* ids, const double* steps, int32_t count) {
    Lock lock(mtx);
    for (int32_t i = 0; i < count; ++i)
        if (!std::isnan(steps[i])) topo::try_set_step(ids[i], steps[i]);
}
