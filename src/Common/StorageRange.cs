/*
 * The storage search radius, held within the range that its setting allows: 1 to 100 metres.
 */
using System;

namespace ValheimMods.Common
{
    public static class StorageRange
    {
        public static float Clamp(float radius) => Math.Clamp(radius, 1f, 100f);
    }
}
