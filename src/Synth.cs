/*
 * Generates sounds as mono float sample arrays at 32000 Hz, and Clip turns an array into a Unity
 * AudioClip. Callers queue a kind name with Want. One background thread, started by Begin, takes
 * names off the wanted list, renders each through Make and files the result in ready, stamped with
 * the current Place's id. Take later removes a stored gesture whose kind and place match, and
 * SetPlace empties both lists together. The heartbeat is computed on the worker before its loop,
 * but Ready builds its clip on whichever thread calls it.
 */
namespace GallaZo;

using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Random = System.Random;

/*
 * Sounds made from numbers. Nothing here is ever taken from the game's own recordings.
 * A worker makes each sound ahead of time, keeps it waiting in a list, and it is read
 * back when the right moment comes.
 */
internal static class Synth
{
    /// <summary>
    /// Sample rate in Hz for every buffer, filter coefficient and clip here. Lengths in seconds
    /// turn into samples as seconds * Rate, so Buffer(0.6) holds 19200 samples.
    /// </summary>
    internal const int Rate = 32000;
    /// <summary>
    /// Stays null until Ready builds it from beatData. Once it is set, Ready returns true at once.
    /// </summary>
    internal static AudioClip Beat;
    /// <summary>
    /// The most finished gestures kept at once. Adding a 25th drops the one at index 0, which is
    /// the oldest.
    /// </summary>
    private const int MaxReady = 24;
    /// <summary>
    /// The room whose id is stamped on new gestures and checked by Take. SetPlace replaces it under
    /// the ready lock, and the worker reads it under the same lock.
    /// </summary>
    private static volatile Place place = new Place();
    /// <summary>
    /// Finished gestures in the order they were made. The list is also the lock object that guards
    /// place, wanted and ready.
    /// </summary>
    private static readonly List<Gesture> ready = new List<Gesture>();
    /// <summary>
    /// Requested kinds, served first-in first-out from index 0. Duplicates are kept, and each entry
    /// produces its own render.
    /// </summary>
    private static readonly List<string> wanted = new List<string>();
    /// <summary>
    /// Want sets this so a waiting worker wakes before its 500 ms timeout. Because it auto-resets,
    /// one Set releases one wait.
    /// </summary>
    private static readonly AutoResetEvent wake = new AutoResetEvent(false);

    /// <summary>
    /// Each name has a matching case in Make's switch. Any other string falls to Make's default
    /// bowed note.
    /// </summary>
    internal static readonly string[] Kinds =
    {
        "bowed", "bowed-low", "tape-bowed", "bowed-pair", "bowed-fall",
        "contrabass", "tremolo", "bend", "pulse", "loom", "loom-end", "swell",
        "rumble", "far-thuds", "groan", "glass", "music-box-tune", "music-box-died",
        "wind", "creak", "drip", "deep", "ticks", "build", "tick", "alone",
    };

    /// <summary>
    /// A smoothed random value in [-1, 1], advanced once per sample by Next. Now and then it picks
    /// a new random target and eases toward it, which gives slow, irregular wobble for pitch, gusts
    /// and click rates.
    /// </summary>
    private sealed class Wander
    {
        private readonly Random r;
        private readonly double every;
        private readonly double rate;
        private double value;
        private double target;
        private int left;

        /// <summary>
        /// With rate = 3 / (seconds * Rate), about 95% of the gap to the target closes over one
        /// span of `seconds`, since (1 - 3/N)^N is about e^-3. For seconds 0.3 the step is 3 /
        /// 9600, about 0.0003 per sample.
        /// </summary>
        internal Wander(Random r, double seconds) { this.r = r; every = seconds; rate = 3 / (seconds * Rate); }

        internal double Next()
        {
            // left starts at 0, so the first call picks a target at once. Each hold lasts 0.5 to
            // 1.5 times `every`, which for 0.3 s is 4800 to 14400 samples.
            if (--left <= 0) { left = (int)(every * Rate * (0.5 + r.NextDouble())); target = r.NextDouble() * 2 - 1; }
            value += (target - value) * rate;
            return value;
        }
    }

    // A background worker makes sounds ahead of time and keeps a stock of them,
    // so that when one is needed it is only read back, never made. It notices
    // right away when a new room is chosen. (ready guards place and ready together.)
    internal static void Begin()
    {
        // The background flag stops this thread from keeping the process alive. Each call to Begin
        // starts its own thread.
        var worker = new Thread(Work) { IsBackground = true, Priority = ThreadPriority.BelowNormal };
        worker.Start();
    }

    /// <summary>
    /// The room, the queued requests and the stock change together under one lock. A render already
    /// under way for the old room is thrown away by the worker's reference check once it finishes.
    /// </summary>
    internal static void SetPlace(Place next)
    {
        lock (ready)
        {
            place = next;
            ready.Clear();
            wanted.Clear();
        }
    }

    /// <summary>
    /// A null kind is ignored. The signal is sent after the lock is released.
    /// </summary>
    internal static void Want(string kind)
    {
        if (kind == null) return;
        lock (ready) wanted.Add(kind);
        wake.Set();
    }

    /// <summary>
    /// Checks the kind only, so stored gestures stamped with any place count here, unlike in Take.
    /// A sound the worker is rendering right now is in neither list, so it reports false.
    /// </summary>
    internal static bool Pending(string kind)
    {
        lock (ready)
        {
            if (wanted.Contains(kind)) return true;
            foreach (var g in ready) if (g.kind == kind) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns true once the clip exists, and false while the worker has not finished the data. If
    /// MakeBeat threw, computed never becomes true, so this keeps returning false.
    /// </summary>
    internal static bool Ready()
    {
        if (Beat != null) return true;
        if (!computed) return false;
        Beat = Clip("sytevel heartbeat", beatData);  // the clip is only built on the main thread
        // The raw samples are dropped after the clip is built. After that Beat is non-null, so
        // this point is not reached again.
        beatData = null;
        return true;
    }

    /// <summary>
    /// Written once by the worker before computed is set.
    /// </summary>
    private static float[] beatData;
    /// <summary>
    /// computed is set after beatData is written, and Ready reads it before touching the data.
    /// </summary>
    private static volatile bool computed;

    // The next ready-made sound of a kind for this room, or null. A sound finished for an
    // old room is never played now.
    internal static Gesture Take(string kind)
    {
        // The scan runs in insertion order, so the oldest match is returned first. Entries whose
        // place id differs from the current room's are passed over and left where they are.
        lock (ready)
        {
            for (var i = 0; i < ready.Count; i++)
            {
                if (ready[i].kind != kind || ready[i].place != place.id) continue;
                var g = ready[i];
                ready.RemoveAt(i);
                return g;
            }
        }
        return null;
    }

    /// <summary>
    /// Makes the heartbeat first, then serves requests one at a time. The loop ends for good after
    /// 20 failed renders in total, because a success does not reset the count.
    /// </summary>
    private static void Work()
    {
        // One generator belongs to this thread and is passed through every generator call, so all
        // the randomness in a render comes from it.
        var r = new Random();
        try { beatData = MakeBeat(); computed = true; }
        catch (Exception e) { Plugin.Log.LogWarning("Heartbeat sound could not be made: " + e.Message); }
        // Never reset. After the 20th exception the thread exits, and later Want calls are no
        // longer served.
        var failures = 0;
        while (failures < 20)
        {
            string wantedKind = null;
            Place current;
            lock (ready)
            {
                // The room is captured together with the request, so the whole render uses one
                // Place even if SetPlace runs meanwhile.
                current = place;
                if (wanted.Count > 0) { wantedKind = wanted[0]; wanted.RemoveAt(0); }
            }
            // With nothing queued, the thread waits up to 500 ms, or until Want signals, and then
            // checks again.
            if (wantedKind == null) { wake.WaitOne(500); continue; }
            try
            {
                // Rendering runs outside the lock, so Want, Pending, Take and SetPlace are not
                // held up during long renders.
                var made = Make(wantedKind, r, current);
                lock (ready)
                {
                    // The check compares Place references, not ids. The continue leaves the lock
                    // and moves on to the next request.
                    if (current != place) continue;   // made for a room that is gone
                    ready.Add(made);
                    // The cap is applied right after the add, so the list never holds more than
                    // MaxReady.
                    if (ready.Count > MaxReady) ready.RemoveAt(0);
                }
            }
            catch (Exception e)
            {
                // The failed kind was already removed from wanted, so it is not tried again.
                failures++;
                Plugin.Log.LogWarning("A " + wantedKind + " sound could not be made: " + e.Message);
            }
        }
    }

    // Run-time clips are marked so that a scene change does not destroy them.
    internal static AudioClip Clip(string name, float[] data)
    {
        // Creates a mono, non-streamed clip of data.Length samples at Rate, so it lasts
        // data.Length / 32000 seconds.
        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        // A clip flagged this way stays until it is destroyed explicitly.
        clip.hideFlags = HideFlags.HideAndDontSave;
        return clip;
    }

    /// <summary>
    /// Each kind picks a generator and three settings: room is the echo's wet level (0 skips the
    /// echo), peak is the final amplitude passed to Done, and loop makes the clip repeat without a
    /// seam.
    /// </summary>
    internal static Gesture Make(string kind, Random r, Place p)
    {
        float[] data;
        double room;
        float peak;
        var loop = false;
        double tail = -1;   // > 0 gives the echo more time, for a sound that rings on

        switch (kind)
        {
            case "bowed":
                data = OldBow(r, 110, 260, 4, 8, 0.8); room = 0; peak = 0.21f; break;
            case "bowed-low":
                data = OldBow(r, 55, 110, 6, 11, 0.5); room = 0.12; peak = 0.24f; break;
            case "tape-bowed":
                data = TapeBowed(r, p); room = 0; peak = 0.14f; break;
            case "bowed-pair":
                data = BowedPair(r, p); room = 0.10; peak = 0.22f; break;
            case "bowed-fall":
                data = BowedFall(r, p); room = 0.15; peak = 0.23f; break;
            case "contrabass":
                // Each of the three variants has an equal chance.
                data = r.Next(3) switch
                {
                    0 => BuzzBass(r, p),
                    1 => Dark(Speed(Contrabass(r, p), 0.85), 700),
                    _ => Worn(BuzzBass(r, p), r),
                };
                room = 0.30; peak = 0.22f; break;
            case "tremolo":
                data = BuzzTremolo(r, p);
                room = 0.30; peak = 0.40f; break;
            case "bend":
                // Half the time this is a 9 to 14 s falling pair. Otherwise Bend is slowed to 0.85
                // speed, about 2.8 semitones lower and 18% longer, then run through Tape with
                // stronger wow than Worn uses.
                data = r.NextDouble() < 0.5 ? FallingPair(r, p, R(r, 9, 14)) : Tape(Speed(Bend(r, p), 0.85), r, 0.008, 0.45, 0.002, 6);
                room = 0.40; peak = 0.28f; break;
            case "pulse":
                data = Pulse(r, p); room = 0.25; peak = 0.45f; break;
            case "loom":
                // The 18 s drone comes out 16 s long after Loop folds 2 s over its start.
                data = SwellDrone(r, p); room = 0; peak = 0.50f; loop = true; break;
            case "loom-end":
                data = FallingPair(r, p, R(r, 4, 6)); room = 0; peak = 0.21f; break;
            case "swell":
                data = Swell(r, p); room = 0.20; peak = 0.31f; break;
            case "rumble":
                // Speed 0.6 makes the short rumble about 1.67 times longer and lower, then a 90 Hz
                // lowpass darkens it.
                data = Dark(Speed(Rumble(r, false), 0.6), 90); room = 0.15; peak = 0.88f; break;
            case "far-thuds":
                data = FarThuds(r); room = 0.60; peak = 0.38f; tail = 0.85; break;
            case "groan":
                data = r.Next(3) switch
                {
                    0 => BuzzGroan(r),
                    1 => Worn(BuzzGroan(r), r),
                    _ => PairGroan(r),
                };
                room = 0.30; peak = 0.21f; break;
            case "glass":
                // Variant 2 is LowGlass and gets a little more echo than the two slowed-glass
                // variants.
                int glassKind = r.Next(3);
                data = DeadGlass(r, glassKind);
                room = glassKind == 2 ? 0.40 : 0.35; peak = 0.26f; break;
            case "music-box-tune":
                // Entries are semitones above the root four octaves up, and negative entries are
                // rests that MusicBox skips. A true flag in the second array gives that note a
                // detuned second voice.
                data = MusicBox(r, p, new[] { 12, 10, 7, 8, 7, 3, -1, 5, 0 },
                    new[] { false, false, false, true, false, false, false, true, false }, 0.525);
                room = 0.35; peak = 0.29f; break;
            case "music-box-died":
                data = MusicBoxDied(r, p);
                room = 0.35; peak = 0.29f; break;
            case "wind":
                data = Wind(r, p); room = 0; peak = 0.24f; break;
            case "creak":
                data = Creak(r); room = 0.30; peak = 0.23f; break;
            case "drip":
                data = Drip(r); room = 0.55; peak = 0.37f; break;
            case "deep":
                int deepKind = r.Next(3);
                data = Deep(r, p, deepKind);
                room = deepKind == 2 ? 0.60 : 0.25; peak = 0.50f;
                // Only the single-thud variant gets the fixed 0.85 echo size; the others use the
                // room's own size.
                if (deepKind == 2) tail = 0.85; break;
            case "ticks":
                data = Ticks(r); room = 0.30; peak = 0.73f; break;
            case "build":
                data = Build(r, p); room = 0; peak = 0.59f; break;
            case "tick":
                data = Tick(r); room = 0.30; peak = 0.30f; break;
            case "alone":
                data = Alone(r, p); room = 0; peak = 0.45f; loop = true; break;
            default:
                data = OldBow(r, 110, 260, 4, 8, 0.8); room = 0; peak = 0.28f; break;
        }

        // The echo size is chosen in order: an explicit tail, then at least 0.65 for drips, else
        // the room's size. With p.room 0.3, a drip uses 0.65. Room also lengthens the array by 0.5
        // + 2.5 * size seconds.
        if (room > 0) data = Room(data, tail > 0 ? tail : kind == "drip" ? Math.Max(0.65, p.room) : p.room, room);
        // The clip loses 2 s here, so the 24 s "alone" drone comes out 22 s long.
        if (loop) data = Loop(data, 2 * Rate);  // two seconds folded over the start

        // Done fades the edges only when the clip does not loop, since a fade at the loop point
        // would dip on every repeat.
        return new Gesture
        {
            data = Done(data, peak, !loop),
            kind = kind, place = p.id, loop = loop,
        };
    }

    // A slow low bowed phrase in the room's key, sinking a little and swelling one to three times.
    private static float[] Contrabass(Random r, Place p)
    {
        // 12 to 28 seconds long, at the room's root or one octave above it.
        var sec = R(r, 12, 28);
        var data = Buffer(sec);
        var hz = Note(p, r.Next(0, 2), 0);
        // Up to 0.15 semitone of fall, spread over the note as sink^x so the full drop is reached
        // at the end.
        var sink = Math.Pow(2, -R(r, 0.0, 0.15) / 12);
        // One to three swells. The squared sine term drops the level to half between swells.
        var swells = r.Next(1, 4);
        var attack = R(r, 0.2, 0.4);
        var release = R(r, 0.25, 0.45);
        // Bow is called with tilt 1.0 to 1.3, grit 0.45 to 0.75, grit tuned between 900 and 1600
        // Hz, and pitch shake 0.004.
        Bow(data, 0, data.Length, x => hz * Math.Pow(sink, x),
            x => Env(x, attack, release) * (0.5 + 0.5 * Sq(Math.Sin(Math.PI * swells * x))),
            R(r, 1.0, 1.3), R(r, 0.45, 0.75), 1.0, r, R(r, 900, 1600), 0.004);
        // Blends 40% of the signal through the three body resonances.
        Body(data, r, 0.4);
        return data;
    }

    private static float[] Bend(Random r, Place p)
    {
        var data = Buffer(R(r, 8, 18));
        var hz = Note(p, 3, Pick(r, 0, 1, 3));
        var fall = R(r, 7, 14);
        // The fall grows as x^1.8, so the pitch holds at first and drops late. With fall 10,
        // halfway through it is about 2.9 semitones down.
        Func<double, double> pitch = x => Math.Pow(2, -fall * Math.Pow(x, 1.8) / 12);
        var tilt = R(r, 1.1, 1.3);
        var grit = R(r, 0.25, 0.4);
        Bow(data, 0, data.Length, x => hz * pitch(x), x => Env(x, 0.15, 0.5), tilt, grit, 1.0, r);
        if (r.NextDouble() < 0.5)
        {
            // A second line one semitone higher follows the same fall. It is quieter and has a
            // slower attack.
            var second = hz * Math.Pow(2, 1.0 / 12);
            Bow(data, 0, data.Length, x => second * pitch(x), x => Env(x, 0.3, 0.5), tilt, grit, 0.6, r);
        }
        Body(data, r, 0.3);
        return data;
    }

    // A bowed note, sometimes with a clashing second one, made with the plain buzz.
    private static float[] OldBow(Random r, double low, double high, double minSeconds, double maxSeconds, double twoChance)
    {
        var data = Buffer(R(r, minSeconds, maxSeconds));
        var n = data.Length;
        var hz = R(r, low, high);
        // Glides 0.3 to 1 semitone up over the whole note; 30% of the time the ratio is flipped so
        // it glides down.
        var glide = Math.Pow(2, R(r, 0.3, 1.0) / 12);
        if (r.NextDouble() < 0.30) glide = 1 / glide;
        var count = r.NextDouble() < twoChance ? 2 : 1;
        // The second line sits a semitone above (60%) or a tritone above (40%).
        var clash = Math.Pow(2, (r.NextDouble() < 0.6 ? 1 : 6) / 12.0);
        var vib = R(r, 4.5, 6.2);
        var depth = R(r, 0.003, 0.01);
        var attack = R(r, 0.35, 0.6);
        var release = R(r, 0.2, 0.4);
        var seconds = n / (double)Rate;
        for (var part = 0; part < count; part++)
        {
            var from = part == 0 ? hz : hz * clash;
            // Vibrato depth grows from 0 at the start to `depth` at the end. Multiplying x by
            // seconds turns the fraction of the length into seconds, so vib is in Hz.
            Buzz(data, x => from * Math.Pow(glide, x) * (1 + depth * x * Math.Sin(2 * Math.PI * vib * x * seconds)),
                x => Env(x, attack, release), part == 0 ? 1.0 : 0.7, 1800, r);
        }
        return data;
    }

    // A soft sawtooth of six harmonics through a two-pole lowpass. It adds to whatever
    // 'd' already holds and never clears it.
    private static void Buzz(float[] d, Func<double, double> hz, Func<double, double> level,
                             double gain, double cutoff, Random r)
    {
        var n = d.Length;
        // One-pole coefficient a = 1 - e^(-2π fc / Rate), applied twice in cascade. At 1800 Hz, a
        // is about 0.30.
        var a = 1 - Math.Exp(-2 * Math.PI * cutoff / Rate);
        var phase = R(r, 0, 6.28);
        double l1 = 0, l2 = 0;
        for (var i = 0; i < n; i++)
        {
            var x = i / (double)n;
            // The phase is accumulated, so a pitch that changes over time has no jumps. hz and
            // level are each called exactly once per sample, in order, which matters for closures
            // that advance a Wander.
            phase += 2 * Math.PI * hz(x) / Rate;
            double saw = 0;
            // A six-term Fourier series for a sawtooth, which keeps its harmonics few and soft.
            for (var k = 1; k <= 6; k++) saw += Math.Sin(k * phase) / k;
            l1 += a * (saw - l1);
            l2 += a * (l1 - l2);
            d[i] += (float)(l2 * level(x) * gain);
        }
    }

    // A bowed line with a second one joining a little higher: the "two bows" sound, on worn tape.
    private static float[] TapeBowed(Random r, Place p)
    {
        // BuzzBowed with its clashing second line, pitch shake of 0.4 to 0.8% and a 2200 Hz
        // cutoff, then passed once through Worn.
        var data = BuzzBowed(r, Note(p, 2, Pick(r, 0, 1, 3)), R(r, 5.5, 8.0), true, R(r, 0.004, 0.008), 2200);
        return Worn(data, r);
    }

    // Two bowed lines slightly apart in pitch.
    private static float[] BowedPair(Random r, Place p)
    {
        var sec = R(r, 6.5, 10.0); var root = Note(p, 2, Pick(r, 0, 0, 3));
        // A ratio of 1.009 to 1.015 is about 0.16 to 0.26 semitone, so the two lines beat slowly
        // against each other.
        var apart = R(r, 1.009, 1.015); var vib = R(r, 4.6, 5.8);
        var data = Buffer(sec);
        Pair(data, x => root * (1 + 0.008 * x * Math.Sin(2 * Math.PI * vib * x * sec)),
            x => apart, x => Env(x, 0.45, 0.3), 1700, r);
        return data;
    }

    // Two bowed lines a semitone apart, gliding down together in the second half.
    private static float[] BowedFall(Random r, Place p)
    {
        var sec = R(r, 6.5, 9.5); var root = Note(p, 2, Pick(r, 0, 3));
        var vib = R(r, 4.5, 6.0); var fall = R(r, 5.0, 9.0);
        var data = Buffer(sec);
        // The pitch holds until x = 0.45. After that the squared term ramps from 0 to 1 over the
        // remaining 0.55, for a total fall of 5 to 9 semitones.
        Func<double, double> hz = x => root * Math.Pow(2, -fall * Sq(Math.Max(0, x - 0.45) / 0.55) / 12) *
                                             (1 + 0.008 * x * Math.Sin(2 * Math.PI * vib * x * sec));
        Buzz(data, hz, x => Env(x, 0.4, 0.35), 1.0, 1800, r);
        // The second line is a semitone higher and follows the same glide, coming in later and
        // softer.
        Buzz(data, x => hz(x) * Math.Pow(2, 1.0 / 12), x => Env(x, 0.6, 0.35), 0.6, 1800, r);
        return r.NextDouble() < 0.5 ? Worn(data, r) : data;
    }

    // A long low bowed note, almost a drone, swelling one to three times.
    private static float[] BuzzBass(Random r, Place p)
    {
        var sec = R(r, 12, 20); var hz = Note(p, 1, 0);
        var data = Buffer(sec);
        var swells = r.Next(1, 4);
        // The pitch wavers by ±0.3% with a 7 second period, because x * sec is the time in
        // seconds.
        Buzz(data, x => hz * (1 + 0.003 * Math.Sin(2 * Math.PI * x * sec / 7)),
            x => Env(x, 0.25, 0.35) * (0.5 + 0.5 * Sq(Math.Sin(Math.PI * swells * x))), 1.0, 900, r);
        // Levels the result to its peak and saturates it through tanh at drive 1.5.
        return Warm(data, 1.5);
    }

    // Bowed notes beating faster and faster while they grow louder, then stopping dead.
    private static float[] BuzzTremolo(Random r, Place p)
    {
        var sec = R(r, 3.5, 6.0); var hz = Note(p, 2, Pick(r, 0, 1));
        var from = R(r, 8, 10); var to = R(r, 11, 14);
        var data = Buffer(sec);
        // Tremolo whose rate climbs from `from` to `to` Hz. The phase is the integral of from +
        // (to - from)x over time. Raising the gate to the 0.6 power narrows its silent gaps, and
        // Grow makes the level swell late.
        Func<double, double> gate = x => Grow(x) *
            Math.Pow(0.5 + 0.5 * Math.Sin(2 * Math.PI * sec * (from * x + (to - from) * x * x / 2)), 0.6);
        Buzz(data, x => hz, gate, 1.0, 1800, r);
        Buzz(data, x => hz * Math.Pow(2, 1.0 / 12), gate, 0.6, 1800, r);
        // The last 60 ms fade to zero, so the sound stops abruptly without a click.
        return StopDead(r.NextDouble() < 0.5 ? Worn(data, r) : data);
    }

    // Two bows a little apart easing downward.
    private static float[] FallingPair(Random r, Place p, double seconds)
    {
        var data = Buffer(seconds); var hz = Note(p, 2, Pick(r, 0, 1, 3));
        var fall = R(r, 7, 12);
        // The two lines are 1.5% apart, about a quarter semitone, and fall together along the
        // x^1.8 curve.
        Pair(data, x => hz * Math.Pow(2, -fall * Math.Pow(x, 1.8) / 12), x => 1.015,
            x => Env(x, 0.15, 0.5), 1500, r);
        return data;
    }

    // Dark repeated low double-pulses, getting faster and faster, like a heart, over a low bowed note.
    private static float[] Pulse(Random r, Place p)
    {
        var beats = r.Next(6, 10);
        var gap = R(r, 0.9, 1.2);
        var t = 0.1;
        var hits = new List<double>();
        // Beats start at 0.1 s, and each gap shrinks 10% but never below 0.4 s. With a first gap
        // of 1.0, the hits fall at 0.1, 1.1, 2.0 and 2.81 s.
        for (var i = 0; i < beats; i++) { hits.Add(t); t += gap; gap = Math.Max(0.4, gap * 0.9); }
        var length = t + 0.8;
        var data = Buffer(length);
        // Each beat is the same two-thump pair as MakeBeat, 0.16 s apart.
        foreach (var h in hits) { Thump(data, h, 75, 45, 0.07, 1.0); Thump(data, h + 0.16, 90, 55, 0.05, 0.7); }
        var bow = Buffer(length);
        var hz = Note(p, 2, 0);
        Buzz(bow, x => hz, x => Env(x, 0.5, 0.2), 1.0, 900, r);
        // Each layer is normalized on its own, so the 0.25 mix ratio holds whatever their raw
        // levels.
        Even(data); Even(bow);
        var mix = Buffer(length);
        for (var i = 0; i < mix.Length; i++) mix[i] = data[i] + 0.25f * bow[i];
        return mix;
    }

    // A drifting rumble with two thuds struck in.
    private static float[] FarThuds(Random r)
    {
        var rumble = Rumble(r, false);
        Even(rumble);
        // The thud buffer is sized from the rumble's length, so the two arrays line up sample for
        // sample in the mix.
        var sec = rumble.Length / (double)Rate;
        var hits = Buffer(sec);
        // The two thuds land at 25 to 40% and 55 to 70% of the length.
        Thump(hits, sec * R(r, 0.25, 0.4), 60, 35, 0.12, 1.0);
        Thump(hits, sec * R(r, 0.55, 0.7), 55, 32, 0.14, 0.8);
        Even(hits);
        var mix = Buffer(sec);
        for (var i = 0; i < mix.Length; i++) mix[i] = 0.7f * rumble[i] + 0.8f * hits[i];
        return mix;
    }

    // Three deep sounds:
    // - 0: a far rumble, slowed and darkened.
    // - 1: a held low note over the far rumble.
    // - 2: a single thud inside the far rumble.
    private static float[] Deep(Random r, Place p, int how)
    {
        // Variant 0 returns here. Both other variants are built over a far rumble.
        if (how == 0) return Dark(Speed(Rumble(r, true), 0.75), 50);
        var noise = Rumble(r, true);
        Even(noise);
        var body = new float[noise.Length];
        if (how == 1)
        {
            // Note(p, 1, 0) is twice the root, so the 0.5 ratio sounds the root itself, and 1.01
            // detunes against the main tone.
            Sines(body, x => Note(p, 1, 0), new[] { 1.0, 1.01, 0.5 }, new[] { 0.5, 0.45, 0.4 },
                x => Env(x, 0.45, 0.45), r);
        }
        else
        {
            Thump(body, body.Length / (double)Rate * R(r, 0.35, 0.6), 55, 30, 0.15, 1.0);
        }
        Even(body);
        var mix = new float[noise.Length];
        // Variant 1 keeps the rumble at full level under a quieter tone. Variant 2 balances the
        // rumble against a louder thud.
        for (var i = 0; i < mix.Length; i++) mix[i] = how == 1 ? noise[i] + 0.45f * body[i] : 0.7f * noise[i] + 0.9f * body[i];
        return mix;
    }

    // A low bowed groan sliding downward.
    private static float[] BuzzGroan(Random r)
    {
        var sec = R(r, 4.5, 9.0);
        var data = Buffer(sec);
        var from = R(r, 60, 100);
        var to = from * R(r, 0.6, 0.85);
        var vib = new Wander(r, 0.3);
        // The pitch slides from 60 to 100 Hz down to 60 to 85% of that. The x^0.7 curve puts most
        // of the slide early, and the Wander adds up to ±2% random wobble.
        Buzz(data, x => (from + (to - from) * Math.Pow(x, 0.7)) * (1 + 0.02 * vib.Next()),
            x => Env(x, 0.2, 0.4), 1.0, 900, r);
        // Drive 2.0 saturates harder than BuzzBass's 1.5.
        return Warm(data, 2.0);
    }

    // Like BuzzGroan, but two lines slightly apart.
    private static float[] PairGroan(Random r)
    {
        var sec = R(r, 4.5, 8.0);
        var data = Buffer(sec);
        var from = R(r, 70, 110);
        var to = from * R(r, 0.6, 0.8);
        var vib = new Wander(r, 0.3);
        // A fixed 1.2% gap between the lines, with the Wander shared by both lines since Pair
        // calls hz twice per sample.
        Pair(data, x => (from + (to - from) * Math.Pow(x, 0.7)) * (1 + 0.015 * vib.Next()),
            x => 1.012, x => Env(x, 0.2, 0.4), 900, r);
        return Warm(data, 1.6);
    }

    // Variants of the "dead glass" sound.
    // 0 - the glass slowed to half speed and sinking.
    // 1 - the same, worn through tape.
    // 2 - LowGlass at the lowest pitch and longest, softest.
    private static float[] DeadGlass(Random r, int how)
    {
        switch (how)
        {
            // Speed 0.5 plays the glass an octave lower and about twice as long, with a further 2
            // semitone slide toward the end.
            case 0: return Spin(Glass(r), x => 0.5 * Math.Pow(2, -2 * x / 12));
            case 1: return Worn(Spin(Glass(r), x => 0.5 * Math.Pow(2, -2 * x / 12)), r, 1.4);
            default: return LowGlass(r, 350, 750, 9, 13, 3); // lowest,
        }                                                     // longest, softest version
    }

    // Soft low shimmering tones, lower and longer than Glass, each sinking a little.
    private static float[] LowGlass(Random r, double fLow, double fHigh, double secLow, double secHigh, double sink)
    {
        var data = Buffer(R(r, secLow, secHigh));
        var n = data.Length;
        // Three to five groups. Each starts within the first 40% of the length and lasts 40 to 60%
        // of it, and the loop bound keeps writes inside the buffer.
        var groups = r.Next(3, 6);
        var f = R(r, fLow, fHigh);
        for (var g = 0; g < groups; g++)
        {
            var start = (int)(R(r, 0.0, 0.4) * n);
            var len = (int)(R(r, 0.4, 0.6) * n);
            var shiver = R(r, 3.5, 7);
            var depth = R(r, 0.1, 0.3);
            var phase = R(r, 0, 6.28);
            for (var i = 0; i < len && start + i < n; i++)
            {
                var u = i / (double)len;
                var t = i / (double)Rate;
                var window = Math.Sin(Math.PI * u);
                var mod = 1 - depth * (0.5 + 0.5 * Math.Sin(2 * Math.PI * shiver * t));
                // The frequency sinks by `sink` semitones across each group, so the phase has to
                // be accumulated rather than computed from t.
                phase += 2 * Math.PI * f * Math.Pow(2, -sink * u / 12) / Rate;
                data[start + i] += (float)(0.20 * window * window * mod * Math.Sin(phase));
            }
            // Each group after the first sits 2 to 7% higher than the one before.
            f *= 1 + R(r, 0.02, 0.07);
        }
        return data;
    }

    // A music box winding down: each note a tine, some played slightly sour,
    // the whole slowing as it goes and worn through tape.
    private static float[] MusicBox(Random r, Place p, int[] melody, bool[] sour, double spinEnd)
    {
        // 0.62 s per note slot, plus 2.5 s for the last notes to ring out.
        var data = Buffer(melody.Length * 0.62 + 2.5);
        for (var i = 0; i < melody.Length; i++)
        {
            if (melody[i] < 0) continue;
            // Note times wobble by up to ±4% through sin(i * 1.7), which is the same on every
            // call. The last note is louder and rings longer, and sour notes are detuned 40 to 60
            // cents.
            Tine(data, 0.05 + i * 0.62 * (1 + 0.04 * Math.Sin(i * 1.7)), Note(p, 4, melody[i]),
                i == melody.Length - 1 ? 1 : 0.8, sour[i] ? R(r, 40, 60) : 0, i == melody.Length - 1 ? 1.8 : 1.1, r);
        }
        // The playback speed slides linearly from 0.75 at the start to spinEnd at the end: 0.75 to
        // 0.525 for the full tune. So the tune gets lower and slower as it goes.
        return Worn(Spin(data, x => 0.75 * (1 - (1 - spinEnd / 0.75) * x)), r, 1.3);
    }

    // A music box that dies: a short sour phrase, or a tune cut off partway.
    private static float[] MusicBoxDied(Random r, Place p)
    {
        // Half the time a three-note phrase with a sour middle note, slowing to 0.4 speed.
        if (r.NextDouble() < 0.5) return MusicBox(r, p, new[] { 7, 5, 0 }, new[] { false, true, false }, 0.4);
        var full = MusicBox(r, p, new[] { 12, 10, 7, 8, 7 }, new[] { false, false, false, true, false }, 0.3);
        // Otherwise the five-note tune is cut at 65 to 78% of its length, with a 60 ms fade at the
        // cut.
        return CutAt(full, full.Length / (double)Rate * R(r, 0.65, 0.78));
    }

    // Music-box tine: sharp strike, a few brief partials, gentle fall.
    private static void Tine(float[] d, double at, double hz, double loud, double sour, double ring, Random r)
    {
        var start = (int)(at * Rate);
        // Four partials per tine. The two upper ones die within a few hundredths of a second,
        // which gives the strike its metallic edge.
        double[] ratio = { 1.0, 2.0, 6.27, 17.5 };
        double[] life = { ring, ring * 0.35, 0.08, 0.025 };
        double[] mix = { 1, 0.25, 0.35, 0.15 };
        for (var voice = 0; voice < (sour > 0 ? 2 : 1); voice++)
        {
            // sour is in cents, so the second voice's ratio is 2^(sour / 1200).
            var f = hz * (voice == 0 ? 1 : Math.Pow(2, sour / 1200));
            var gain = voice == 0 ? 1.0 : 0.8;
            for (var part = 0; part < ratio.Length; part++)
            {
                var p = f * ratio[part];
                // The phase is drawn before the skip check, so the random sequence moves on the
                // same way whether or not a partial is skipped.
                var phase = R(r, 0, 6.28);
                // Partials above 12000 Hz are left out, since the Nyquist limit at this rate is
                // 16000 Hz.
                if (p > 12000) continue;
                // Each partial is rendered for six time constants, by which point it is down to
                // about 0.25%.
                for (var i = 0; i < (int)(life[part] * 6 * Rate) && start + i < d.Length; i++)
                {
                    var t = i / (double)Rate;
                    // A 0.5 ms linear attack keeps the strike from clicking.
                    d[start + i] += (float)(loud * gain * mix[part] * Math.Exp(-t / life[part]) *
                        Math.Min(1, t / 0.0005) * Math.Sin(2 * Math.PI * p * t + phase));
                }
            }
        }
    }

    // A steady deep drone of a few near sines, made to loop.
    private static float[] SwellDrone(Random r, Place p)
    {
        // 18 s long; Make loops it with a 2 s crossfade.
        var sec = 18.0;
        var data = Buffer(sec);
        var hz = Note(p, 1, 0);
        Sines(data, x => hz, new[] { 1.0, 1.012, 0.5, 1.5, 2.0 }, new[] { 0.6, 0.5, 0.45, 0.2, 0.1 },
            x => 1.0, r);
        return data;
    }

    // A soft chord that swells in and fades out.
    private static float[] Swell(Random r, Place p)
    {
        var data = Buffer(R(r, 6.0, 14.0));
        var n = data.Length;
        // A frequency between 0.95 and 1.6 times the root.
        var hz = Note(p, 0, 0) * R(r, 0.95, 1.6);
        // The chord tones are the unison, a slightly detuned copy that beats against it, a fifth
        // or an octave, and a tone near the third harmonic.
        double[] ratio = { 1.0, 1.0 + R(r, 0.008, 0.03), r.NextDouble() < 0.5 ? 1.5 : 2.0, R(r, 2.9, 3.1) };
        double[] loud = { 0.6, 0.5, 0.25, 0.1 };
        var attack = R(r, 0.4, 0.65);
        // Release fills most of what attack leaves, never less than 0.2. For attack 0.6 minus
        // 0.05, release is 0.35.
        var release = Math.Max(0.2, 1 - attack - R(r, 0.0, 0.1));

        for (var k = 0; k < ratio.Length; k++)
        {
            var f = hz * ratio[k];
            var phase = R(r, 0, 6.28);
            var shiver = R(r, 0.1, 0.4);
            var shake = R(r, 0, 6.28);
            for (var i = 0; i < n; i++)
            {
                var t = i / (double)Rate;
                // Each tone's level dips by up to 35% at its own rate of 0.1 to 0.4 Hz.
                var mod = 1 - 0.35 * (0.5 + 0.5 * Math.Sin(2 * Math.PI * shiver * t + shake));
                data[i] += (float)(loud[k] * mod * Math.Sin(2 * Math.PI * f * t + phase));
            }
        }

        for (var i = 0; i < n; i++) data[i] *= (float)Shape(i, n, attack, release);
        return data;
    }

    // Low filtered noise with a throb; 'far' makes it longer, lower and slower.
    private static float[] Rumble(Random r, bool far)
    {
        var sec = far ? R(r, 10, 22) : R(r, 5, 9);
        var data = Buffer(sec);
        var n = data.Length;
        // White noise through two one-pole lowpass stages, cut at 35 to 70 Hz when far and 55 to
        // 110 Hz when near.
        var a = 1 - Math.Exp(-2 * Math.PI * (far ? R(r, 35, 70) : R(r, 55, 110)) / Rate);
        var speed = far ? R(r, 0.3, 1.2) : R(r, 1.5, 7);
        var depth = R(r, 0.2, 0.45);
        var attack = R(r, 0.3, 0.6);
        var release = R(r, 0.3, 0.5);
        double a0 = 0, a1 = 0;
        for (var i = 0; i < n; i++)
        {
            var t = i / (double)Rate;
            a0 += a * (r.NextDouble() * 2 - 1 - a0);
            a1 += a * (a0 - a1);
            // The throb takes up to 45% off the level, 0.3 to 1.2 times a second when far and 1.5
            // to 7 when near.
            var mod = 1 - depth * (0.5 + 0.5 * Math.Sin(2 * Math.PI * speed * t));
            data[i] = (float)(a1 * mod * Shape(i, n, attack, release));
        }
        return data;
    }

    // A few high shimmering tones, each group a little higher than the one before.
    private static float[] Glass(Random r)
    {
        var data = Buffer(R(r, 5.0, 9.0));
        var n = data.Length;
        var groups = r.Next(3, 6);
        var f = R(r, 1400, 3000);
        for (var g = 0; g < groups; g++)
        {
            var start = (int)(R(r, 0.0, 0.4) * n);
            var len = (int)(R(r, 0.4, 0.6) * n);
            var shiver = R(r, 3.5, 7);
            var depth = R(r, 0.1, 0.3);
            var phase = R(r, 0, 6.28);
            for (var i = 0; i < len && start + i < n; i++)
            {
                var u = i / (double)len;
                var t = i / (double)Rate;
                var window = Math.Sin(Math.PI * u);
                var mod = 1 - depth * (0.5 + 0.5 * Math.Sin(2 * Math.PI * shiver * t));
                data[start + i] += (float)(0.20 * window * window * mod * Math.Sin(2 * Math.PI * f * t + phase));
            }
            f *= 1 + R(r, 0.02, 0.07);
        }
        return data;
    }

    // The air in gusts, with a faint wavering whine.
    private static float[] Wind(Random r, Place p)
    {
        var sec = R(r, 12.0, 32.0);
        var data = Buffer(sec);
        var n = data.Length;
        // `head` sets the gusts and `vib` wavers the whine.
        var head = new Wander(r, R(r, 1.5, 3.5));
        var vib = new Wander(r, 2.5);
        var attack = R(r, 0.2, 0.3);
        var release = R(r, 0.25, 0.35);
        var hz = Note(p, 3, 0);
        double s = 0, l1 = 0;
        var vPhase = 0.0;
        var whine = Buffer(sec);
        for (var i = 0; i < n; i++)
        {
            var u = i / (double)n;
            // The gust strength h runs from 0 to 1. It moves the noise cutoff from 180 to 600 Hz
            // and sets the level.
            var h = 0.5 + 0.5 * head.Next();
            var k = 2 * Math.PI * (180 + 420 * h) / Rate;
            // a = k / (1 + k) is a one-pole coefficient worked out fresh each sample, because the
            // cutoff moves.
            var a = k / (1 + k);
            s += a * (r.NextDouble() * 2 - 1 - s);
            l1 += a * (s - l1);
            // The level follows h squared, so strong gusts are both louder and brighter. The
            // factor 4 makes up the loss from two lowpass stages.
            data[i] = (float)(Env(u, attack, release) * (0.25 + 0.75 * h * h) * l1 * 4);
            var v = 0.5 + 0.5 * vib.Next();
            // A whine three octaves above the root, rising up to 2% above it, with loudness v
            // squared.
            vPhase += 2 * Math.PI * hz * (1 + 0.02 * v) / Rate;
            whine[i] = (float)(v * v * Math.Sin(vPhase) * Env(u, 0.25, 0.3));
        }
        // Each layer is normalized on its own, so the whine mixes in at a fixed 0.35 of the wind.
        Even(data); Even(whine);
        for (var i = 0; i < n; i++) data[i] += 0.35f * whine[i];
        data = Dark(data, 450);
        return r.NextDouble() < 0.5 ? Worn(data, r, 1.4) : data;
    }

    // One or two creaks: clicks at a sliding rate, rung through two resonances.
    private static float[] Creak(Random r)
    {
        var events = r.NextDouble() < 0.35 ? 2 : 1;
        var lengths = new double[events];
        var starts = new double[events];
        var t = 0.05;
        // Each creak's start and length, in seconds.
        for (var i = 0; i < events; i++) { starts[i] = t; lengths[i] = i == 0 ? R(r, 1.2, 3.2) : R(r, 0.6, 1.5); t += lengths[i] + R(r, 0.3, 1.2); }
        var data = Buffer(t + 0.5);
        var hz = R(r, 140, 320);
        var off = hz * R(r, 2.1, 2.6);
        // 2 sin(πf / Rate) is the state-variable filter coefficient. It tunes one resonator to hz
        // and the other to 2.1 to 2.6 times hz.
        var a0 = 2 * Math.Sin(Math.PI * hz / Rate);
        var a1 = 2 * Math.Sin(Math.PI * off / Rate);
        double b0 = 0, b1 = 0;
        double n0 = 0, n1 = 0;
        var clicks = new double[data.Length];
        for (var i = 0; i < events; i++)
        {
            var start = R(r, 8, 19);
            var end = R(r, 19, 30);
            // The swap makes the click rate fall instead of rise half the time.
            if (r.NextDouble() < 0.5) (start, end) = (end, start);
            var shake = new Wander(r, 0.08);
            var from = (int)(starts[i] * Rate);
            var samples = (int)(lengths[i] * Rate);
            var phase = 0.0;
            for (var k = 0; k < samples && from + k < data.Length; k++)
            {
                var u = k / (double)samples;
                // A click fires each time the phase passes 1. The rate is 8 to 30 per second,
                // jittered ±30%.
                phase += (start + (end - start) * u) * (1 + 0.3 * shake.Next()) / Rate;
                // At 20 clicks a second the phase reaches 1 every 1600 samples. Each click is a
                // single sample, scaled by the creak's envelope and a random 0.6 to 1.
                if (phase >= 1) { phase -= 1; clicks[from + k] = Env(u, 0.2, 0.3) * R(r, 0.6, 1); }
            }
        }
        for (var i = 0; i < data.Length; i++)
        {
            // Two resonators with very light damping (0.03 and 0.05), so each single-sample click
            // rings on. The output mixes their band outputs 1 : 0.5.
            n0 += a0 * b0; b0 += a0 * (clicks[i] - n0 - 0.03 * b0);
            n1 += a1 * b1; b1 += a1 * (clicks[i] - n1 - 0.05 * b1);
            data[i] = (float)(b0 + 0.5 * b1);
        }
        Body(data, r, 0.5);
        // Speed 0.7 lowers the creak about 6 semitones and makes it about 43% longer.
        return Speed(data, 0.7);
    }

    // Slow drips.
    private static float[] Drip(Random r)
    {
        var drops = r.Next(2, 7);
        var at = new double[drops];
        var t = 0.05;
        // Two to six drops, 0.6 to 2.4 s apart, with 0.4 s of room after the last gap.
        for (var i = 0; i < drops; i++) { at[i] = t; t += R(r, 0.6, 2.4); }
        var data = Buffer(t + 0.4);
        double haze = 0;
        var coef = 1 - Math.Exp(-2 * Math.PI * 3500 / Rate);
        for (var i = 0; i < drops; i++)
        {
            var start = (int)(at[i] * Rate);
            var loudness = R(r, 0.5, 1.0);
            var hz = R(r, 900, 2000);
            // A 48-sample (1.5 ms) splash of 3500 Hz-lowpassed noise that fades linearly.
            for (var k = 0; k < 48 && start + k < data.Length; k++)
            {
                haze += coef * (r.NextDouble() * 2 - 1 - haze);
                data[start + k] += (float)(loudness * 0.5 * haze * (1 - (double)k / 48));
            }
            // The tone starts 1 to 3 ms after the splash.
            var when = start + (int)(R(r, 0.001, 0.003) * Rate);
            var echoes = r.NextDouble() < 0.4 ? 2 : 1;
            for (var e = 0; e < echoes; e++)
            {
                var f = e == 0 ? hz : hz * R(r, 1.3, 1.8);
                // Higher drops die faster, by sqrt(1500 / f). At 2000 Hz the decay is about 0.87
                // times the drawn value.
                var decay = R(r, 0.008, 0.02) * Math.Sqrt(1500 / f);
                var drop = R(r, 0.1, 0.25);
                var loud = e == 0 ? loudness : loudness * R(r, 0.25, 0.45);
                double phase = 0;
                var origin = when + (e == 0 ? 0 : (int)(R(r, 0.01, 0.03) * Rate));
                // Each tone is rendered for seven time constants.
                for (var k = 0; k < (int)(decay * 7 * Rate) && origin + k < data.Length; k++)
                {
                    var u = k / (double)Rate;
                    // The pitch rises as the tone rings: after one decay time it is 10 to 25%
                    // above f.
                    phase += 2 * Math.PI * f * (1 + drop * u / decay) / Rate;
                    data[origin + k] += (float)(loud * Math.Exp(-u / decay) * Math.Min(1, u / 0.0003) * Math.Sin(phase));
                }
            }
        }
        return data;
    }

    // Light ticks, in one of three patterns.
    private static float[] Ticks(Random r)
    {
        // The three patterns are quick bright ticks, a few irregular low ones, and a medium steady
        // run.
        switch (r.Next(3))
        {
            case 0: return Grit(r, 5, 13, 0.18, 0.5, 600, 1500, 0.12, false);
            case 1: return Grit(r, 3, 6, 0.7, 2.2, 250, 600, 0.05, true);
            default: return Grit(r, 5, 9, 0.3, 0.6, 300, 700, 0.08, false);
        }
    }

    private static float[] Grit(Random r, int countLow, int countHigh, double gapLow, double gapHigh,
        double fLow, double fHigh, double damp, bool irregular)
    {
        var count = r.Next(countLow, countHigh);
        var gap = R(r, gapLow, gapHigh); var growth = r.NextDouble() < 0.5 ? R(r, 0.85, 0.95) : R(r, 1.05, 1.15);
        var at = new double[count]; var t = 0.05;
        // Regular spacing speeds up or slows down by 5 to 15% per tick, never closer than 0.06 s.
        // Irregular spacing draws a fresh gap for each tick.
        for (var i = 0; i < count; i++) { at[i] = t; t += irregular ? R(r, gapLow, gapHigh) : Math.Max(0.06, gap); gap *= growth; }
        // The buffer runs 0.5 s past the last tick time, so every 25-sample burst fits.
        var noise = new double[(int)((t + 0.5) * Rate)];
        for (var i = 0; i < count; i++)
        {
            var start = (int)(at[i] * Rate); var level = R(r, 0.5, 1.0);
            // Each tick is a 25-sample noise burst at a random level, rung through two resonators
            // below.
            for (var k = 0; k < 25; k++) noise[start + k] = level * (r.NextDouble() * 2 - 1);
        }
        var low = R(r, fLow, fHigh);
        var high = low * R(r, 1.6, 2.3);
        var a0 = 2 * Math.Sin(Math.PI * low / Rate);
        var a1 = 2 * Math.Sin(Math.PI * high / Rate);
        double b0 = 0, d0 = 0;
        double b1 = 0, d1 = 0;
        var data = new float[noise.Length];
        for (var i = 0; i < noise.Length; i++)
        {
            var x = noise[i];
            // Two state-variable resonators, the second an octave-or-so higher and damped 1.5
            // times as hard. The band outputs are mixed 1 : 0.3.
            b0 += a0 * d0; d0 += a0 * (x - b0 - damp * d0);
            b1 += a1 * d1; d1 += a1 * (x - b1 - 1.5 * damp * d1);
            data[i] = (float)(d0 + 0.3 * d1);
        }
        Body(data, r, 0.5);
        return Dark(data, 2200);
    }

    // A build-up, one of two ways: heartbeats quickening and growing over a rising bowed note,
    // or far thuds quickening over a growing rumble.
    private static float[] Build(Random r, Place p)
    {
        var hits = new List<double>();
        if (r.NextDouble() < 0.5)
        {
            var t = 0.15;
            // The gap shrinks 12% per beat until it is 0.36 s or less. Starting from 1.0 that
            // gives 8 beats, the last gap being about 0.41 s.
            for (var g = R(r, 0.95, 1.15); g > 0.36; g *= 0.88) { hits.Add(t); t += g; }
            var sec = t + 0.5;
            var data = Buffer(sec);
            // Beat levels rise linearly from 0.25 to 1. The Math.Max keeps a lone beat from
            // dividing by zero.
            for (var i = 0; i < hits.Count; i++)
            { var level = 0.25 + 0.75 * i / Math.Max(1, hits.Count - 1); Thump(data, hits[i], 75, 45, 0.07, level); Thump(data, hits[i] + 0.16, 90, 55, 0.05, 0.7 * level); }
            var bow = Buffer(sec);
            var hz = Note(p, 2, 0);
            // The bowed note swells as x^1.5 under the beats.
            Buzz(bow, x => hz, x => Math.Pow(x, 1.5), 1.0, 900, r);
            Even(data); Even(bow);
            for (var i = 0; i < data.Length; i++) data[i] += 0.3f * bow[i];
            // The sound ends 0.3 s after the last beat, with a 60 ms fade.
            return CutAt(data, hits[hits.Count - 1] + 0.3);
        }
        var drum = 0.3;
        // Thud gaps start at 1.3 to 1.6 s and shrink 15% each, down to 0.5 s.
        for (var g = R(r, 1.3, 1.6); g > 0.5; g *= 0.85) { hits.Add(drum); drum += g; }
        var length = drum + 0.6;
        var n = (int)(length * Rate);
        var clap = Buffer(length);
        for (var i = 0; i < hits.Count; i++) Thump(clap, hits[i], 60, 35, 0.12, 0.2 + 0.8 * i / Math.Max(1, hits.Count - 1));
        // Room adds a long echo tail; Fit trims it back to n samples so the thuds and the drone
        // line up.
        clap = Fit(Room(clap, 0.85, 0.5), n);
        // Fit truncates the drone or pads it with silence to exactly n samples.
        var drone = Fit(Dark(Speed(Rumble(r, false), 0.6), 90), n);
        Even(clap); Even(drone);
        var m = new float[n];
        // The drone fades in as (i / n)^1.5, so it is mostly heard near the end.
        for (var i = 0; i < n; i++) m[i] = (float)(0.9 * clap[i] + 0.5 * Math.Pow(i / (double)n, 1.5) * drone[i]);
        return CutAt(m, hits[hits.Count - 1] + 0.35);
    }

    // One small tap, sometimes two.
    private static float[] Tick(Random r)
    {
        var data = Buffer(0.6);
        var taps = r.NextDouble() < 0.35 ? 2 : 1;
        var hz = R(r, 900, 2400); var decay = R(r, 0.006, 0.014);
        var t = 0.02;
        for (var i = 0; i < taps; i++)
        {
            // Each tap rings for eight time constants.
            var start = (int)(t * Rate); int tail = (int)(decay * 8 * Rate);
            var gain = i == 0 ? 1.0 : 0.45; var hzNow = hz * R(r, 0.96, 1.04);
            for (var k = 0; k < tail && start + k < data.Length; k++)
            {
                var u = k / (double)Rate;
                // The first 64 samples (2 ms) carry a noise click on top of the tone.
                var click = k < 64 ? (r.NextDouble() * 2 - 1) * 0.5 : 0;
                data[start + k] += (float)(gain * Math.Exp(-u / decay) * (Math.Min(1, u / 0.0008) * Math.Sin(2 * Math.PI * hzNow * u) + click));
            }
            // A second tap comes 0.12 to 0.28 s later, pitched within 4% of the first.
            t += R(r, 0.12, 0.28);
        }
        return data;
    }

    // A long dark drone with its octave below, wavering slowly, made to loop.
    private static float[] Alone(Random r, Place p)
    {
        var seconds = 24.0;
        var data = Buffer(seconds);
        var hz = Note(p, 1, 0);
        // Pitch wavers with a 12 s period and the level swells with an 8 s period, since sin
        // squared repeats every 8 s here. Both periods divide the 24 s length evenly.
        Buzz(data, x => hz * (1 + 0.0015 * Math.Sin(2 * Math.PI * x * seconds / 12)),
            x => 0.7 + 0.3 * Sq(Math.Sin(Math.PI * x * seconds / 8)), 1.0, 380, r);
        // The lower line is an octave below, cut at 260 Hz, with a 24 s level cycle.
        Buzz(data, x => hz / 2,
            x => 0.8 + 0.2 * Math.Sin(2 * Math.PI * x * seconds / 24 + 1), 0.7, 260, r);
        return data;
    }

    // Scale the sound so its loudest sample is at full level.
    private static void Even(float[] d)
    {
        // The 0.0001 floor keeps a silent buffer from being divided by zero.
        var peak = 0.0001f;
        foreach (var sample in d) peak = Math.Max(peak, Math.Abs(sample));
        for (var i = 0; i < d.Length; i++) d[i] /= peak;
    }

    // The heartbeat: a double thump, made once.
    private static float[] MakeBeat()
    {
        // A 0.6 s buffer finished by Done at peak 0.8 with faded edges.
        var data = Buffer(0.6);
        Thump(data, 0, 75, 45, 0.07, 1.0);
        Thump(data, 0.16, 90, 55, 0.05, 0.7);
        return Done(data, 0.8f, true);
    }

    // A low thump: a sine whose pitch falls quickly as it dies away.
    private static void Thump(float[] data, double at, double fromHz, double toHz,
        double decay, double loud)
    {
        var start = (int)(at * Rate);
        double phase = 0;
        for (var i = start; i < data.Length; i++)
        {
            var t = (i - start) / (double)Rate;
            // The pitch slides from fromHz to toHz with a 30 ms time constant.
            var hz = toHz + (fromHz - toHz) * Math.Exp(-t / 0.03); // pitch falls as it dies
            phase += 2 * Math.PI * hz / Rate;
            // The thump is written through to the end of the buffer, and its exponential decay
            // makes the later samples negligible.
            var amp = Math.Exp(-t / decay) * Math.Min(1, t / 0.004); // fast attack, quick fade
            data[i] += (float)(loud * amp * Math.Sin(phase));
        }
    }

    // A bowed note gliding slightly upward with growing vibrato; 'clash' adds a second line
    // 'clashSteps' semitones higher, coming in a quarter of the way through.
    private static float[] BuzzBowed(Random r, double f0, double seconds, bool clash, double shake,
        double cutoff, double glide = 0.6, double clashSteps = 1, double attack = 0.45, double release = 0.3)
    {
        var data = Buffer(seconds);
        // glide is in semitones, reached at the end of the note; the default is 0.6.
        var upTo = Math.Pow(2, glide / 12);
        var vib = R(r, 4.5, 6.2);
        var clashRatio = Math.Pow(2, clashSteps / 12);
        Buzz(data, x => f0 * Math.Pow(upTo, x) * (1 + shake * x * Math.Sin(2 * Math.PI * vib * x * seconds)),
            x => Env(x, attack, release), 1.0, cutoff, r);
        if (clash)
        {
            var vib2 = R(r, 4.5, 6.2);
            // The second line starts a quarter of the way in. Its envelope and vibrato are
            // measured on its own, shorter length.
            var at = (int)(0.25 * data.Length);
            var second = new float[data.Length - at];
            var secondSeconds = second.Length / (double)Rate;
            Buzz(second, x => f0 * clashRatio * Math.Pow(upTo, x) * (1 + shake * x * Math.Sin(2 * Math.PI * vib2 * x * secondSeconds)),
                x => Env(x, 0.4, Math.Max(release, 0.05)), 0.7, cutoff, r);
            Add(data, second, at);
        }
        return data;
    }

    // Sines with random starting points and a slowly wobbling volume.
    private static void Sines(float[] d, Func<double, double> hz, double[] ratio, double[] loud,
        Func<double, double> level, Random r)
    {
        var n = d.Length;
        for (var k = 0; k < ratio.Length; k++)
        {
            var phase = R(r, 0, 6.28);
            var shiver = R(r, 0.1, 0.4);
            var shake = R(r, 0, 6.28);
            for (var i = 0; i < n; i++)
            {
                var x = i / (double)n;
                var t = i / (double)Rate;
                // Each tone keeps its own phase. hz is called once per sample per tone, so it runs
                // ratio.Length times per sample.
                phase += 2 * Math.PI * hz(x) * ratio[k] / Rate;
                var mod = 1 - 0.35 * (0.5 + 0.5 * Math.Sin(2 * Math.PI * shiver * t + shake));
                d[i] += (float)(loud[k] * mod * level(x) * Math.Sin(phase));
            }
        }
    }

    // Two of the same bowed line a small distance apart in pitch.
    private static void Pair(float[] d, Func<double, double> hz, Func<double, double> apart,
        Func<double, double> level, double cutoff, Random r)
    {
        // The second copy plays at 0.8 gain, with its pitch multiplied by apart(x).
        Buzz(d, hz, level, 1.0, cutoff, r);
        Buzz(d, x => hz(x) * apart(x), level, 0.8, cutoff, r);
    }

    // Play a just-made note through worn tape once.
    private static float[] Worn(float[] d, Random r, double drive = 1.8) =>
        Warm(Dark(Tape(d, r, 0.012, 0.4, 0.003, 5.5), 1400), drive);

    // Read it back at a wandering speed, like a recorded reel running unsteady.
    private static float[] Tape(float[] d, Random r, double wow, double wowHz, double flutter, double flutterHz)
    {
        var data = new float[d.Length];
        double pos = 0;
        var wPhase = R(r, 0, 6.28);
        var fPhase = R(r, 0, 6.28);
        for (var i = 0; i < data.Length; i++)
        {
            var k = (int)pos;
            // Reads with linear interpolation, and the output keeps the input's length. If the
            // wandering read position reaches the end first, the remaining samples stay zero.
            if (k + 1 >= d.Length) break;
            var f = pos - k;
            data[i] = (float)(d[k] * (1 - f) + d[k + 1] * f);

            var t = i / (double)Rate;
            pos += 1 + wow * Math.Sin(2 * Math.PI * wowHz * t + wPhase)
                    + flutter * Math.Sin(2 * Math.PI * flutterHz * t + fPhase);
        }
        return data;
    }

    // A constant speed change: the sound runs fast (factor above 1) or slow (below),
    // so it comes out higher or lower.
    private static float[] Speed(float[] d, double factor) => Spin(d, x => factor);

    // Read it back at a speed that moves along the length, which bends the pitch.
    private static float[] Spin(float[] d, Func<double, double> speed)
    {
        var data = new List<float>(d.Length * 2);
        double pos = 0;
        while (true)
        {
            var k = (int)pos;
            if (k + 1 >= d.Length) break;
            var f = pos - k;
            data.Add((float)(d[k] * (1 - f) + d[k + 1] * f));
            // The speed is floored at 0.05 so the read position always moves forward. The output
            // length is about the input length divided by the average speed, so speed 0.5 doubles
            // it.
            pos += Math.Max(0.05, speed(pos / d.Length));
        }
        return data.ToArray();
    }

    // Two-pole lowpass, in place.
    private static float[] Dark(float[] d, double cutoff)
    {
        // Works in place and returns the same array it was given.
        var a = 1 - Math.Exp(-2 * Math.PI * cutoff / Rate);
        double l1 = 0, l2 = 0;
        for (var i = 0; i < d.Length; i++)
        {
            l1 += a * (d[i] - l1);
            l2 += a * (l1 - l2);
            d[i] = (float)l2;
        }
        return d;
    }

    // Level the sound to its peak, drive it and round it off.
    private static float[] Warm(float[] d, double drive)
    {
        double peak = 0.0001;
        foreach (var sample in d) peak = Math.Max(peak, Math.Abs(sample));
        // The input to tanh peaks at ±drive, so drive 2.0 peaks at about 0.96 and 1.5 at about
        // 0.91.
        for (var i = 0; i < d.Length; i++) d[i] = (float)Math.Tanh(drive * d[i] / peak);
        return d;
    }

    /// <summary>
    /// Mixes e into d starting at sample `start`; samples that would fall past the end of d are
    /// dropped.
    /// </summary>
    private static void Add(float[] d, float[] e, int start)
    {
        for (var i = 0; i < e.Length && start + i < d.Length; i++) d[start + i] += e[i];
    }

    /// <summary>
    /// 1920 samples is a 60 ms linear fade to zero at the end. A shorter buffer fades over its
    /// whole length.
    /// </summary>
    private static float[] StopDead(float[] d)
    {
        var fade = Math.Min(d.Length, 1920);
        for (var i = 0; i < fade; i++) d[d.Length - 1 - i] *= i / (float)fade;
        return d;
    }

    /// <summary>
    /// Truncates to `seconds` and fades the new end. A time past the end keeps the whole buffer.
    /// </summary>
    private static float[] CutAt(float[] d, double seconds)
    {
        var n = Math.Min(d.Length, (int)(seconds * Rate));
        var data = new float[n];
        Array.Copy(d, data, n);
        return StopDead(data);
    }

    /// <summary>
    /// Copies into exactly n samples, cutting off the rest or padding with silence.
    /// </summary>
    private static float[] Fit(float[] d, int n)
    {
        var data = new float[n];
        Array.Copy(d, data, Math.Min(n, d.Length));
        return data;
    }

    /// <summary>
    /// An exponential ramp from 0 at x = 0 to 1 at x = 1 that stays low for most of the way.
    /// Grow(0.5) is about 0.12.
    /// </summary>
    private static double Grow(double x) => (Math.Exp(4 * x) - 1) / (Math.Exp(4) - 1);

    // The bow: harmonics whose brightness follows the pressure, plus filtered grit.
    // It adds to whatever 'd' already holds and never clears it.
    // 'shake' is slow pitch shake, which stops a held note sounding like a bell.
    private static void Bow(float[] d, int start, int length, Func<double, double> hz,
                            Func<double, double> press, double tilt, double grit, double gain,
                            Random r, double noiseHz = 2500, double shake = 0.003)
    {
        // Harmonics fall away as 1/h^tilt. Low tilt is a bowed throat, high tilt a bell.
        var harmonic = new double[41];
        // Index 0 is unused; harmonics run from 1 to 40.
        for (var h = 1; h <= 40; h++) harmonic[h] = Math.Pow(h, -tilt);
        var shakeWander = new Wander(r, 0.25);
        var pressWander = new Wander(r, 0.4);
        var shakePhase = R(r, 0, 6.28);
        double lp1 = 0, b1 = 0, b2 = 0;

        // The grit is noise through a resonant filter tuned to noiseHz;
        // its coefficient works out as 2 sin(pi f / rate).
        var a = 2 * Math.Sin(Math.PI * Math.Min(noiseHz, 5000) / Rate);

        for (var i = 0; i < length; i++)
        {
            var at = start + i;
            if (at >= d.Length) break;
            var x = i / (double)length;

            var f = hz(x) * (1 + shake * shakeWander.Next());
            shakePhase += 2 * Math.PI * f / Rate;
            // Wrapping keeps the phase small enough that cos and sin stay accurate over long
            // notes.
            if (shakePhase > 2 * Math.PI) shakePhase -= 2 * Math.PI;

            // Sum the harmonics, each sine got from the two before it.
            var h = Math.Min(40, (int)(9000 / Math.Max(20, f)));
            // This uses sin((k+1)φ) = 2 cos φ sin(kφ) - sin((k-1)φ), starting from sin 0 = 0 and
            // sin φ. So each harmonic costs one multiply instead of a call to Sin.
            var c = 2 * Math.Cos(shakePhase);
            double r2 = 0, buzz = 0;
            var o = Math.Sin(shakePhase);
            for (var k = 1; k <= h; k++)
            {
                buzz += harmonic[k] * o;
                var rr = c * o - r2; r2 = o; o = rr;
            }

            // The brightness follows the bow pressure.
            var pressure = Math.Max(0, press(x)) * (1 + 0.12 * pressWander.Next());
            // The lowpass corner moves from 500 Hz at no pressure to 6000 Hz at pressure 1 or
            // more.
            var corner = 2 * Math.PI * (500 + 5500 * Math.Min(1, pressure)) / Rate;
            var t = corner / (1 + corner);
            lp1 += t * (buzz - lp1);

            var white = r.NextDouble() * 2 - 1;
            // A state-variable filter with damping 0.7. Its tuning is capped at 5000 Hz by the Min
            // above.
            b1 += a * b2;
            b2 += a * (white - b1 - 0.7 * b2);

            // The grit rises and falls with the wave.
            var o2 = 0.6 + 0.4 * Math.Cos(shakePhase);
            // Pressure^0.8 sets the tone's level, while the grit scales with pressure directly.
            d[at] += (float)(gain * (Math.Pow(pressure, 0.8) * lp1
                                + grit * pressure * o2 * b2 * 0.6));
        }
    }

    /// <summary>
    /// Three resonances, drawn near 290, 520 and 2600 Hz and weighted 1, 0.7 and 0.45, give the
    /// sound a wooden body. mix blends the resonant signal against the dry one.
    /// </summary>
    private static void Body(float[] d, Random r, double mix)
    {
        double[] hz = { R(r, 260, 320), R(r, 480, 560), R(r, 2300, 2900) };
        double[] reso = { 1.0, 0.7, 0.45 };
        double[] l1 = new double[3], l2 = new double[3], a = new double[3];
        // The same 2 sin(πf / Rate) tuning as the other state-variable filters here, with damping
        // 0.35 on each.
        for (var k = 0; k < 3; k++) a[k] = 2 * Math.Sin(Math.PI * hz[k] / Rate);
        for (var i = 0; i < d.Length; i++)
        {
            var x = d[i];
            double y = 0;
            for (var k = 0; k < 3; k++)
            {
                l1[k] += a[k] * l2[k];
                l2[k] += a[k] * (x - l1[k] - 0.35 * l2[k]);
                y += reso[k] * l2[k];
            }
            // The resonant part is scaled by 0.6 before it is blended in.
            d[i] = (float)(x * (1 - mix) + y * mix * 0.6);
        }
    }

    // An echo.
    // Four comb echoes in parallel, then two all-pass ones in series.
    private static float[] Room(float[] d, double size, double wet)
    {
        // The output grows by 0.5 + 2.5 * size seconds. For size 0.85 that is 2.625 s, or 84000
        // samples.
        var tail = (int)((0.5 + 2.5 * size) * Rate);
        var data = new float[d.Length + tail];
        // Larger rooms get longer comb delays and stronger feedback. At size 0.3 the combs run 826
        // to 1003 samples and the feedback is 0.745.
        var scale = 0.75 + 0.9 * size;
        var feedback = 0.7 + 0.15 * size;
        var damp = 0.35;
        int[] basePrime = { 810, 862, 927, 984 };
        var combs = new float[4][];
        var pos = new int[4];
        var dampA = new double[4];
        for (var k = 0; k < 4; k++) combs[k] = new float[(int)(basePrime[k] * scale)];
        var a = new float[403];
        var b = new float[320];
        int ia = 0, ib = 0;
        for (var i = 0; i < data.Length; i++)
        {
            var dry = i < d.Length ? d[i] : 0.0;
            double comb = 0;
            for (var k = 0; k < 4; k++)
            {
                var line = combs[k];
                var cut = line[pos[k]];
                // A one-pole lowpass inside each comb's feedback makes the echo darker as it
                // repeats.
                dampA[k] = cut * (1 - damp) + dampA[k] * damp;
                line[pos[k]] = (float)(dry + dampA[k] * feedback);
                if (++pos[k] >= line.Length) pos[k] = 0;
                comb += cut;
            }
            var b1 = a[ia];
            // Two all-pass stages with gain 0.5 and delays of 403 and 320 samples smear the comb
            // echoes into a denser tail.
            var o1 = -comb + b1; a[ia] = (float)(comb + b1 * 0.5); if (++ia >= a.Length) ia = 0;
            var b2 = b[ib];
            var o2 = -o1 + b2; b[ib] = (float)(o1 + b2 * 0.5); if (++ib >= b.Length) ib = 0;
            // The dry signal passes at full level, and the echo is added on top at wet * 0.25.
            data[i] = (float)(dry + wet * 0.25 * o2);
        }
        return data;
    }

    // Fold the last 'fade' samples over the start, so the clip loops without a click.
    private static float[] Loop(float[] d, int fade)
    {
        // Needs at least `fade` samples. The result is `fade` samples shorter than the input.
        var n = d.Length - fade;
        var data = new float[n];
        Array.Copy(d, data, n);
        for (var i = 0; i < fade; i++)
        {
            var u = i / (double)fade;
            // At i = 0 the output takes d[n] entirely, which directly follows d[n - 1], the
            // output's last sample. So the wrap from end to start is continuous. The square-root
            // weights keep the power steady through the crossfade.
            data[i] = (float)(d[i] * Math.Sqrt(u) + d[n + i] * Math.Sqrt(1 - u));
        }
        return data;
    }

    /// <summary>
    /// Truncates to whole samples.
    /// </summary>
    private static float[] Buffer(double seconds) => new float[(int)(seconds * Rate)];
    /// <summary>
    /// Uniform over [min, max).
    /// </summary>
    private static double R(Random r, double min, double max) => min + (max - min) * r.NextDouble();
    private static double Sq(double x) => x * x;
    /// <summary>
    /// Every entry has an equal chance, so repeating a value weights it: Pick(r, 0, 0, 3) gives 0
    /// two times in three.
    /// </summary>
    private static int Pick(Random r, params int[] options) => options[r.Next(options.Length)];

    // Plain equal-tempered note in the room's key, 'octaves' + semitones above it.
    private static double Note(Place p, int octaves, int semitones) => p.root * Math.Pow(2, octaves + semitones / 12.0);

    // A note fades in, holds, and fades out, over the fractions of its length asked for.
    private static double Env(double x, double attack, double release)
    {
        // A smoothstep of the trapezoid. For x = 0.1 with attack 0.4, rise is 0.25 and the result
        // is 0.15625.
        var rise = x < attack ? x / attack : 1;
        var fall = x > 1 - release ? (1 - x) / release : 1;
        var window = Math.Max(0, Math.Min(rise, fall));
        return window * window * (3 - 2 * window);
    }

    /// <summary>
    /// The same envelope, taking a sample index and a length.
    /// </summary>
    private static double Shape(int i, int n, double attack, double release) => Env(i / (double)n, attack, release);

    // Clear anything broken that would make the clip refuse, then even the level out.
    private static float[] Done(float[] data, float peak, bool edges)
    {
        var highest = 0.0001f;
        for (var i = 0; i < data.Length; i++)
        {
            // NaN and infinite samples are zeroed before the peak is measured, so they cannot
            // distort the scaling.
            if (float.IsNaN(data[i]) || float.IsInfinity(data[i])) data[i] = 0;
            highest = Math.Max(highest, Math.Abs(data[i]));
        }
        // The scale brings the loudest sample to `peak`. With peak 0.21 and a highest sample of
        // 0.7, every sample is multiplied by 0.3.
        var even = peak / highest;
        // 480 samples is a 15 ms linear fade at each end, or half the length for buffers shorter
        // than 960 samples.
        var fade = edges ? Math.Min(data.Length / 2, 480) : 0;
        for (var i = 0; i < data.Length; i++)
        {
            float edge = 1;
            if (i < fade) edge = i / (float)fade;
            else if (i >= data.Length - fade) edge = (data.Length - 1 - i) / (float)fade;
            data[i] *= even * edge;
        }
        return data;
    }
}
