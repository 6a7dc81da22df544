/*
 * Writes a one-off JSON diagnostic of the signpost plan when an export directory is named by an
 * environment variable. Initialize reads the variables. Update then waits until the network, zone
 * system and world generator exist and locations are generated, runs Export once, and can quit
 * with an exit code. Export builds the document from nested dictionaries and lists: instances with
 * nearby clearances and a terrain raster, planned and rejected candidates, and settings. Write
 * serializes these to JSON in a temporary file, which then replaces the target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace MerchantSignposts
{
    // Diagnostic-only export mode.  It is inert unless the variable is present.
    internal static class PlanExport
    {
        /// <summary>
        /// An absent variable leaves _directory null, and Update then never exports.
        /// </summary>
        internal const string DirectoryVariable = "MERCHANT_SIGNPOSTS_EXPORT_DIR";
        internal const string QuitVariable = "MERCHANT_SIGNPOSTS_EXPORT_QUIT";
        /// <summary>
        /// Edge length of a raster cell in world units.
        /// </summary>
        private const float CellSize = 8f;
        /// <summary>
        /// Export runs only on worlds whose seed name is in this set.
        /// </summary>
        private static readonly HashSet<string> DisposableSeeds = new HashSet<string>(StringComparer.Ordinal)
        {
            "FhZHKQBUUB", "UIFZxRKyGb", "0pzVMReYkJ", "5Egn5b4FJt"
        };
        /// <summary>
        /// Raster biome codes are indices into this array; 0 also covers names that are not listed.
        /// </summary>
        private static readonly string[] BiomeLegend = { "None", "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "AshLands", "DeepNorth", "Ocean" };
        private static string _directory;
        private static bool _quit;
        /// <summary>
        /// Set once export is attempted or refused, so Update acts only once per Initialize.
        /// </summary>
        private static bool _finished;

        internal static void Initialize()
        {
            _directory = Environment.GetEnvironmentVariable(DirectoryVariable);
            var quit = Environment.GetEnvironmentVariable(QuitVariable);
            // Quitting is on when the variable is missing or empty, is "1", or is "true" in any
            // casing; any other value keeps the game running.
            _quit = string.IsNullOrEmpty(quit) || quit == "1" || quit.Equals("true", StringComparison.OrdinalIgnoreCase);
            _finished = false;
        }

        internal static void Update()
        {
            if (_directory == null || _finished) return;
            if (ZNet.instance == null || ZoneSystem.instance == null || WorldGenerator.instance == null) return;
            // A client never exports; finishing here means the warning is logged once.
            if (!ZNet.instance.IsServer())
            {
                _finished = true;
                MerchantSignpostsPlugin.Log.LogWarning("Signpost export ignored: not a server");
                return;
            }
            // Keeps polling, without finishing, until locations exist.
            if (!ZoneSystem.instance.LocationsGenerated) return;
            _finished = true;
            var ok = Export();
            // Exit code 0 on success, 1 on refusal or failure.
            if (_quit) Application.Quit(ok ? 0 : 1);
        }

        // Stable machine-checkable diagnostic format.  Instance records carry the construction
        // inputs and deterministic configuration; planned/rejected records carry all candidates;
        // raster records carry their deterministic query area, dimensions and biome legend.  The
        // biome data comes from the generator itself.
        private static bool Export()
        {
            string partial = null;
            try
            {
                var world = ZNet.instance.GetWorld();
                // Refuses unless the seed name is listed, the world name is not the excluded one,
                // and the stored seed matches the generator's. It returns without throwing, so no
                // file is touched.
                if (world == null || !DisposableSeeds.Contains(world.m_seedName) || string.Equals(world.m_name, "Brews", StringComparison.OrdinalIgnoreCase) || world.m_seed != WorldGenerator.instance.GetSeed()) { MerchantSignpostsPlugin.Log.LogWarning("Signpost export refused: not an admitted disposable test world"); return false; }
                // The world name becomes the file name, so it must be a bare name with no
                // directory part and must not be "." or "..". The exception is handled below.
                if (string.IsNullOrWhiteSpace(_directory) || string.IsNullOrEmpty(world.m_name) || world.m_name != Path.GetFileName(world.m_name) || world.m_name == "." || world.m_name == "..") throw new InvalidOperationException("Invalid export path");
                var sw = Stopwatch.StartNew();
                var plan = SignpostPlan.Get();
                if (plan == null) throw new InvalidOperationException("Plan unavailable");
                var zoneSystem = ZoneSystem.instance;
                var instances = new List<object>();
                var ordered = new List<SignpostPlan.Instance>(plan.Instances);
                // An ordinal sort by Id keeps the order of instances the same across runs.
                ordered.Sort(delegate(SignpostPlan.Instance a, SignpostPlan.Instance b) { return StringComparer.Ordinal.Compare(a.Id, b.Id); });
                foreach (var instance in ordered)
                {
                    // Reach of the trail: outer radius plus sideways jitter plus a quarter step.
                    // For example, outer 100, jitter 4 and step 20 give 109.
                    var radius = instance.Trail.Outer + MerchantSignpostsPlugin.SidewaysJitter.Value + instance.Trail.Step * 0.25f;
                    var intervals = new List<object>();
                    foreach (var pair in zoneSystem.m_locationInstances)
                    {
                        // Skips entries without a location, and skips the instance itself, which
                        // is matched by the identity built from prefab and zone coordinates.
                        var other = pair.Value; if (other.m_location == null || InvariantNumbers.InstanceIdentity(other.m_location.m_prefabName, pair.Key.x, pair.Key.y) == instance.Id) continue;
                        // Neighbours with the same prefab use the instance's keep-out. Others use
                        // the larger of their exterior and interior radius plus the configured
                        // margin.
                        var keep = other.m_location.m_prefabName == instance.Prefab ? instance.SameMerchantKeepOut : Math.Max(other.m_location.m_exteriorRadius, other.m_location.m_interiorRadius) + MerchantSignpostsPlugin.LocationMargin.Value;
                        var ox = (double)other.m_position.x - instance.Position.x; var oz = (double)other.m_position.z - instance.Position.z;
                        // Compares squared horizontal distance, in double, with the squared sum of
                        // radius and keep-out. With radius 109 and keep 30, a neighbour 120 away
                        // is kept, since 14400 is at most 19321.
                        if (ox * ox + oz * oz > (double)(radius + keep) * (radius + keep)) continue;
                        intervals.Add(Object("prefab", other.m_location.m_prefabName, "position", Point(other.m_position), "radius", keep));
                    }
                    instances.Add(Object("id", instance.Id, "prefab", instance.Prefab, "label", instance.Label, "position", Point(instance.Position), "exteriorRadius", instance.ExteriorRadius, "interiorRadius", instance.InteriorRadius, "allowedBiomes", instance.Biomes.ToString(), "trail", Object("spokes", instance.Trail.Spokes, "outer", instance.Trail.Outer, "inner", instance.Trail.Inner, "step", instance.Trail.Step), "waterMargin", instance.WaterMargin, "sameMerchantKeepOut", instance.SameMerchantKeepOut, "radius", radius, "raster", Raster(instance.Position, radius), "clearances", intervals));
                }
                var planned = new List<object>(); var rejections = new List<object>();
                foreach (var point in plan.All) { var candidate = Candidate(point); candidate.Add("pointingTarget", Point(point.PointingTarget)); planned.Add(candidate); }
                // Candidate already holds "submerged" as false, so the indexer overwrites it; Add
                // would throw on the duplicate key.
                foreach (var rejected in plan.Rejections) { var candidate = Candidate(rejected.Candidate); candidate.Add("reason", rejected.Reason); candidate["submerged"] = rejected.Submerged; rejections.Add(candidate); }
                var settings = Settings();
                var root = Object("schemaVersion", 1, "world", Object("name", world.m_name, "seed", world.m_seed, "seedName", world.m_seedName, "waterLevel", zoneSystem.m_waterLevel), "pluginVersion", ModBuildVersion.Value, "settings", settings, "instances", instances, "planned", planned, "rejected", rejections);
                // Capture time stops before file I/O; the total logged at the end includes
                // writing.
                var planElapsed = sw.ElapsedMilliseconds;
                Directory.CreateDirectory(_directory);
                var path = Path.Combine(_directory, world.m_name + ".signposts.json");
                partial = path + ".tmp";
                // UTF-8 without a byte order mark.
                using (var stream = new StreamWriter(partial, false, new UTF8Encoding(false))) Write(stream, root);
                // An existing export is swapped only after the temporary file is fully written.
                // Move is used when no file exists yet, since Replace needs an existing
                // destination.
                if (File.Exists(path)) File.Replace(partial, path, null); else File.Move(partial, path);
                MerchantSignpostsPlugin.Log.LogInfo("Signpost export complete: schema=1 instances=" + instances.Count + " " + "planned=" + planned.Count + " rejected=" + rejections.Count + " captureMs=" + planElapsed + " totalMs=" + sw.ElapsedMilliseconds);
                return true;
            }
            catch (Exception ex)
            {
                // Best-effort cleanup that swallows its own failure; only the type name of the
                // original exception is logged.
                if (partial != null) { try { File.Delete(partial); } catch (Exception) { } }
                MerchantSignpostsPlugin.Log.LogError("Signpost export failed: " + ex.GetType().Name);
                return false;
            }
        }

        private static Dictionary<string, object> Candidate(SignpostPlan.Planned point)
        {
            var candidate = Object("instanceId", point.InstanceId, "spoke", point.Spoke, "index", point.Index, "position", Point(point.Position), "target", Point(point.Target), "height", point.Height, "biome", point.Biome, "submerged", false);
            // These two fields appear only on some candidates, so readers must treat them as
            // optional.
            if (point.OriginalRejection != null) { candidate.Add("originalPosition", Point(point.OriginalPosition)); candidate.Add("originalRejection", point.OriginalRejection); }
            return candidate;
        }

        private static Dictionary<string, object> Settings()
        {
            return Object("WorldPlacement", MerchantSignpostsPlugin.WorldPlacement.Value, "Spokes", MerchantSignpostsPlugin.Spokes.Value, "OuterRadius", MerchantSignpostsPlugin.OuterRadius.Value, "InnerRadius", MerchantSignpostsPlugin.InnerRadius.Value, "Step", MerchantSignpostsPlugin.Step.Value, "SidewaysJitter", MerchantSignpostsPlugin.SidewaysJitter.Value, "LocationMargin", MerchantSignpostsPlugin.LocationMargin.Value, "SearchRadius", MerchantSignpostsPlugin.SearchRadius.Value, "MinimumSignDistance", MerchantSignpostsPlugin.MinimumSignDistance.Value, "SameMerchantKeepOut", MerchantSignpostsPlugin.SameMerchantKeepOut.Value, "SameMerchantKeepOuts", MerchantSignpostsPlugin.SameMerchantKeepOuts.Value, "WaterMargin", MerchantSignpostsPlugin.WaterMargin.Value, "WaterMargins", MerchantSignpostsPlugin.WaterMargins.Value, "Biomes", MerchantSignpostsPlugin.Biomes.Value, "Trails", MerchantSignpostsPlugin.Trails.Value, "MerchantTable", MerchantSignpostsPlugin.MerchantTable.Value);
        }

        private static Dictionary<string, object> Raster(Vector3 position, float radius)
        {
            // The extent must be finite, positive and at most 16000.
            if (float.IsNaN(radius) || float.IsInfinity(radius) || radius <= 0f || radius > 16000f) throw new InvalidOperationException("Invalid raster extent");
            // Origin snaps down to a multiple of CellSize. For x = 100 and radius 20: floor(80 /
            // 8) * 8 = 80.
            var originX = Math.Floor((position.x - radius) / CellSize) * CellSize;
            var originZ = Math.Floor((position.z - radius) / CellSize) * CellSize;
            // The grid is square and sized by the longer side. With origin 80 on both axes, x =
            // 100, z = 103 and radius 20, the extents are 40 and 43, so size = ceil(43 / 8) = 6.
            var size = (int)Math.Ceiling(Math.Max(position.x + radius - originX, position.z + radius - originZ) / CellSize);
            // Caps the grid at 4,000,000 cells (2000 × 2000) before two arrays of that length are
            // allocated.
            if ((long)size * size > 4000000) throw new InvalidOperationException("Raster too large");
            var heights = new int[size * size]; var biomes = new int[heights.Length];
            for (var row = 0; row < size; row++) for (var col = 0; col < size; col++)
            {
                // Samples cell centres: col steps along x and row along z, matching the layout
                // string.
                var probe = new Vector3((float)(originX + (col + .5) * CellSize), 0f, (float)(originZ + (row + .5) * CellSize));
                var index = row * size + col;
                // Heights in tenths of a unit, rounded away from zero. The checked cast throws
                // OverflowException outside the int range, and Export catches it and fails.
                heights[index] = checked((int)Math.Round(SignpostPlan.TerrainHeight(WorldGenerator.instance, ZoneSystem.instance, probe) * 10.0, MidpointRounding.AwayFromZero));
                // IndexOf gives -1 for a name missing from the legend, which is clamped to 0.
                biomes[index] = Math.Max(0, Array.IndexOf(BiomeLegend, WorldGenerator.instance.GetBiome(probe.x, probe.z, 0.02f, false).ToString()));
            }
            return Object("origin", new[] { originX, originZ }, "cellSize", CellSize, "size", size, "layout", "row-major from the south-west corner; values are cell centres", "heightDecimetres", heights, "biome", biomes, "biomeLegend", BiomeLegend);
        }

        private static double[] Point(Vector3 point) { return new double[] { Round(point.x), Round(point.y), Round(point.z) }; }
        /// <summary>
        /// One decimal place, away from zero: 12.25 becomes 12.3.
        /// </summary>
        private static double Round(float value) { return Math.Round(value, 1, MidpointRounding.AwayFromZero); }

        /// <summary>
        /// Arguments alternate string key and value. A repeated key throws from Add, and an odd
        /// count throws when the last value is read.
        /// </summary>
        private static Dictionary<string, object> Object(params object[] pairs)
        {
            var result = new Dictionary<string, object>(StringComparer.Ordinal);
            for (var i = 0; i < pairs.Length; i += 2) result.Add((string)pairs[i], pairs[i + 1]);
            return result;
        }

        private static void Write(TextWriter writer, object value)
        {
            // Type order matters: strings and dictionaries are also enumerable, so they are
            // matched before the generic sequence case. Null matches nothing and throws.
            if (value is string s)
            {
                writer.Write('"');
                foreach (var c in s)
                {
                    switch (c)
                    {
                        case '"': writer.Write("\\\""); break;
                        case '\\': writer.Write("\\\\"); break;
                        case '\n': writer.Write("\\n"); break;
                        case '\r': writer.Write("\\r"); break;
                        case '\t': writer.Write("\\t"); break;
                        default:
                            if (c < 0x20) writer.Write("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else writer.Write(c);
                            break;
                    }
                }
                writer.Write('"');
            }
            else if (value is bool flag) writer.Write(flag ? "true" : "false");
            else if (value is IDictionary<string, object> dictionary)
            {
                writer.Write('{');
                var first = true;
                foreach (var pair in dictionary)
                {
                    if (!first) writer.Write(',');
                    first = false;
                    Write(writer, pair.Key);
                    writer.Write(':');
                    Write(writer, pair.Value);
                }
                writer.Write('}');
            }
            else if (value is IEnumerable sequence)
            {
                writer.Write('[');
                var first = true;
                foreach (var item in sequence)
                {
                    if (!first) writer.Write(',');
                    first = false;
                    Write(writer, item);
                }
                writer.Write(']');
            }
            else if (value is IFormattable formattable)
            {
                // Converts to double only to reject NaN and infinity, which JSON cannot express.
                var number = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(number) || double.IsInfinity(number)) throw new InvalidOperationException("Non-finite JSON number");
                // Floats and doubles use "R" to round-trip; other numbers use their default
                // invariant format.
                writer.Write(formattable.ToString(value is float || value is double ? "R" : null, CultureInfo.InvariantCulture));
            }
            else throw new InvalidOperationException("Unsupported JSON value");
        }
    }
}
