/*
 * Applies the mod's Harmony patches only after checking every game member they target. Check
 * collects each patch class in the mod's assembly, resolves each patch target and compares the
 * patch parameters with the target's signature. It also binds three private game fields. Start
 * adds any extra names, patches only when nothing is unresolved, and otherwise logs a single
 * reason and leaves the mod off. An exception during the process removes every patch applied under
 * this Harmony id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MerchantSignposts;

/// <summary>
/// Startup discovers, resolves and patches every dependency before anything may run; a dependency missing from this
/// game build puts the mod off on load rather than risking a partial state.
/// </summary>
internal sealed class GameDependencies
{
    /// <summary>
    /// Starts true and becomes false only after every patch class and afterPatch have run without
    /// throwing.
    /// </summary>
    internal bool IsOff { get; private set; } = true;

    internal bool Start(HarmonyLib.Harmony harmony, Action<string> logOff, IEnumerable<(Type holder, string name)> extraNames = null, Action afterPatch = null)
    {
        // Set back first, so a failed repeat start leaves the mod reported off.
        IsOff = true;
        string why;
        try
        {
            var misses = new List<string>();
            var types = Check(misses);
            if (extraNames != null)
            {   // mod-own reflection checked before anything is patched, so a miss leaves zero patches applied
                foreach (var extra in extraNames)
                    Resolve(extra.holder, extra.name, null, misses);
            }
            // Repeated misses are listed once in the message, and no patch is applied in this
            // branch.
            if (misses.Count != 0) { why = "this game build lacks " + string.Join(", ", misses.Distinct()); }
            else
            {
                // Patch classes are applied in the ordinal full-name order that Check produced.
                foreach (var type in types) harmony.CreateClassProcessor(type).Patch();
                afterPatch?.Invoke();
                IsOff = false;
                return true;
            }
        }
        catch (Exception e)
        {
            why = "startup failed: " + e.Message;
            // Any exception, including one from afterPatch, removes all patches of this Harmony
            // id; if that removal fails, its message is added to the reason.
            try { Unpatch(harmony); } catch (Exception f) { why += "; rollback failed: " + f.Message; }
        }
        // Line breaks are flattened so the reason is logged as one line.
        logOff("[MerchantSignposts] off: " + why.Replace('\r', ' ').Replace('\n', ' '));
        return false;
    }

    internal static void Unpatch(HarmonyLib.Harmony harmony)
    {
        // Only patches owned by this instance's Id are removed.
        var patched = harmony.GetPatchedMethods().ToArray();
        foreach (var method in patched)
            harmony.Unpatch(method, HarmonyPatchType.All, harmony.Id);
    }

    private static Type[] Check(List<string> misses)
    {
        // A type counts as a patch class if it or any declared method carries HarmonyPatch;
        // sorting by full name makes patch order independent of reflection order.
        var types = typeof(MerchantSignpostsPlugin).Assembly.GetTypes()
            .Where(t => t.IsDefined(typeof(HarmonyPatch), true) || AccessTools.GetDeclaredMethods(t).Any(m => m.IsDefined(typeof(HarmonyPatch), true)))
            .OrderBy(t => t.FullName, StringComparer.Ordinal).ToArray();
        foreach (var type in types)
        {
            var merged = HarmonyMethodExtensions.GetMergedFromType(type);
            foreach (var patch in AccessTools.GetDeclaredMethods(type))
            {
                var attrs = patch.GetCustomAttributes(true);
                // The patch kind comes from the method name, or from an attribute whose type name
                // is HarmonyLib.Harmony plus the kind, such as HarmonyLib.HarmonyPrefix.
                if (!new[] { "Prefix", "Postfix", "Transpiler", "Finalizer", "ReversePatch", "ILManipulator" }
                        .Any(k => patch.Name == k || attrs.Any(a => a.GetType().FullName == "HarmonyLib.Harmony" + k)))
                {
                    // Helper methods without a kind are skipped, unless they carry HarmonyPatch
                    // themselves.
                    if (patch.IsDefined(typeof(HarmonyPatch), true)) misses.Add(type.Name + "." + patch.Name + " (no patch kind)");
                    continue;
                }
                var sources = HarmonyMethodExtensions.GetFromMethod(patch);
                // A method may name its target only once; more than one method name is reported.
                if (sources.Count(a => a.methodName != null) > 1) { misses.Add(type.Name + "." + patch.Name + " (multiple targets unsupported)"); continue; }
                var target = HarmonyMethodExtensions.Merge(merged, HarmonyMethod.Merge(sources));
                // Only ordinary methods with both a declaring type and a name are resolved;
                // constructors, getters and setters are reported as unsupported.
                if ((target.methodType != null && target.methodType != MethodType.Normal) || target.declaringType == null || target.methodName == null)
                { misses.Add(type.Name + "." + patch.Name + " (unsupported target)"); continue; }
                var original = Resolve(target.declaringType, target.methodName, target.argumentTypes, misses);
                if (original != null) CheckBindings(original, patch, misses);
            }
        }
        // Each private field accessor is created here, so a failure becomes a miss now rather than
        // an exception later.
        try { GameFields.Sectors = AccessTools.FieldRefAccess<ZDOMan, List<ZDO>[]>("m_objectsBySector"); } catch (Exception) { misses.Add("ZDOMan.m_objectsBySector"); }
        try { GameFields.Portals = AccessTools.FieldRefAccess<ZDOMan, Dictionary<ZoneSystem.SectorIndex, List<ZDO>>>("m_portalObjects"); } catch (Exception) { misses.Add("ZDOMan.m_portalObjects"); }
        try { GameFields.GeneratedZones = AccessTools.FieldRefAccess<ZoneSystem, HashSet<Vector2s>>("m_generatedZones"); } catch (Exception) { misses.Add("ZoneSystem.m_generatedZones"); }
        return types;
    }


    private static MethodInfo Resolve(Type type, string name, Type[] arguments, List<string> misses)
    {
        try
        {
            // Null arguments match any signature, and an overloaded name then throws
            // AmbiguousMatchException; both that and a null result become misses.
            var method = AccessTools.DeclaredMethod(type, name, arguments);
            if (method == null) misses.Add(type.Name + "." + name);
            return method;
        }
        catch (AmbiguousMatchException) { misses.Add(type.Name + "." + name + " (ambiguous)"); return null; }
    }

    // Prefix/Postfix may receive __instance/__0../__result/___field/__state. __0.. index the ORIGINAL method's parameters.
    internal static void CheckBindings(MethodInfo original, MethodInfo patch, List<string> misses)
    {
        var parameters = original.GetParameters();
        foreach (var parameter in patch.GetParameters())
        {
            var name = parameter.Name;
            // __state and ___field parameters are not compared against the original.
            if (name == "__state" || name.StartsWith("___", StringComparison.Ordinal)) continue;
            Type bound = null;
            // Example: for void M(int a, string b), patch parameter __1 binds to string, while __2
            // is out of range and is reported; __instance binds to nothing when M is static.
            if (name == "__instance") bound = original.IsStatic ? null : original.DeclaringType;
            else if (name == "__result") bound = original.ReturnType == typeof(void) ? null : original.ReturnType;
            else if (name.StartsWith("__", StringComparison.Ordinal) && int.TryParse(name.Substring(2), out var index))
            { if (index >= 0 && index < parameters.Length) bound = parameters[index].ParameterType; }
            else bound = parameters.FirstOrDefault(p => p.Name == name)?.ParameterType; // "value" or any other original parameter name
            // By-ref wrappers are stripped from both sides before comparing, so ref int and int
            // share an element type.
            var value = parameter.ParameterType;
            var byRef = value.IsByRef;
            if (byRef) value = value.GetElementType();
            if (bound != null && bound.IsByRef) bound = bound.GetElementType();
            // by reference: exact type only; by value: assignable from the original's type.
            if (bound != null && (byRef ? value == bound : value.IsAssignableFrom(bound))) continue;
            // Unmatched names, out-of-range indices and incompatible types are all reported here.
            misses.Add(original.DeclaringType.Name + "." + original.Name + ":" + name + " (missing or incompatible parameter for " + patch.DeclaringType.Name + "." + patch.Name + ")");
        }
    }
}
