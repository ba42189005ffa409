/*
 * When the game starts, a Harmony postfix on Game.Start writes a text table of every scene prefab
 * that carries a CreatureSpawner. The table is sorted by name, ignoring case, and gives each
 * spawner's creature, respawn minutes and trigger distance. Names already in the spawner setting
 * are marked. The file in the config folder is rewritten only when its content differs, and any
 * exception is logged as a warning instead of escaping the patch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace MidaVia.Core
{
    // Writes the list of creature spawners among the scene prefabs (ZNetScene.m_prefabs) to
    // galraren.MidaVia.spawners.txt next to the configs, for pasting names into the
    // creature spawner setting.
    internal static class SpawnerReference
    {
        internal const string FileName = "galraren.MidaVia.spawners.txt";

        internal static void Write()
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null)
                {
                    return;
                }
                // Configured names are split on commas and trimmed, with empty entries dropped,
                // and a null setting counts as empty. Matching against prefab names is
                // case-sensitive.
                HashSet<string> used = new HashSet<string>(
                    (Settings.PhantomCreatureSpawners.Value ?? "")
                        .Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Landebex's Chunk Loader: every creature spawner in this game, for the Phantom Spawner.");
                sb.AppendLine("Written by the mod each time the game starts; edits to this file are overwritten.");
                sb.AppendLine();
                sb.AppendLine("Creature spawners: copy names into \"Creature spawners\" (section 4 - Phantom spawner),");
                sb.AppendLine("comma-separated. Anything added runs its monsters on the server while nobody is near,");
                sb.AppendLine("and they can attack the base. [in use] marks names already in your list.");
                sb.AppendLine("Spawners added by other mods are listed too.");
                sb.AppendLine();
                sb.AppendLine("Name | Spawns | Respawn (world minutes) | Trigger range (m)");
                foreach (GameObject p in scene.m_prefabs
                    .Where(p => p != null && p.GetComponent<CreatureSpawner>() != null)
                    .OrderBy(p => p.name, StringComparer.OrdinalIgnoreCase))
                {
                    CreatureSpawner comp = p.GetComponent<CreatureSpawner>();
                    string creature = comp.m_creaturePrefab != null ? comp.m_creaturePrefab.name : "nothing";
                    // A respawn time of zero or less prints "once". Otherwise 2.5 prints as "2.5"
                    // and 20 as "20".
                    sb.Append(p.name).Append(" | ").Append(creature).Append(" | ")
                        .Append(comp.m_respawnTimeMinuts > 0 ? comp.m_respawnTimeMinuts.ToString("0.#") : "once").Append(" | ")
                        .Append(comp.m_triggerDistance.ToString("0"));
                    if (used.Contains(p.name))
                    {
                        sb.Append("  [in use]");
                    }
                    sb.AppendLine();
                }
                string file = Path.Combine(Paths.ConfigPath, FileName);
                string text = sb.ToString();
                // An unchanged list is not rewritten, so the file and the log stay untouched.
                if (!File.Exists(file) || File.ReadAllText(file) != text)
                {
                    File.WriteAllText(file, text);
                    Log.Info($"Wrote the spawner reference list to BepInEx/config/{FileName}.");
                }
            }
            catch (Exception e)
            {
                Log.Warning($"Couldn't write the spawner reference list: {e.Message}");
            }
        }
    }

    [HarmonyPatch(typeof(Game), "Start")]
    internal static class WriteSpawnerReference
    {
        private static void Postfix()
        {
            SpawnerReference.Write();
        }
    }
}
