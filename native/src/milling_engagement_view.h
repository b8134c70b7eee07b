// What the force model reads of a milling engagement: the binary of Hi.Milling.Engagements.LayerMillingEngagement
// (LayerMillingEngagement.WriteBin: step index, layer count, per layer z, dz, r; then the bitwise engagement:
// division number, layer count, per layer (division number + 63) / 64 words, bit d of a layer set where division d
// of a revolution, counted counter-clockwise from the tool-running X, is in the material).
#pragma once
#include <cstdint>
#include <vector>

namespace mg {

struct EngagementLayer
{
    double z = 0;
    double dz = 0;
    double r = 0;
    std::vector<uint8_t> engaged; // per division
};

// Reads `size` bytes at `blob`; false for a null, short or malformed binary.
bool read_engagement_layers(const void* blob, int64_t size, std::vector<EngagementLayer>& layers);

} // namespace mg
