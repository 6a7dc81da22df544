/*
 * Computes terrain height at a point from saved terrain edit blobs, falling back to the unedited
 * height. Each blob is decompressed and parsed into a square grid of per-vertex level and smooth
 * deltas, and the copy with the highest Operations count is sampled. The point is placed in one of
 * a cell's two triangles, and the three corner heights are interpolated, each corner clamped to
 * within eight metres of its generated height. Any parse or range failure calls invalid and
 * returns the base height.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace MerchantSignposts;

/// <summary>Sparse height deltas saved by TerrainComp (version 1, gzip).</summary>
internal static class TerrainEdits
{
    /// <summary>
    /// x and z are local to a square of side size starting at zero; generated maps such local
    /// coordinates to the unedited height.
    /// </summary>
    internal static float Height(
        IEnumerable<byte[]> blobs,
        float x,
        float z,
        float size,
        Func<float, float, float> generated,
        Action invalid,
        float? uneditedHeight = null)
    {
        // uneditedHeight lets the caller supply the base height and skip calling generated for the
        // sample point.
        float baseHeight = uneditedHeight ?? generated(x, z);
        try
        {
            // Several copies of the same blob may be supplied.
            // Operations is a monotonic write counter, so the newest copy wins.
            Grid? grid = null;
            foreach (var blob in blobs)
            {
                if (blob == null) continue;
                var candidate = Read(blob);
                // Only a strictly higher count replaces the current grid, so on a tie the earlier
                // blob is kept.
                if (grid == null || candidate.Operations > grid.Operations) grid = candidate;
            }
            if (grid == null) return baseHeight;
            return Sample(grid, x, z, size, generated, baseHeight);
        }
        catch (Exception)
        {
            // Any exception, from a malformed blob, bad coordinates or generated itself, reports
            // through invalid and yields the base height.
            invalid();
            return baseHeight;
        }
    }

    private sealed class Grid
    {
        internal int Operations;
        internal int Pitch;
        internal float[] Level = null!, Smooth = null!;
    }

    private static Grid Read(byte[] blob)
    {
        using var raw = new MemoryStream(blob, writable: false);
        using var gzip = new GZipStream(raw, CompressionMode.Decompress);
        using var reader = new BinaryReader(gzip);
        // Layout read here: version, operations, four skipped floats, vertex count, then per
        // vertex a flag followed by two floats when set.
        if (reader.ReadInt32() != 1) throw new InvalidDataException("terrain version");
        int operations = reader.ReadInt32();
        for (int i = 0; i < 4; i++) reader.ReadSingle();
        int count = reader.ReadInt32();
        // The count must be a perfect square from 4 to 1048576; for example 4225 gives a pitch of
        // 65.
        int pitch = (int)Math.Sqrt(count);
        if (count < 4 || count > 1048576 || pitch * pitch != count)
            throw new InvalidDataException("terrain height count");
        var grid = new Grid { Operations = operations, Pitch = pitch,
            Level = new float[count], Smooth = new float[count] };
        for (int i = 0; i < count; i++)
        {
            // Unflagged vertices keep zero deltas and later count as unedited.
            if (!reader.ReadBoolean()) continue;
            grid.Level[i] = reader.ReadSingle();
            grid.Smooth[i] = reader.ReadSingle();
            if (!Finite(grid.Level[i]) || !Finite(grid.Smooth[i]))
                throw new InvalidDataException("terrain delta");
        }
        return grid;
    }

    private static float Sample(
        Grid grid,
        float x,
        float z,
        float size,
        Func<float, float, float> generated,
        float fallback)
    {
        if (!Finite(size) || size <= 0f || !Finite(x) || !Finite(z) ||
            x < 0f || z < 0f || x > size || z > size)
            throw new InvalidDataException("terrain coordinates");
        int max = grid.Pitch - 1;
        // For example size 64 with pitch 65 gives 64 cells of one metre each.
        float scale = size / max;
        bool Edited(int index) =>
            grid.Level[index] != 0f || grid.Smooth[index] != 0f;
        // Each cell is split into two triangles along the diagonal where
        // x + z equals one; an edited vertex stays within eight metres of the
        // generated height.
        float Vertex(int index)
        {
            float unedited = generated(index % grid.Pitch * scale,
                index / grid.Pitch * scale);
            float edited = unedited + grid.Level[index] + grid.Smooth[index];
            return Math.Max(unedited - 8f, Math.Min(unedited + 8f, edited));
        }

        float gx = x / scale, gz = z / scale;
        // Capping at max - 1 keeps x equal to size inside the last cell with a fraction of one.
        int ix = Math.Min((int)Math.Floor(gx), max - 1);
        int iz = Math.Min((int)Math.Floor(gz), max - 1);
        float fx = gx - ix, fz = gz - iz;
        // Example: gx 3.2 and gz 5.6 give cell (3, 5) with fractions 0.2 and 0.6; their sum 0.8
        // selects the triangle that includes corner (3, 5).
        bool upper = fx + fz <= 1f;
        // dx is vertex (ix+1, iz) and cz is (ix, iz+1); cx is (ix, iz) in the upper triangle and
        // (ix+1, iz+1) in the lower.
        int dx = iz * grid.Pitch + ix + 1, cz = (iz + 1) * grid.Pitch + ix;
        int cx = upper ? iz * grid.Pitch + ix : cz + 1;
        // When none of the three corners was edited the base height is returned without sampling
        // generated.
        if (!Edited(dx) && !Edited(cz) && !Edited(cx)) return fallback;
        float hdx = Vertex(dx), hcz = Vertex(cz), hcx = Vertex(cx);
        return upper
            ? hcx + (hdx - hcx) * fx + (hcz - hcx) * fz
            : hcx + (hcz - hcx) * (1f - fx) + (hdx - hcx) * (1f - fz);
    }

    private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
