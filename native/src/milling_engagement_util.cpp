// milling_engagement_util: layer heights -> z-to-dz table (MillingEngagementUtil.GetZToDzList):
// each gap between neighbouring heights is cut into equal slices no thicker than `gap`; a slice is
// keyed by its middle height and carries its thickness.
#include "core_api.h"
#include "motion_internal.h"
#include <algorithm>

namespace mg {

void z_to_dz(const double* z, int n, double gap, std::vector<double>& zs, std::vector<double>& dzs)
{
    zs.clear();
    dzs.clear();
    std::vector<double> h;
    for (int i = 0; i < n; i++)
        if (!std::isnan(z[i])) h.push_back(z[i]);
    std::sort(h.begin(), h.end());
    for (size_t i = 0; i + 1 < h.size(); i++)
    {
        double d = h[i + 1] - h[i];
        if (!(d > 0)) continue;
        int k = gap > 0 && std::isfinite(gap) ? std::max(1, to_step_num(d / gap)) : 1;
        double dz = d / k;
        for (int s = 0; s < k; s++)
        {
            zs.push_back(h[i] + dz * (s + 0.5));
            dzs.push_back(dz);
        }
    }
}

} // namespace mg

CORE_API int32_t milling_engagement_util__get_z_to_dz_list(const double* z, int32_t n, double gap, double* zs, double* dzs, int32_t capacity)
{
    std::vector<double> a, b;
    mg::z_to_dz(z, z ? n : 0, gap, a, b);
    for (int i = 0; zs && dzs && i < (int)a.size() && i < capacity; i++)
    {
        zs[i] = a[i];
        dzs[i] = b[i];
    }
    return (int32_t)a.size();
}
