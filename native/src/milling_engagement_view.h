// What the force model reads of a native milling engagement (milling_engagement family).
#pragma once
#include <cstdint>
#include <vector>

namespace mg {

// One layer of the cutter in the tool-running frame (tip at the origin, axis +Z): its middle height,
// its thickness, and over one turn, sampled evenly counter-clockwise from +X, whether the layer's
// circle lies in stock.
struct EngagementLayer
{
    double z = 0;
    double dz = 0;
    std::vector<uint8_t> engaged;
};

// Fills the layers of an engagement handle; false for a null or unreadable handle.
// The milling_engagement family defines it; a weak fallback answers false until it does.
bool read_engagement_layers(const void* engagement, std::vector<EngagementLayer>& layers);

} // namespace mg
