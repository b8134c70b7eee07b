// core.dll: C ABI shared by every family of entry points.
#pragma once
#include <cstdint>

#if defined(_WIN32)
#define CORE_API extern "C" __declspec(dllexport)
#else
#define CORE_API extern "C" __attribute__((visibility("default")))
#endif
