// Internal C++ view of the native kinematic graph (topo_* entry points) for the other native families.
// Ids are the int64 ids of the topo_* API (0 = none). Matrices are 16 doubles in mat4d_t order: a point
// maps as p' = p * M (row vector; p'.x = m0 x + m4 y + m8 z + m12), mul(a, b) applies a first, then b.
// Every function locks the graph; none keeps a pointer into it.
#pragma once
#include <cstdint>
#include <vector>

namespace topo {

struct Mat { double m[16]; };

Mat identity();
Mat mul(const Mat& a, const Mat& b);                // a first, then b
Mat inverse(const Mat& a);                          // affine inverse
Mat translation(const double v[3]);
Mat rotation(const double axis[3], double angle_rad, const double pivot[3]);  // right-handed about axis through pivot

// Pose of anchor `from` in the frame of anchor `to` (maps from-coordinates to to-coordinates), composed
// along the branch path inside asmb's subtree; asmb 0 walks the whole graph. False: dead id or no path.
bool try_get_mat4d(int64_t asmb, int64_t from, int64_t to, Mat& out);

// NC step of a branch whose transformer is a dynamic translation (mm) or rotation (rad).
bool try_get_step(int64_t branch, double& step);
bool try_set_step(int64_t branch, double step);

bool anchor_in_asmb(int64_t asmb, int64_t anchor);

// One hop of a path: the branch and whether it is walked from its arrow to its fletch
// (then the branch matrix applies; walked fletch -> arrow its inverse applies).
struct Hop { int64_t branch; bool toFletch; };
bool find_path(int64_t asmb, int64_t from, int64_t to, std::vector<Hop>& hops);

// A branch at its current step. kind: the transformer kind of its first record (0 none, 1 no transform,
// 2 static translation, 3 static rotation, 4 static freeform, 5 general, 6 dynamic translation,
// 7 dynamic rotation, 8 dynamic freeform, 9 stack). axis/pivot/step are set for kinds 6 and 7.
// mat maps arrow coordinates to fletch coordinates.
struct BranchView { int kind; double axis[3]; double pivot[3]; double step; Mat mat; bool errorTerm; };
bool view_branch(int64_t branch, BranchView& out);

}  // namespace topo
