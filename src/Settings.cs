/*
 * Holds every config entry as a static field and creates them all in Bind, under sections whose
 * number prefixes set their order. Most entries go through Enforced, which makes them
 * server-synced and admin-only. The map and navmesh-suppression entries use a plain
 * ConfigDescription and stay personal to each machine. The fields stay null until Bind runs, which
 * is why the plugin's Awake calls it before anything else.
 */
using BepInEx.Configuration;

namespace MidaVia;

/// <summary>
/// Reading Value on an entry before Bind runs throws a NullReferenceException, because every field
/// is still null.
/// </summary>
internal static class Settings
{
    // 0 - General
    internal static ConfigEntry<bool> AdminOnlyBuilding;
    internal static ConfigEntry<bool> BuilderOrAdminSwitches;

    // 1 - Limits
    internal static ConfigEntry<int> ZonesPerPlayer;
    internal static ConfigEntry<int> ZonesInTotal;
    internal static ConfigEntry<bool> AdminsIgnoreLimits;
    /// <summary>
    /// Changes reach Observers.ExpiryChanged through the SettingChanged handler that the plugin
    /// adds in Awake.
    /// </summary>
    internal static ConfigEntry<int> ExpireAfterHours;

    // 2 - Tamed creatures
    internal static ConfigEntry<bool> SimulateTames;

    // 3 - Empty server
    internal static ConfigEntry<int> EmptyServerMinutes;

    // 4 - Phantom spawner
    internal static ConfigEntry<string> PhantomCreatureSpawners;
    /// <summary>
    /// Read at each spawn-area tick through PhantomContext.Enter, so a changed value counts from
    /// the next tick on.
    /// </summary>
    internal static ConfigEntry<bool> PhantomSpawnAreas;

    // 5 - Despawn protection
    internal static ConfigEntry<bool> DespawnProtection;

    // 6 - Map
    internal static ConfigEntry<bool> ShowOnMap;

    // 7 - Logging
    internal static ConfigEntry<LogDetail> Detail;
    internal static ConfigEntry<bool> DailyFile;
    internal static ConfigEntry<int> DaysToKeep;

    // 8 - Unattended bases
    internal static ConfigEntry<bool> PauseRadiation;

    // 9 - Known error suppression 
    internal static ConfigEntry<bool> SuppressUnreadableNavMesh;

    /// <summary>
    /// Wraps the description for a server-enforced entry. The text gains a sentence telling players
    /// it is synced and admin-only, values carries the optional range, and the IsAdminOnly
    /// attribute is what has Jotunn sync the entry from the server and lock it for non-admins. With
    /// no range given, values stays null and any value of the type is accepted.
    /// </summary>
    private static ConfigDescription Enforced(string text,
        AcceptableValueBase values = null) =>
        new(
            text + " Synced from the server; admins only.", 
            values, new ConfigurationManagerAttributes
            {
                IsAdminOnly = true
            });

    /// <summary>
    /// Each Bind call creates the entry, or loads its saved value, under the given section and key.
    /// The key text ties the entry to the config file, so renaming a key or section leaves the old
    /// saved value behind and puts the default in effect. Ranges passed through Enforced make
    /// BepInEx clamp values outside them; for example, a total zone count of 20000 is stored as
    /// 10000.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        // 0 - General
        AdminOnlyBuilding = config.Bind("0 - General",
            "Only admins can build observers and phantoms", false,
            Enforced(
                "On: the Chunk Observers and the Phantom Spawner are hidden from other " +
                "players' hammers, and any a non-admin still manages to build stay " +
                "switched off. Pieces already built are untouched. Useful for trying the " +
                "mod out on a live server."));
        // Defaults to true, while the building switch above it starts off.
        BuilderOrAdminSwitches = config.Bind("0 - General",
            "Only the builder or an admin can switch an observer", true,
            Enforced(
                "On: only the player who built an observer, or an admin, can switch it on " +
                "or off. Off: anyone with access through the wards around it can."));

        // 1 - Limits
        ZonesPerPlayer = config.Bind("1 - Limits",
            "Zones per player", 18,
            Enforced(
                "How many zones one player's switched-on observers may load. A Chunk " +
                "Observer loads 1 zone, a Chunk Observer Cluster 9. Checked when an " +
                "observer is switched on; observers already on stay on if you lower it.",
                new AcceptableValueRange<int>(0, 1000)));
        // Counted alongside Zones per player; with both at their defaults, the total is reached by
        // six players each at their own cap of 18.
        ZonesInTotal = config.Bind("1 - Limits",
            "Zones in total", 108,
            Enforced(
                "How many zones all switched-on observers on the server may load together.",
                new AcceptableValueRange<int>(0, 10000)));
        AdminsIgnoreLimits = config.Bind("1 - Limits",
            "Admins ignore limits", true,
            Enforced(
                "On: observers an admin built don't count towards either limit, and " +
                "admins can switch any observer on regardless of the limits."));
        // The description gives 0 as never; the top of the range, 8760 hours, is 365 days.
        ExpireAfterHours = config.Bind("1 - Limits",
            "Expire after hours without a refresh", 0,
            Enforced(
                "Switches an observer off after this many real hours since it was last " +
                "switched on. It's never deleted; switching it on again restarts the " +
                "count. 0 means never. Turning this on later starts every observer's " +
                "count from that moment.",
                new AcceptableValueRange<int>(0, 8760)));

        // 2 - Tamed creatures
        SimulateTames = config.Bind("2 - Tamed Creatures",
            "Simulate tames in loaded zones",
            // Off is the safer shipped default (tames behave like they would without the
            // mod). Flip it on for pens that should keep breeding while the owner is away.
            false,
            Enforced(
                "Off: tamed creatures in a loaded base pause while nobody is near, as they " +
                "would without a chunk loader, and load normally when a player arrives. On: " +
                "the server runs them, so pens keep breeding with nobody there. Risks: " +
                "unattended pens can grow past their limits, and tame mods' feeding and " +
                "breeding code runs on the server. See the README."));

        // 3 - Empty server
        EmptyServerMinutes = config.Bind("3 - Empty server",
            "Empty-server window in minutes", 60,
            Enforced(
                "After the last player logs off, the world clock keeps running for up to " +
                "this many real minutes while at least one observer is on, so loaded bases " +
                "finish their work. 0 turns it off; at most 240 (4 hours).",
                new AcceptableValueRange<int>(0, 240)));

        // 4 - Phantom spawner
        PhantomCreatureSpawners = config.Bind("4 - Phantom spawner",
            "Creature spawners", "Spawner_imp_respawn",
            Enforced(
                "Comma-separated prefab names of the creature spawners a Phantom Spawner " +
                "keeps running. Spawner_imp_respawn is the surtling spawner. Every spawner " +
                "name in your game, including other mods', is listed in " +
                "galraren.MidaVia.spawners.txt next to this file (written when the " +
                "game starts). Anything added here runs its monsters on the server while " +
                "nobody is near, and they can attack the base."));
        // The creature-spawner list bound just above is parsed by
        // PhantomContext.CreatureSpawnerAllowed only when its text differs from the last parse.
        // The text is split on commas, empty pieces are dropped and each name is trimmed, so "A, ,
        // B" gives A and B; a null value counts as empty. Names are matched exactly against the
        // spawner's prefab name.
        PhantomSpawnAreas = config.Bind("4 - Phantom spawner",
            "Spawner areas", false,
            Enforced(
                "Also keep spawner areas running, anywhere in a loaded zone: the kind of " +
                "spawner that keeps a group of creatures topped up around itself, such as " +
                "greydwarf nests and bone piles, including other mods' ones. They can't be " +
                "chosen one by one; this turns them all on or off. Their monsters run on " +
                "the server while nobody is near and can attack the base."));

        // 5 - Despawn protection
        DespawnProtection = config.Bind("5 - Despawn protection",
            "Despawn protection", true,
            Enforced(
                "In loaded zones, items on the ground near a production station or an " +
                "active Phantom Spawner don't vanish after an hour, so offline output waits " +
                "for you."));

        // 6 - Map
        ShowOnMap = config.Bind("6 - Map (personal)",
            "Show observers on the map", false,
            new ConfigDescription(
                "Admins only: shows every chunk observer in the world on your map, lit " +
                "when it's on. Personal."));

        // 7 - Logging
        Detail = config.Bind("7 - Logging",
            "Log detail", LogDetail.Info,
            Enforced(
                "How much the server logs. Info: switches, loaded-zone changes, a summary " +
                "every 5 minutes and warnings; a handful of lines a minute at most. " +
                "Debug: adds the diagnostic checks: a tame watch (each tame that moves 10 m " +
                "or more, jumps, or changes who runs it), owner changes grouped, players " +
                "coming and going, ships' buoyancy, plants overdue to regrow, station " +
                "capacities at start and a heartbeat with each summary. Trace: adds a line " +
                "per object loaded or taken, for chasing a bug; thousands of lines when " +
                "players come and go, so don't leave it on."));
        DailyFile = config.Bind("7 - Logging",
            "Write a daily log file", false,
            Enforced(
                "Also write this mod's log lines to BepInEx/MidaViaLogs, one file " +
                "per day."));
        // The range runs from 1 to 365, so zero days can't be set.
        DaysToKeep = config.Bind("7 - Logging",
            "Days of daily files to keep", 14,
            Enforced(
                "Older daily files are deleted.",
                new AcceptableValueRange<int>(1, 365)));

        // 8 - Unattended bases
        PauseRadiation = config.Bind("8 - Unattended bases",
            "Pause Eitr radiation while nobody is near", true,
            Enforced(
                "On: dropped Refined Eitr and running eitr refineries in loaded zones stop " +
                "firing their radiation bolts (30 lightning + 30 poison, in random " +
                "directions) while no player is near, as if the zone were unloaded. A " +
                "player arriving brings back the vanilla sparks and damage. Off: they keep " +
                "firing with nobody there, and a pile of dropped Eitr can wreck a base."));

        // 9 - Known error suppression
        SuppressUnreadableNavMesh = config.Bind("9 - Known error suppression (personal)",
            "Vanilla default model collider no read access", false,
            new ConfigDescription(
                "Personal: this machine's log only. On: stops the repeated " +
                "\"RuntimeNavMeshBuilder: Source mesh default is skipped because it does " +
                "not allow read access\" lines. They come from vanilla models (cart " +
                "wheels, ship hulls, logs) the navmesh can't read; this leaves them out " +
                "before the build instead of after, so creatures path exactly as before."));
    }
}
