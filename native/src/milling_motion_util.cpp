// milling_motion_util: minimum-rotation orientation of a CL and the tool-running frame of a move,
// whose x axis follows the part of the move orthogonal to the tool axis (App.Selection.PoseTransforms).
#include "core_api.h"
#include "motion_geom.h"

using namespace mg;

struct OrthogonalAxisAngle { vec3d_t Direction; double Angle; };

CORE_API void milling_motion_util__get_minimum_orientation_mat4d(const dvec3d_t* cl, mat4d_t* result)
{
    *result = min_orientation(*cl);
}

CORE_API void milling_motion_util__get_minimum_orientation_mat4d_by_pre(const dvec3d_t* cl, const mat4d_t* pre_mat, mat4d_t* result)
{
    *result = min_orientation(*cl, *pre_mat);
}

// The turn about the tool axis of m that brings its x axis onto the direction (its part orthogonal
// to the tool axis); angle 0 when the direction runs along the tool axis.
CORE_API void milling_motion_util__get_direction_orthogonal_axis_angle(const mat4d_t* m, const vec3d_t* direction, OrthogonalAxisAngle* result)
{
    result->Direction = normalized(axis_z(*m));
    result->Angle = turn_angle(*m, *direction);
}

CORE_API void milling_motion_util__get_cdn_transform_from_workpiece_geom_to_tool_running(const mat4d_t* pre, const mat4d_t* cur, mat4d_t* result)
{
    *result = inverse(tool_running(*pre, *cur));
}

// Both poses of a tool-running pair reduced to the last `ratio` of the move (one tooth pass):
// pre moves to the interpolation at 1 - ratio.
CORE_API void milling_motion_util__get_tooth_seq_on_tool_running_coordinate(const mat4d_t* tr_pre, const mat4d_t* tr_cur, double ratio, mat4d_t* pre, mat4d_t* cur)
{
    *pre = interpolate(*tr_pre, *tr_cur, 1 - ratio);
    *cur = *tr_cur;
}

// Each pose turned about its own tool axis so that its x axis follows the move pre -> cur.
CORE_API void milling_motion_util__get_moving_direction_orthogonal_mat4d_seq(const mat4d_t* pre, const mat4d_t* cur, mat4d_t* pre_out, mat4d_t* cur_out)
{
    vec3d_t d = trans(*cur) - trans(*pre);
    mat4d_t p = turn(*pre, turn_angle(*pre, d));
    *cur_out = turn(*cur, turn_angle(*cur, d));
    *pre_out = p;
}
