/*
 * Binds the mod's settings with BepInEx, starts Synth, applies the Harmony patches from Droid,
 * Hush and Noise, then creates one hidden, persistent GameObject that carries a Director. Every
 * frame the Director calls the Tick of each part in a fixed order, each inside its own try/catch,
 * so a part that throws loses only its own turn while the rest still run. The settings are held in
 * static fields that stay null until Awake has bound them. Note writes a line only while LogEvents
 * is on.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace GallaZo
{
    [BepInPlugin(Guid, "GallaZo", Version)]
    [BepInDependency("WesleysEnemies", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "cam.gallazo";
        public const string Version = "1.2.0";

        /// <summary>
        /// Assigned first in Awake, because Director.Run and Note both use it and would throw on
        /// null otherwise.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Limited to the range 0 to 2 by its AcceptableValueRange. The default of 1 is the middle
        /// of that range.
        /// </summary>
        internal static ConfigEntry<float> Intensity;

        internal static ConfigEntry<bool> TensionOn;
        internal static ConfigEntry<float> TensionVolume;
        /// <summary>
        /// Kept as one raw comma-separated string. It is not split or checked here.
        /// </summary>
        internal static ConfigEntry<string> SilentFor;

        internal static ConfigEntry<bool> PlaceOn;
        internal static ConfigEntry<float> PlaceVolume;

        internal static ConfigEntry<bool> PhantomSounds;
        internal static ConfigEntry<bool> PhantomFigures;
        internal static ConfigEntry<bool> LightFlicker;
        internal static ConfigEntry<bool> ScreenPulse;
        internal static ConfigEntry<bool> PassiveDroid;

        internal static ConfigEntry<bool> LogEvents;

        private void Awake()
        {
            Log = Logger;

            Intensity = Config.Bind("General", "Intensity", 1f,
                new ConfigDescription(
                    "How often and how strongly everything in this mod happens. 0 turns it all off.",
                    new AcceptableValueRange<float>(0f, 2f)));

            TensionOn = Config.Bind("Tension", "Enabled", true,
                "Quiet low sounds, each one the answer to something that just happened: " +
                "spotting a monster, it closing in, losing sight of it, a teammate dying, " +
                "seeing a dead teammate's head, or a long silence broken when you stray, " +
                "enter a new room, pick up loot or stand still (sometimes a sound that " +
                "builds and then stops dead). The Loom's drone while it hunts you, a " +
                "heartbeat after running from a monster until out of breath, a broken " +
                "music-box tune and a low note when you are the last one alive, and now " +
                "and then a faint tick behind you when you spin round. Crouching while a " +
                "monster walks past in sight makes everything go quiet until it has gone. " +
                "Never for a monster behind a wall or behind you, and never two at once.");
            TensionVolume = Config.Bind("Tension", "Volume", 0.6f,
                new ConfigDescription("Loudness of the tension layer. It also follows the game's music volume.",
                    new AcceptableValueRange<float>(0f, 1f)));
            SilentFor = Config.Bind("Tension", "SilentFor", "Mimic,Whispral",
                "Monsters that never set off the tension sounds or screen effects, by name, " +
                "separated by commas. Meant for the ones that pass for a teammate.");

            PlaceOn = Config.Bind("Place", "Enabled", true,
                "Quiet sounds of the map itself, picked by what it is built from, only into " +
                "silence: a wind gust when you step outside, a creak, groan or drip when you " +
                "enter a new room, a deep settling when you stand still. Nothing to do with monsters.");
            PlaceVolume = Config.Bind("Place", "Volume", 0.5f,
                new ConfigDescription("Loudness of the place sounds. They also follow the game's sound effects volume.",
                    new AcceptableValueRange<float>(0f, 1f)));

            PhantomSounds = Config.Bind("Phantoms", "Sounds", true,
                "After a long silence, when you stray, enter a new room, pick up loot or " +
                "stand still: sometimes a sound with nothing behind it (one of the level's " +
                "monsters, a door, something bumped in the next room). Also, sometimes, " +
                "something far off answers when you drop or break something loud.");
            PhantomFigures = Config.Bind("Phantoms", "Figures", true,
                "At those same moments: sometimes the shape of one of the level's monsters " +
                "stands in the distance, and is gone when watched.");
            LightFlicker = Config.Bind("Lights", "Flicker", true,
                "Lamps flicker near a monster you can see, dip and come back while the Loom " +
                "hunts you (slowly, never fast), and sometimes when a long silence is broken.");
            ScreenPulse = Config.Bind("Screen", "Pulse", true,
                "With a monster in sight and close, the picture changes a little: less " +
                "colour, a slow breathing, or more grain. A different one each time.");
            PassiveDroid = Config.Bind("Lost Droid", "Passive", true,
                "Host only. With Wesley's Enemies installed, the Lost Droid follows and " +
                "talks, and only turns into its armed form once the level's last " +
                "extraction point is opened, or as soon as someone hurts it.");

            LogEvents = Config.Bind("Debug", "LogEvents", true,
                "Write one line to the BepInEx log for each thing this mod does.");

            // Called before the patches are applied and before the Director exists, so it always
            // comes before the first Tick.
            Synth.Begin();

            // The patch owner id is the plugin Guid, so these patches can be told apart from other
            // mods' patches on the same methods.
            var harmony = new Harmony(Guid);
            Droid.Apply(harmony);
            Hush.Apply(harmony);
            Noise.Apply(harmony);

            // Hidden, so it does not show up in a scene dump as a stray object.
            var host = new GameObject("GallaZo");
            // HideAndDontSave keeps the object out of scene saves. DontDestroyOnLoad then keeps it
            // alive across level loads, so the Director is created only once per run.
            host.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(host);
            // Added last, after every ConfigEntry has been bound and every patch applied, so the
            // Director's first Update never sees an unbound setting.
            host.AddComponent<Director>();

            Log.LogInfo("GallaZo " + Version + " loaded.");
        }

        internal static void Note(string what)
        {
            // LogEvents defaults to true, so every event is logged until a user turns it off.
            if (LogEvents.Value) Log.LogInfo(what);
        }
    }

    internal class Director : MonoBehaviour
    {
        /// <summary>
        /// Unscaled time before which further failures go unreported. It starts at 0, so the first
        /// failure is always logged. It is shared by all parts, so one part's failure also silences
        /// another part's report for the next ten seconds.
        /// </summary>
        float quietUntil;

        /// <summary>
        /// The parts run in this order every frame. A part that throws simply ends its own turn,
        /// and the next part still runs.
        /// </summary>
        void Update()
        {
            Run(Dread.Tick, "dread");
            Run(Score.Tick, "tension sound");
            Run(Hush.Tick, "hush");
            Run(Loom.Tick, "loom");
            Run(Phantoms.Tick, "phantoms");
            Run(Lights.Tick, "lights");
            Run(ScreenFx.Tick, "screen");
        }

        // An exception in one part of a mod should not switch the rest off, and
        // should not fill the log: it is reported at most once every ten seconds.
        void Run(Action part, string name)
        {
            try { part(); }
            catch (Exception e)
            {
                // Worked example: a failure at 12 s is logged and sets quietUntil to 22. Another
                // failure at 15 s is dropped. One at 22.5 s is logged again. Unscaled time keeps
                // the window moving even while timeScale is 0.
                if (Time.unscaledTime < quietUntil) return;
                quietUntil = Time.unscaledTime + 10f;
                // The exception's ToString includes its type, message and stack trace, and is
                // prefixed with the part's name.
                Plugin.Log.LogWarning(name + " failed: " + e);
            }
        }
    }
}
