using System.Collections.Generic;
using UnityEngine;

namespace GallaZo;

// What a player feels. Not about the monster. About the place and the situation.

internal static class Dread
{
    // ---- the threat itself ---------------------------------------------------

    private const float NearMetres = 4f;
    private const float FarMetres = 18f;

    internal static readonly List<Vector3> Seen = new();
    internal static float NearAny = float.MaxValue;

    private static int levelId;

    private static readonly Dictionary<int, Body> bodies = new();
    private class Body { internal bool hasShape; internal float checkedAt = -10f; }

    private static float nextLook;
    internal static float SinceSeen => Time.time - lastSeenAt;
    internal static bool Escaping => escapeEnd > 0f;
    private static float payoffAt;

    internal static bool Payoff;

    internal static void PayoffLater()
    {
        // Roughly three calls in ten schedule a payoff 4 to 9 seconds on. A later call replaces a
        // time still pending. Tick does not clear Payoff once it is set.
        if (Random.value < 0.3f)
            payoffAt = Time.time + Random.Range(4f, 9f);
    }

    // ---- the player, reading the room ----------------------------------------

    internal static bool Active;
    internal static Camera Cam;
    internal static Vector3 Eye;
    internal static float Threat;                     // 0..1, from seeing it properly
    internal static float Tension;                    // Threat smoothed over a few seconds
    internal static float Depth;                      // how far into the run, 0..1

    internal static bool BeatNow;
    internal static float BeatStrength;
    internal static bool AfterNow;
    internal static bool Outdoors;
    internal static bool Alone;
    internal static bool InTruck;
    internal static float Nearest;
    internal static bool SteppedOut;
    internal static bool Strayed;
    internal static bool NewRoom;
    internal static bool GrabbedLoot;
    internal static bool StoodStill;
    internal static bool TeammateDied;
    internal static bool SawDeadFriend;
    internal static bool Crouched;
    internal static bool LastAlive;
    internal static bool BadHit;
    internal static float HealthLeft = 1f;
    internal static bool Spun;
    internal static Vector3 SpunFrom;
    internal static bool MadeNoise;
    internal static Vector3 NoiseAt;
    internal static string NoiseWhat = "";

    internal static float Strength => Mathf.Clamp(Plugin.Intensity.Value, 0f, 2f);

    // How long to hold off, as a number of seconds to wait. Scales down as the run goes
    // on and with the intensity slider - at 2 it is half the waiting.

    internal static float Wait(float minSeconds, float maxSeconds)
    {
        // Shorter waits deeper into the run and at higher intensity. For example, Depth 0.5 and
        // Strength 1 give a scale of 0.975, so Wait(10, 20) returns 9.75 to 19.5 seconds. The 0.25
        // floor keeps a zero slider from dividing by zero.
        float scale = Mathf.Lerp(1.35f, 0.6f, Depth) / Mathf.Max(0.25f, Strength);
        return Random.Range(minSeconds, maxSeconds) * scale;
    }

    internal static void Tick()
    {
        // These flags last exactly one Tick. Anything reading them has to do so after Tick in the
        // same frame.
        BeatNow = AfterNow = false;
        SawDeadFriend = TeammateDied = StoodStill = GrabbedLoot = NewRoom = Strayed = SteppedOut = false;
        MadeNoise = Spun = BadHit = false;

        Active = InLevel();
        if (!Active)
        {
            Threat = 0f; Nearest = 0f;
            // Outside a level, tension drains at one unit per second instead of dropping at once.
            Tension = Mathf.MoveTowards(Tension, 0f, Time.deltaTime);
            Seen.Clear();
            Crouched = LastAlive = false;
            // Minus one means the first health reading after coming back is a baseline, not a hit.
            lastHealth = -1;
            yawSet = noisePending = false;
            return;
        }

        Eye = Cam.transform.position;
        // Reaches 1 after eight completed levels. Two completed levels give 0.25.
        Depth = Mathf.Clamp01(RunManager.instance.levelsCompleted / 8f);

        // A new generator instance marks a new level, and all per-level memory below is dropped.
        int occasion = LevelGenerator.Instance.GetInstanceID();
        if (occasion != levelId)
        {
            levelId = occasion;
            bodies.Clear();
            payoffAt = 0f;
            holdingLoot = InTruck = Alone = Outdoors = false;
            visited.Clear(); dead.Clear(); headSeen.Clear(); diedTime.Clear();
            stillSince = Time.time; stillNoted = true;      // new place: not a wait that counts
            skyRun = 0; seenFor = 0f; afterDue = 0f;
            escapeEnd = 0f;
            lastHealth = -1;                                // do not count the drop from spawning
            yawSet = noisePending = false;
            LastAlive = false;
        }

        // Looking is not free, so not every frame.
        if (Time.time >= nextLook)
        {
            // Threat, Seen, Nearest and NearAny only change five times a second. Between looks
            // they hold the last result.
            nextLook = Time.time + 0.2f;
            Threat = Look();
        }

        // Threat 1 at Depth 0 and Strength 1 gives 0.8. Strength is capped at 1.25 here, and at
        // Depth 1 the product 1.375 clamps to 1.
        float raw = Mathf.Clamp01(Threat * Mathf.Lerp(0.8f, 1.1f, Depth) * Mathf.Min(Strength, 1.25f));
        // Rises at 0.5 per second and falls at 0.12, so 0 to 1 takes 2 seconds and back takes
        // about 8.3.
        Tension = Mathf.MoveTowards(Tension, raw, (raw > Tension ? 0.5f : 0.12f) * Time.deltaTime);

        Sky();
        Doing();
        Self();
        Turning();

        // A sound reported any time since the last Tick shows up in exactly one Tick, because
        // MadeNoise was cleared above.
        if (noisePending)
        {
            noisePending = false;
            MadeNoise = true;
            NoiseAt = noiseAt;
            NoiseWhat = noiseWhat;
        }

        // Aftermath updates lastSeenAt, which Heartbeat reads, so it has to run first.
        Aftermath();
        if (payoffAt > 0f && Time.time >= payoffAt)
        {
            payoffAt = 0f;
            Payoff = true;
        }
        Heartbeat();
    }

    // In a generated level, alive, with a camera to look through.
    private static bool InLevel()
    {
        // An intensity of zero turns the whole reading off.
        if (Strength <= 0f) return false;
        if (RunManager.instance == null || GameDirector.instance == null || LevelGenerator.Instance == null) return false;
        if (GameDirector.instance.currentState != GameDirector.gameState.Main) return false;
        if (!LevelGenerator.Instance.Generated || !SemiFunc.RunIsLevel()) return false;

        PlayerAvatar player = PlayerAvatar.instance;
        if (player == null || player.isDisabled || player.deadSet) return false;

        Cam = GameDirector.instance.MainCamera;
        return Cam != null;
    }

    /// <summary>
    /// Starts far in the past so nothing counts as seen recently before the first sighting.
    /// </summary>
    private static float lastSeenAt = -100f;

    // A heartbeat is the most unmistakable cue in the game, so it has to be earned: only
    // after sprinting away from something seen recently, down to the last of the stamina.

    private static float sprintedAt = -100f;
    private static float escapeStart, escapeEnd, escapeReady;
    private static float beatTimer;

    private static void Heartbeat()
    {
        PlayerController pc = PlayerController.instance;
        if (pc == null) return;

        if (pc.sprinting) sprintedAt = Time.time;

        // A zero maximum counts as full stamina rather than dividing by zero.
        float stamina = pc.EnergyStart > 0f ? pc.EnergyCurrent / pc.EnergyStart : 1f;

        // The run has to read as one: something seen recently, sprinting just now,
        // and stamina run low.
        if (escapeEnd <= 0f)
        {
            if (Time.time < escapeReady) return;
            if (Time.time - lastSeenAt > 20f) return;
            if (stamina > 0.3f) return;
            if (Time.time - sprintedAt > 2f) return;
            escapeStart = Time.time;
            // Lasts a while, unless the player gets their breath back first.
            escapeEnd = Time.time + Random.Range(18f, 28f);
            // Zero makes the first beat fire on the frame the escape starts.
            beatTimer = 0f;
            Plugin.Note($"heartbeat: ran from a monster, stamina {stamina:0%}");
        }

        float progress = (Time.time - escapeStart) / (escapeEnd - escapeStart);
        // Ends at its planned time, or early once stamina is back over 85% after at least 30% of
        // the run.
        if (progress >= 1f || (stamina > 0.85f && progress > 0.3f))
        {
            escapeEnd = 0f;
            escapeReady = Time.time + 30f;       // not again straight away
            return;
        }

        beatTimer -= Time.deltaTime;
        if (beatTimer > 0f) return;
        // Fast when it has not got very far, slowing toward rest as it does.
        beatTimer = 60f / Mathf.Lerp(130f, 72f, progress);
        BeatNow = true;
        BeatStrength = 1f - progress;
    }

    // A sound the player is really the cause of. Reported by others, so it is queued.
    private static bool noisePending;
    private static string noiseWhat = "";
    private static Vector3 noiseAt;

    internal static void Heard(string what, Vector3 at)
    {
        // Only the last sound reported before the next Tick is kept.
        noisePending = true;
        noiseWhat = what;
        noiseAt = at;
    }

    // ---- how the player holds themselves -------------------------------------

    private static void Self()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        PlayerController pc = PlayerController.instance;
        // Either the controller or the avatar reporting a crouch or crawl is enough. InLevel has
        // already made sure the avatar exists.
        Crouched = (pc != null && (pc.Crouching || pc.Crawling)) || player.isCrouching || player.isCrawling;

        var health = player.playerHealth;
        if (health == null) return;
        int now = health.health;
        // Floor of 1 keeps the fractions below from dividing by zero.
        int max = Mathf.Max(1, health.maxHealth);
        // Losing a fifth is one clear blow, not a scrape - and taken at the halfway mark
        // or below it, not off a full bar.
        if (lastHealth >= 0 && now > 0 && now < lastHealth && lastHealth - now >= max * 0.2f
            && now <= max * 0.5f)
        {
            BadHit = true;
            HealthLeft = (float)now / max;
        }
        lastHealth = now;
    }

    private static int lastHealth = -1;

    // ---- turning hard, on the spot -------------------------------------------
    //
    // Spinning is turning the same way, quickly: more than 135 degrees within well
    // under a second.

    private static readonly Queue<KeyValuePair<float, float>> turns = new();
    /// <summary>
    /// Signed sum of the turns in the window, so turning back and forth cancels out.
    /// </summary>
    private static float turned;
    private static float spunAt;
    private static float yawBefore;
    private static bool yawSet;

    private static void Turning()
    {
        float yaw = Cam.transform.eulerAngles.y;
        if (!yawSet)
        {
            yawSet = true;
            yawBefore = yaw;
            turns.Clear(); turned = 0f;
            return;
        }
        // DeltaAngle keeps the step within -180 to 180, so crossing 0/360 is not a full turn.
        float delta = Mathf.DeltaAngle(yawBefore, yaw);
        yawBefore = yaw;

        // A knockdown or a change of scene is not the player turning. Forget the history.
        if (PlayerAvatar.instance.isTumbling || Mathf.Abs(delta) > 100f) { turns.Clear(); turned = 0f; return; }

        turns.Enqueue(new KeyValuePair<float, float>(Time.time, delta));
        turned += delta;
        // Keeps only the last 0.7 seconds of turning in the sum.
        while (turns.Count > 0 && Time.time - turns.Peek().Key > 0.7f)
            turned -= turns.Dequeue().Value;

        if (Mathf.Abs(turned) < 135f) return;
        // At most one spin every 1.5 seconds.
        if (Time.time - spunAt < 1.5f) return;

        spunAt = Time.time;
        Spun = true;
        // The way they had been looking before the turn began.
        SpunFrom = Quaternion.Euler(0f, yaw - turned, 0f) * Vector3.forward;
        turns.Clear(); turned = 0f;
    }

    // ---- what it looks like in the sky and on the map --------------------------------
    //
    // Two players do not play the same map the same way. One is in the open, the other
    // is in a crawlspace, so which of them it is goes by looking up at the sky rather
    // than by reading which module they happen to be in.

    private static float lookedUpAt;
    private static float skyNoteAt;

    private static int skyRun;

    private static void Sky()
    {
        if (Time.time < lookedUpAt) return;
        // The sky is sampled once a second.
        lookedUpAt = Time.time + 1f;

        // Zero means the mask has not been looked up yet.
        if (skyMask == 0) skyMask = LayerMask.GetMask("Default");
        Vector3 head = Eye + Vector3.up * 0.4f;
        int open = 0;
        // Straight up, plus four rays at the compass points tilted about 25 degrees from vertical.
        // Each of those vectors is close to unit length.
        Vector3[] dirs = { Vector3.up, Quaternion.Euler(0f, 0f, 0f) * new Vector3(0.42f, 0.91f, 0f),
                           Quaternion.Euler(0f, 90f, 0f) * new Vector3(0.42f, 0.91f, 0f),
                           Quaternion.Euler(0f, 180f, 0f) * new Vector3(0.42f, 0.91f, 0f),
                           Quaternion.Euler(0f, 270f, 0f) * new Vector3(0.42f, 0.91f, 0f) };
        for (int i = 0; i < dirs.Length; i++)
            if (!Physics.Raycast(head, dirs[i], 80f, skyMask, QueryTriggerInteraction.Ignore)) open++;

        // Four of the five rays must find nothing within 80 metres.
        bool now = open >= 4;

        // One reading is not a building: a rafter, a pipe, a marked module that happens
        // to open at the top. It has to come back around before it counts.
        if (now != Outdoors) { if (++skyRun >= 2) { skyRun = 0; Outdoors = now; SteppedOut = now; if (Time.time - skyNoteAt > 20f) { skyNoteAt = Time.time; Plugin.Note(now ? "place: under the open sky" : "place: indoors again"); } } }
        else skyRun = 0;

        // A team party. "Alone" matters because a whole band tends to learn where a monster
        // is and there is nothing lonely about it - being the only one around is when it
        // tends to matter.
        bool was = Alone;
        Alone = false;
        // Recomputed every sample. In single player both stay false.
        LastAlive = false;
        if (SemiFunc.IsMultiplayer() && GameDirector.instance.PlayerList != null)
        {
            float closest = float.MaxValue;
            int others = 0, gone = 0;
            foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            {
                if (p == null || p == PlayerAvatar.instance) continue;
                others++;
                if (p.isDisabled || p.deadSet) { gone++; continue; }
                closest = Mathf.Min(closest, Vector3.Distance(p.transform.position, Eye));
            }
            // Alone means apart from the others still standing, not from everyone.
            Alone = closest < float.MaxValue && closest > 20f;
            if (Alone && !was) Strayed = true;
            // Needs at least one other player, with every one of them down.
            LastAlive = others > 0 && gone == others;
        }
    }

    // ---- frozen, or moving ----------------------------------------------------

    private static Vector3 stillAt;
    private static float stillSince;
    private static float nextBody;
    private static bool holdingLoot;

    private static void Doing()
    {
        PlayerAvatar player = PlayerAvatar.instance;

        bool now = player.physGrabber != null
            && player.physGrabber.grabbed
            && player.physGrabber.grabbedPhysGrabObject != null
            && player.physGrabber.grabbedPhysGrabObject.isValuable;
        // Only the moment of picking up a valuable counts, not holding it.
        if (now && !holdingLoot) GrabbedLoot = true;
        holdingLoot = now;

        float movedSquared = (player.transform.position - stillAt).sqrMagnitude;
        // Moving more than 0.8 metres restarts the stillness timer. Comparing squares avoids a
        // square root.
        if (movedSquared > 0.8f * 0.8f) { stillAt = player.transform.position; stillSince = Time.time; stillNoted = false; }
        // Standing still long enough that something they were not paying attention to
        // may have decided it is interested now.
        else if (!stillNoted && Time.time - stillSince > 8f) { stillNoted = true; StoodStill = true; }

        if (Time.time < nextBody) return;
        // Rooms and teammates are checked four times a second.
        nextBody = Time.time + 0.25f;

        var rooms = player.RoomVolumeCheck;
        InTruck = rooms != null && rooms.inTruck;
        if (rooms != null && rooms.CurrentRooms != null)
            foreach (var room in rooms.CurrentRooms)
            {
                if (room == null || room.Truck || room.Extraction) continue;
                if (room.Module != null && room.Module.StartRoom) continue;
                // Truck, extraction and start rooms are ignored. The first room that counts is not
                // new, only ones after it.
                if (visited.Add(room.GetInstanceID()) && visited.Count > 1) NewRoom = true;
            }

        if (GameDirector.instance.PlayerList == null) return;
        foreach (PlayerAvatar other in GameDirector.instance.PlayerList)
        {
            if (other == null || other == player) continue;
            int key = other.GetInstanceID();
            if (other.deadSet)
            {
                // Raised once per death. A revived player is removed, so dying again counts again.
                if (dead.Add(key)) TeammateDied = true;
            }
            else
            {
                dead.Remove(key);
            }

            // Going down is not the same thing as being in the body bag. Look at the
            // spot where they fell only when they have actually left it - some games
            // log a player down for a moment while a friend pulls them back up.
            if (!other.deadSet) { headSeen.Remove(key); diedTime.Remove(key); continue; }

            if (!diedTime.ContainsKey(key)) diedTime[key] = Time.time;
            if (headSeen.Contains(key)) continue;
            // Six seconds after going down before the head counts as seen.
            if (Time.time - diedTime[key] < 6f) continue;   // a second chance to be picked up
            if (!SeesHead(other)) continue;
            headSeen.Add(key);
            SawDeadFriend = true;
        }
    }

    private static bool stillNoted;

    // Whether this player is actually looking at where a friend went down. The head gets
    // spawned when they die; it is not always on screen, and looking elsewhere is not the
    // same thing as seeing it.
    private static bool SeesHead(PlayerAvatar player)
    {
        var head = player.playerDeathHead;
        if (head == null || !head.gameObject.activeInHierarchy) return false;
        // Prefers the grab object's centre point to the transform position.
        Vector3 at = head.physGrabObject != null ? head.physGrabObject.centerPoint : head.transform.position;

        // Only within 15 metres.
        if (Vector3.Distance(Eye, at) > 15f) return false;
        return Phantoms.OnScreen(at, -0.05f) && Phantoms.ClearLine(at, head.transform);
    }

    private static readonly HashSet<int> visited = new();
    private static readonly HashSet<int> dead = new();
    private static readonly HashSet<int> headSeen = new();
    private static readonly Dictionary<int, float> diedTime = new();

    private static float Look()
    {
        Seen.Clear();
        // Nearest of zero means nothing was seen. NearAny stays at MaxValue if nothing unsilenced
        // exists.
        Nearest = 0f;
        NearAny = float.MaxValue;
        float strongest = 0f;

        var enemies = EnemyDirector.instance;
        if (enemies == null || enemies.enemiesSpawned == null) return 0f;

        foreach (EnemyParent parent in enemies.enemiesSpawned)
        {
            if (parent == null || !parent.Spawned || parent.Enemy == null) continue;
            var body = parent.Enemy.CenterTransform;
            if (body == null) continue;

            float distance = Vector3.Distance(Eye, body.position);
            // Silenced by name is silenced, whether it is ahead or behind you - which
            // means it has to be decided before the distance and on-screen tests.
            if (Quiet(parent)) continue;

            // The nearest of anything not silenced, whether it can be seen or not.
            NearAny = Mathf.Min(NearAny, distance);

            // Beyond 18 metres nothing is counted as seen.
            if (distance > FarMetres) continue;
            // Something that has no shape at all is not there to be worried about.
            if (!HasShape(parent)) continue;
            if (!Phantoms.OnScreen(body.position, -0.03f)) continue;
            if (!Phantoms.ClearLine(body.position, parent.transform)) continue;

            Seen.Add(body.position);
            if (Nearest <= 0f || distance < Nearest) Nearest = distance;

            // Close reads as threatening; far away still counts, only for less.
            float closeness = 1f - Mathf.InverseLerp(NearMetres, FarMetres, distance);
            strongest = Mathf.Max(strongest, Mathf.Lerp(0.3f, 1f, closeness));
        }
        return strongest;
    }

    // Monsters silenced by name in the settings do not count, and neither does a
    // Lost Droid that has not turned yet.

    private static bool Quiet(EnemyParent parent)
    {
        // Both names are joined, so a setting can match either. Matching is a case-insensitive
        // substring test, and empty pieces such as a trailing comma are skipped.
        string name = parent.enemyName + "|" + parent.gameObject.name;
        foreach (string piece in Plugin.SilentFor.Value.Split(','))
        {
            string wanted = piece.Trim();
            if (wanted.Length > 0 && name.IndexOf(wanted, System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
        }

        // Any monster with "droid" in its name is quiet while Armed says no. Armed says no
        // whenever the droid patch was not set up.
        return Plugin.PassiveDroid.Value && name.IndexOf("droid", System.StringComparison.OrdinalIgnoreCase) >= 0
            && !Droid.Armed(parent);
    }

    // A body that is nothing but a name and an anchor is not something there is much to
    // be afraid of, which is worth knowing before going looking for a fear in it.

    private static bool HasShape(EnemyParent parent)
    {
        int who = parent.GetInstanceID();
        if (!bodies.TryGetValue(who, out Body remembered)) bodies[who] = remembered = new Body();
        // Renderers are rechecked at most every two seconds per monster. Body starts at -10 so the
        // first call always checks.
        if (Time.time - remembered.checkedAt < 2f) return remembered.hasShape;

        remembered.checkedAt = Time.time;
        remembered.hasShape = false;
        foreach (Renderer renderer in parent.GetComponentsInChildren<Renderer>())
        {
            if (renderer == null || !renderer.enabled) continue;
            // Only enabled mesh renderers on active objects count, and shadow-only ones are
            // excluded.
            if (renderer is MeshRenderer or SkinnedMeshRenderer
                && renderer.shadowCastingMode != UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly)
            {
                remembered.hasShape = true;
                break;
            }
        }
        return remembered.hasShape;
    }

    // After a proper look at it and then losing sight of it, a moment later to let it
    // sink in - not too often.
    private static void Aftermath()
    {
        if (Threat > 0f)
        {
            // Time seen adds up across separate sightings. It only resets when the aftermath fires
            // or the level changes.
            seenFor += Time.deltaTime;
            lastSeenAt = Time.time;
            afterDue = 0f;
            return;
        }
        // Needs two seconds of seeing in total.
        if (seenFor < 2f) return;
        if (Time.time < afterReady) return;

        // Fires 4 to 9 seconds after losing sight. Seeing it again cancels the wait.
        if (afterDue == 0f) { afterDue = Time.time + Random.Range(4f, 9f); return; }
        if (Time.time < afterDue) return;

        AfterNow = true;
        seenFor = 0f;
        afterDue = 0f;
        // No second aftermath for 40 seconds.
        afterReady = Time.time + 40f;
    }

    private static float seenFor;
    private static float afterDue;
    private static float afterReady;

    private static int skyMask;
}
