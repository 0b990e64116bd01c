using System.Collections.Generic;
using UnityEngine;

namespace GallaZo
{
	/// <summary>
	/// The part that decides what you hear while a run is in progress.
	///
	/// Tension comes from threats: a sound when one is first spotted, when it closes in, while it keeps
	/// watching, and after it has passed. Between threats the silence is broken now and then, and the
	/// place itself has a quiet sound of its own.
	///
	/// It never plays over the heartbeat or the Loom's chase, and it drops away while you hide.
	/// </summary>
	internal static class Score
	{
		/// <summary>
		/// Scales every score volume.
		/// </summary>
		private const float Gain = 0.7f;
		private const float Gap = 4f;
		/// <summary>
		/// Seconds between meetings and before "still watching".
		/// </summary>
		private const float EncounterGap = 10f;

		// Tension has two voices so one can fade while the next begins; place has one.
		private static Voice[] fear, place;
		private static AudioSource beat, breath, alone, tick, tune;

		// A faint tick somewhere behind you, at most twice a level, when nothing has been seen for a
		// while and nothing else is happening.
		private static AudioClip breathClip, aloneClip, tickClip, tuneClip;
		private static int ticks;
		private static Vector3 tickAt;
		private static float spinAt, spinReady, spinNoteAt;

		/// <summary>
		/// level is the gesture's own volume; fade is a 0 to 1 multiplier that Fade moves each
		/// frame.
		/// </summary>
		private class Voice
		{
			internal AudioSource source;
			internal AudioClip clip;
			internal float level, fade;
			internal bool leaving;
			// Sight voices stop when nothing is seen, outdoors voices stop indoors.
			internal Tie tie;
		}
		private enum Tie { None, Sight, Outdoors }

		// Each moment has its own gestures, and the next one is picked ahead of time so it can be
		// prepared before it is needed. The farther a threat is when spotted, the lower the sound.
		private static readonly Moment SpotFar = new Moment("spotted far off", "contrabass", "contrabass", "bowed-low");
		private static readonly Moment SpotMid = new Moment("spotted", "bowed", "bowed", "tape-bowed", "pulse");
		private static readonly Moment SpotNear = new Moment("spotted close", "bowed", "tremolo");
		private static readonly Moment Closing  = new Moment("closing in", "tremolo", "pulse");
		private static readonly Moment Watching = new Moment("still watching", "bowed-low", "bowed-pair", "swell", "pulse");
		private static readonly Moment After    = new Moment("after", "bend", "bend", "bowed-low", "contrabass", "deep");
		private static readonly Moment Died     = new Moment("a teammate died", "music-box-died", "bowed-fall", "rumble");
		private static readonly Moment DeadFriend = new Moment("saw a dead teammate", "glass");

		// What breaks a long silence, chosen by what just happened.
		private static readonly Moment Strayed  = new Moment("strayed from the team", "contrabass", "bowed-low", "deep");
		private static readonly Moment NewRoom  = new Moment("a room for the first time", "bowed", "tape-bowed");
		private static readonly Moment Loot     = new Moment("picked up loot", "pulse", "bowed");
		private static readonly Moment Still    = new Moment("stood still", "bowed", "swell", "deep");
		private static readonly Moment Passed   = new Moment("it passed you by", "bowed-low", "bend", "contrabass");
		private static readonly Moment FalseAlarm = new Moment("false alarm", "build");

		// The world's own sounds. Room and Settle get their kinds from the level.
		private static readonly Moment Wind     = new Moment("stepped outside", "wind");
		/// <summary>
		/// Room and Settle start with no kinds; NewLevel fills them before anything arms them.
		/// </summary>
		private static readonly Moment Room     = new Moment("entered a room");
		private static readonly Moment Settle   = new Moment("stood still");
		private static readonly Moment[] All =
			{ SpotFar, SpotMid, SpotNear, Closing, Watching, After, Died, DeadFriend, Strayed, NewRoom,
			  Loot, Still, Passed, FalseAlarm, Wind, Room, Settle };
		internal static Place Here = new Place();

		private sealed class Moment
		{
			internal readonly string name;
			internal string[] kinds;
			internal string next, last;
			// No kind is repeated back to back.
			internal Moment(string name, params string[] kinds) { this.name = name; this.kinds = kinds; }
		}

		/// <summary>
		/// Starting at -100 means the first sighting always clears EncounterGap and gets its sound.
		/// </summary>
		private static float lastSeen = -100f, meetEnd = -100f;     // a meeting with a monster, for between-sightings calm
		private static float quietSince, calmSince, breakAfter, placeAt, windAt, diedAt, friendAt, levelStart;
		internal static bool Held => hiding || Time.time < holdUntil;

		private static bool escaping, hunted;
		private static bool hiding;
		private static float hideLostAt;
		// Keeps "after" from playing right after hiding has ended.
		private static float afterSkipUntil;
		private static float holdUntil;
		// A false alarm: the sound stops short and nothing comes.
		private static float cutAt;
		// How long to wait before the next false alarm.
		private static float falseReady;
		// Your own sounds bringing something over, with its own clock.
		private static float answerAt, answerReady;

		// Which level the place was set up for.
		private static int levelId;
		/// <summary>
		/// Repeats weigh the pick. A damp wood place gives eight kinds, three of them "drip", so
		/// drip is 3 in 8 before the no-repeat filter.
		/// </summary>
		internal static string[] RoomKinds(Place p)
		{
			List<string> kinds = new List<string>();
			switch (p.material)
			{
				case "wood":  kinds.AddRange(new[] { "creak", "creak", "creak", "groan", "ticks" }); break;
				case "metal": kinds.AddRange(new[] { "groan", "groan", "far-thuds", "far-thuds" }); break;
				case "stone": kinds.AddRange(new[] { "ticks", "ticks", "groan", "deep" }); break;
				case "earth": kinds.AddRange(new[] { "ticks", "ticks", "creak", "deep" }); break;
				default:      kinds.AddRange(new[] { "creak", "groan", "ticks" }); break;
			}
			if (p.damp) kinds.AddRange(new[] { "drip", "drip", "drip" });
			return kinds.ToArray();
		}

		internal static void Tick()
		{
			if (!Synth.Ready()) return;
			if (fear == null) Build();
			Route();

			// NewLevel resets only when the level instance changes, so calling it each frame is
			// cheap.
			if (Dread.Active) NewLevel();

			float tension = Plugin.TensionOn.Value ? Plugin.TensionVolume.Value : 0f;
			float place = Plugin.PlaceOn.Value ? Plugin.PlaceVolume.Value : 0f;
			// Fading runs before the early returns below, so voices keep fading while hiding,
			// hunted or between levels.
			Fade(fear, tension * Duck() * Gain);
			Fade(Score.place, place * Gain);
			Body(tension);

			// Silent measures from here, so any sound still playing keeps pushing the quiet window
			// forward.
			if (Playing(fear) || Playing(Score.place)) quietSince = Time.time;
			if (!Dread.Active) { hiding = false; return; }

			Encounter();
			Cut();
			bool crouched = Hiding(tension);

			bool it = Loom.Hunting || Loom.Level > 0.1f;
			// A beat volume of 0.5 falls to 0.175 while crouched.
			if (Dread.Escaping && Dread.BeatNow && tension > 0f && !it) beat.PlayOneShot(Synth.Beat, Mathf.Lerp(0.15f, 0.5f, Dread.BeatStrength) * tension * Gain * (crouched ? 0.35f : 1f));
			if (crouched) { calmSince = Time.time; return; }
			if (it)
			{
				// hunted and escaping only detect the change, so Leave runs once on entry, not
				// every frame.
				if (!hunted) Leave("the Loom's drone");
				hunted = true;
				calmSince = Time.time;
				return;                            // nothing else while it is after you
			}
			hunted = false;

			if (Dread.Escaping)
			{
				if (!escaping) Leave("the heartbeat");
				escaping = true;
				calmSince = Time.time;
				return;
			}
			escaping = false;

			// At most one of these acts per frame, in this order, and the place sound comes last.
			if (tension > 0 && Fear()) return;
			if (Answer()) return;
			if (Break()) return;
			if (tension > 0 && Turned()) return;
			if (place > 0) Surroundings();
		}

		// Crouched with a monster in sight hides you, and everything drops. The Loom is never hidden
		// from. Once you stand up or the monster has been gone a while, the sound comes back and
		// "it passed you by" may play.
		private static bool Hiding(float volume)
		{
			// Off, or muted: nothing to hide.
			if (volume <= 0f)
			{
				if (hiding) Hush.Back(1f);
				hiding = false;
				return false;
			}
			bool threat = Dread.Threat > 0f;
			if (!hiding)
			{
				if (!Dread.Crouched || !threat || Loom.Hunting) return false;
				hiding = true;
				hideLostAt = 0f;
				Leave("hiding");
				Hush.Down(0.8f);
				Plugin.Note($"hiding: crouched with a monster in sight at {Dread.Nearest:0} m, everything drops");
				return true;
			}
			if (Loom.Hunting)
			{
				hiding = false;
				Hush.Back(1.5f);
				Plugin.Note("hiding: over, the Loom is after you");
				return false;
			}
			// A monster still in sight or near keeps you hidden; otherwise count how long it has been gone.
			if (threat || Dread.NearAny < 10f) hideLostAt = 0f;
			else if (hideLostAt <= 0f) hideLostAt = Time.time;
			float gone = hideLostAt > 0f ? Time.time - hideLostAt : 0f;
			if (!Dread.Crouched)
			{
				hiding = false;
				Hush.Back(2.5f);
				// Standing after it has been gone a moment counts as it passing.
				if (gone >= 1.5f) return Release();
				Plugin.Note("hiding: stood up while it was still about");
				return false;
			}
			// Crouching on keeps you hidden until it has been gone 3 s.
			if (gone < 3f) return true;
			hiding = false;
			Hush.Back(4f);
			Release();
			return false;
		}

		private static bool Release()
		{
			// Set even when no sound can play, so "after" still stays quiet for 30 s.
			afterSkipUntil = Time.time + 30f;
			calmSince = Time.time;
			if (!Plugin.TensionOn.Value || Plugin.TensionVolume.Value <= 0f) return false;
			bool played = Calm(Passed, 0.45f, Tie.None, "", "hiding");
			if (!played) Plugin.Note("hiding: it passed (no sound ready)");
			return played;
		}

		// The end of a false alarm: the sound is cut to silence.
		private static void Cut()
		{
			if (cutAt > 0f && Time.time >= cutAt)
			{
				cutAt = 0f;
				Hush.Cut(UnityEngine.Random.Range(2.5f, 4f), 6f);
				Plugin.Note($"false alarm: cut to silence, nothing more for {holdUntil - Time.time:0} s");
			}
		}

		// Something answering a noise you made, a few seconds later.
		private static bool Answer()
		{
			// Only when you make a noise and nothing is about already.
			if (Dread.MadeNoise && answerAt <= 0 && Time.time >= answerReady && !meeting
			    && Dread.Threat <= 0f && !Dread.InTruck && !Held)
			{
				// A chance first, so it is not every little thing.
				answerReady = Time.time + 8f;
				// answerReady moves 8 s on whether or not the 60% roll succeeds.
				if (UnityEngine.Random.value < 0.6f) { answerAt = Time.time + UnityEngine.Random.Range(3f, 6f); Plugin.Note($"your own noise ({Dread.NoiseWhat}): something will answer in {answerAt - Time.time:0} s"); }
				else Plugin.Note($"your own noise ({Dread.NoiseWhat}): no answer this time");
			}
			if (answerAt <= 0f || Time.time < answerAt) return false;
			if (meeting || Dread.Threat > 0f || Loom.Hunting || Held)
			{
				answerAt = 0f;
				return false;
			}
			// Wait out whatever else holds the channel, but not for long.
			if (Playing(fear) || Breathing) { if (Time.time < answerAt + 6f) return false; }
			// Cleared before the phantom is tried, so a failed answer is not retried.
			answerAt = 0f;
			answerReady = Time.time + Dread.Wait(60f, 120f);
			if (!Phantoms.Answer()) return false;
			calmSince = Time.time;
			return true;
		}

		// When you turn round, now and then a faint tick behind you, and only while everything is quiet.
		private static bool Turned()
		{
			if (Dread.Spun)
			{
				// At most two ticks a level, never in the first 60 s, and only after 5 s unseen
				// and 4 s of silence.
				bool ready = ticks < 2 && spinAt <= 0f && Time.time >= spinReady && Time.time - levelStart > 60f
				    && !meeting && Dread.Threat <= 0f && Dread.SinceSeen > 5f && !Dread.InTruck
				    && !Held && Silent(Gap);
				if (!ready)
				{
					// Turning round again while waiting pushes the next chance back.
					if (Time.time < spinReady) spinReady += 30f;
					if (Time.time - spinNoteAt > 30f)
					{
						spinNoteAt = Time.time;
						Plugin.Note($"turned round: nothing (next chance in {Mathf.Max(0f, spinReady - Time.time):0} s)");
					}
				}
				else if (UnityEngine.Random.value < 0.35f && tickClip != null)
				{
					spinAt = Time.time + UnityEngine.Random.Range(0.9f, 1.4f);
					// Between 2 and 3.5 units from the eye along SpunFrom, 0.3 below.
					tickAt = Dread.Eye + Dread.SpunFrom * UnityEngine.Random.Range(2f, 3.5f) + Vector3.down * 0.3f;
				}
				else spinReady = Time.time + 20f;
			}
			if (spinAt <= 0f || Time.time < spinAt) return false;
			spinAt = 0f;
			// Checked again when the tick is due, since a threat may have appeared in the
			// meantime.
			if (meeting || Dread.Threat > 0f || Held || !Silent(2f)) return false;
			tick.transform.position = tickAt;
			tick.PlayOneShot(tickClip, 0.55f * Plugin.TensionVolume.Value);
			ticks++;
			spinReady = Time.time + Dread.Wait(180f, 360f);
			Plugin.Note($"turned round: a faint tick behind you ({ticks} this level)");
			// The played clip is destroyed once it has played and a new one requested, so Body
			// takes a fresh tick for the next time.
			UnityEngine.Object.Destroy(tickClip, tickClip.length);
			tickClip = null;
			Synth.Want("tick");
			calmSince = Time.time;
			return true;
		}
		private static float aloneLevel;
		private static bool lastAlive, meeting, closed, watched;
		private static float meetStart, firstMetres;

		private static bool Breathing => breath != null && breath.isPlaying;

		// The sounds laid under everything: a low note while you are the last one alive, with a broken
		// music-box tune once when it begins. The low note drops away while the Loom hunts and halves
		// while you hide.
		private static void Body(float volume)
		{
			// Each clip is taken lazily every frame until Synth has one ready.
			if (tickClip == null)
			{
				Gesture tg = Synth.Take("tick");
				if (tg != null) tickClip = Synth.Clip("sytevel tick", tg.data);
			}
			if (tuneClip == null)
			{
				Gesture t = Synth.Take("music-box-tune");
				if (t != null) tuneClip = Synth.Clip("sytevel music box", t.data);
			}
			if (aloneClip == null)
			{
				Gesture g = Synth.Take("alone");
				if (g != null) { aloneClip = Synth.Clip("sytevel alone", g.data); alone.clip = aloneClip; }
			}

			bool wanted = Dread.Active && Dread.LastAlive && volume > 0f;
			if (wanted != lastAlive)
			{
				lastAlive = wanted;
				Plugin.Note(wanted ? "last one alive: the low note begins" : "last one alive: the low note ends");
				// The broken tune once, never while it hunts or while you hide.
				if (wanted && tuneClip != null && !Loom.Hunting && !hiding)
				{
					tune.clip = tuneClip;
					// Volume is set once when the tune starts and does not follow later slider
					// changes.
					tune.volume = 0.5f * volume * Gain;
					tune.Play();
					Plugin.Note("last one alive: a broken music-box tune");
				}
			}
			float target = wanted ? (Loom.Hunting || Loom.Level > 0.1f ? 0f : hiding ? 0.5f : 1f) : 0f;
			// A full rise takes 6 s and a full fall 3 s; dropping from 1 to 0.5 when hiding takes
			// 1.5 s.
			aloneLevel = Mathf.MoveTowards(aloneLevel, target, Time.deltaTime / (target > aloneLevel ? 6f : 3f));
			alone.volume = aloneLevel * 0.35f * volume * Gain;
			if (aloneLevel > 0.001f && !alone.isPlaying && alone.clip != null) alone.Play();
			else if (aloneLevel <= 0.001f && alone.isPlaying) alone.Stop();
		}

		// A meeting is a monster seen and then not, until it has been gone long enough that the next
		// sighting should get its own sound. The first sighting of a meeting plays a sound picked by
		// distance.
		private static void Encounter()
		{
			if (Dread.Threat > 0f)
			{
				lastSeen = Time.time;
				calmSince = Time.time;
				if (!meeting && Time.time - meetEnd > EncounterGap)
				{
					meeting = true;
					closed = watched = false;
					meetStart = Time.time;
					firstMetres = Dread.Nearest;
					bool tensionOn = (Plugin.TensionOn.Value ? Plugin.TensionVolume.Value : 0f) > 0f;
					if (tensionOn && !Loom.Hunting && !Dread.Escaping && !Dread.Crouched)
					{
						// The farther it is, the lower and quieter the sound.
						Moment o = firstMetres > 12f ? SpotFar : firstMetres > 6f ? SpotMid : SpotNear;
						// 4 m or nearer gives 0.9, 18 m or farther 0.5; at 11 m, close is 0.5 and
						// the level 0.7.
						float close = 1f - Mathf.InverseLerp(4f, 18f, firstMetres);
						Urgent(o, Mathf.Lerp(0.5f, 0.9f, close), Tie.Sight, $" at {firstMetres:0} m");
						return;
					}
				}
				else if (!meeting)
				{
					// Seen again too soon after the last meeting ended.
					meeting = true;
				}
			}
			else if (meeting && Time.time - lastSeen > 8f)
			{
				// A meeting ends 8 s after the last sighting, and a new sighting needs another 10
				// s past that, so 18 s unseen in all before it gets a sound.
				meeting = false;
				meetEnd = Time.time;
			}
		}

		// A "closing in" when the monster has got clearly nearer, and "still watching" once it has
		// been there for a while. Each at most once per meeting.
		private static bool Fear()
		{
			if (meeting && Dread.Threat > 0f)
			{
				// Needs both under 9 m and under 60% of the first distance: first seen at 10 m, it
				// must come within 6 m. A zero distance never counts.
				if (!closed && Dread.Nearest > 0f && Dread.Nearest < 9f && Dread.Nearest < firstMetres * 0.6f)
				{
					closed = true;
					return Urgent(Closing, 0.85f, Tie.Sight, $" from {firstMetres:0} to {Dread.Nearest:0} m");
				}
				if (!watched && Time.time - meetStart > EncounterGap && !Playing(fear))
				{
					watched = true;
					return Calm(Watching, 0.55f, Tie.Sight);
				}
			}

			// A quieter sound after a threat, unless hiding has just ended.
			if (Dread.AfterNow && Time.time >= afterSkipUntil)
				return Calm(After, 0.55f, Tie.None);

			// Somebody died, heard a moment later; a dead friend you can see is its own note.
			if (Dread.TeammateDied) diedAt = Time.time + UnityEngine.Random.Range(2f, 4f);
			// Skipped during a meeting, but diedAt is still cleared, so the death sound is lost,
			// not delayed.
			if (diedAt > 0 && Time.time >= diedAt) { diedAt = 0; if (!meeting) return Urgent(Died, 0.6f, Tie.None, ""); }

			if (Dread.SawDeadFriend) friendAt = Time.time + UnityEngine.Random.Range(0.6f, 1.2f);
			if (friendAt > 0 && Time.time >= friendAt) { friendAt = 0; if (!meeting && Dread.Threat <= 0) return Urgent(DeadFriend, 0.5f, Tie.None, ""); }
			return false;
		}

		// Breaking a long silence, at most one thing at a time: a phantom, a false alarm that stops
		// short, or a sound for what just happened.
		private static bool Break()
		{
			// Only the first matching reason is used, in this order.
			Moment why = Dread.Strayed ? Strayed : Dread.NewRoom ? NewRoom : Dread.GrabbedLoot ? Loot : Dread.StoodStill ? Still : null;
			if (why == null || meeting || Dread.InTruck || Dread.Tension > 0.05f || Held) return false;
			// Picked once and kept until a break happens, so the wait does not re-roll each frame.
			if (breakAfter <= 0) breakAfter = Dread.Wait(80f, 160f);
			if (Time.time - calmSince < breakAfter || !Silent(Gap)) return false;
			breakAfter = 0f;

			bool played = false;
			bool tension = Plugin.TensionOn.Value && Plugin.TensionVolume.Value > 0f;
			// Below 0.4 a phantom (40%); 0.4 to 0.62 a false alarm (22%) when allowed; anything
			// else, or a phantom that fails, falls to the reason's own sound.
			float roll = UnityEngine.Random.value;
			if (roll < 0.4f)
			{
				Plugin.Note($"break the silence ({why.name}): a phantom");
				played = Phantoms.Now(why.name);
			}
			// A false alarm builds up and is cut short, with its own clock.
			else if (roll < 0.62f && tension && Time.time >= falseReady
			         && Calm(FalseAlarm, 0.6f, Tie.None, "", $"break the silence ({why.name})"))
			{
				// The cut lands at the end of the build, then 20 to 35 s of hold follow.
				cutAt = Time.time + FalseAlarmLength();
				holdUntil = cutAt + UnityEngine.Random.Range(20f, 35f);
				falseReady = Time.time + Dread.Wait(240f, 420f);
				calmSince = Time.time;
				// Returns early, so a false alarm never calls PayoffLater.
				return true;
			}
			if (!played && tension) played = Calm(why, 0.45f, Tie.None, "", "break the silence");
			if (!played) return false;
			calmSince = Time.time;
			Dread.PayoffLater();
			return true;
		}

		// How long the false alarm's build plays, so the cut lands at its end.
		private static float FalseAlarmLength()
		{
			// Matches the name Start gives the clip, "sytevel " plus the kind; renaming
			// FalseAlarm's kind makes this fall back to 6 s.
			foreach (Voice v in fear)
				if (v.source.isPlaying && !v.leaving && v.clip != null
				    && v.clip.name == "sytevel build")
					return v.clip.length / Mathf.Max(0.5f, v.source.pitch);
			return 6f;
		}

		// The world's own sound, chosen by what is around you. Silent while anything else is going on.
		private static void Surroundings()
		{
			if (meeting || Dread.Tension > 0.1f || Held || !Silent(Gap)) return;

			if (Dread.Outdoors)
			{
				// Wind belongs to outside: when you step out, then again now and then out there.
				if (Dread.SteppedOut || Time.time >= windAt)
				{
					if (Time.time >= placeAt)
					{
						// windAt moves on only if the wind played, so a wind that is not ready is
						// tried again next frame.
						if (Play(place, Wind, UnityEngine.Random.Range(0.6f, 1f), Tie.Outdoors,
						         0.6f, Dread.SteppedOut ? "place sound (stepped outside)" : "place sound (still outside)") > 0)
							windAt = Time.time + Dread.Wait(35f, 70f);
					}
				}
				return;
			}

			if (Time.time < placeAt) return;
			// 40% on a new room, 50% when standing still, each only once placeAt has passed.
			if (Dread.NewRoom && UnityEngine.Random.value < 0.4f)
				Play(place, Room, UnityEngine.Random.Range(0.6f, 1f), Tie.None, 0.6f, "place sound (entered a room)");
			else if (Dread.StoodStill && UnityEngine.Random.value < 0.5f)
				Play(place, Settle, UnityEngine.Random.Range(0.5f, 0.8f), Tie.None, 0.6f, "place sound (stood still)");
		}

		// ---- voices -------------------------------------------------------------

		// Used by the quirks to decide whether they can act without talking over the score.
		internal static bool Silent(float seconds)
		{
			// False before Build, so nothing acts until the voices exist.
			return fear != null && !Playing(fear) && !Playing(place) && !Breathing && Time.time - quietSince >= seconds;
		}

		// The tension comes down while the game's own monster music is playing.
		internal static float Duck()
		{
			if (MusicEnemyNear.instance == null) return 1f;
			// Monster music at volume 0.25 or more brings tension to 0.4; at 0.1, to 0.76.
			return 1f - 0.6f * Mathf.Clamp01(MusicEnemyNear.instance.Volume * 4f);
		}

		private static void NewLevel()
		{
			int id = LevelGenerator.Instance.GetInstanceID();
			if (id == levelId) return;
			levelId = id;

			Level lv = LevelGenerator.Instance.Level;
			Here = Place.For(lv != null ? lv.name : "", id);
			Synth.SetPlace(Here);
			// Must run before the Arm loop below, since Arm needs at least one kind to pick from.
			Room.kinds = RoomKinds(Here);
			Settle.kinds = Here.damp ? new[] { "deep", "drip", "drip" } : new[] { "deep", "deep", "ticks" };
			foreach (Moment m in All) Arm(m);

			// meetEnd and lastSeen go back to -100 so the first sighting in the new level gets its
			// sound.
			meeting = false; meetEnd = lastSeen = -100f;
			quietSince = calmSince = levelStart = Time.time;
			diedAt = friendAt = breakAfter = 0f;
			// No place sound for the first 20 s of a level.
			placeAt = Time.time + 20f;
			windAt = 0f;
			hiding = false;
			spinAt = answerAt = cutAt = holdUntil = afterSkipUntil = hideLostAt = 0f;
			falseReady = Time.time + Dread.Wait(120f, 240f);
			answerReady = Time.time + 20f;
			spinReady = Time.time + 60f;
			ticks = 0;

			breath.Stop();
			alone.Stop(); alone.clip = null;
			tune.Stop(); tune.clip = null;
			aloneLevel = 0f;
			// These clips were made for the last level and are destroyed before new ones are
			// taken.
			if (breathClip != null) UnityEngine.Object.Destroy(breathClip);
			if (aloneClip != null) UnityEngine.Object.Destroy(aloneClip);
			if (tickClip != null)  UnityEngine.Object.Destroy(tickClip);
			if (tuneClip != null) UnityEngine.Object.Destroy(tuneClip);
			tuneClip = null;
			tickClip = null;
			aloneClip = breathClip = null;
			Synth.Want("tick");
			// The last-alive note and tune are only requested in multiplayer.
			if (SemiFunc.IsMultiplayer()) { Synth.Want("alone"); Synth.Want("music-box-tune"); }
			Plugin.Note("place: " + Here.Describe());
		}

		// The next kind for a moment, decided ahead of time and never the one just played.
		private static void Arm(Moment moment)
		{
			List<string> pick = new List<string>();
			foreach (string kind in moment.kinds) if (kind != moment.last) pick.Add(kind);
			// Moments with one kind, like Wind, would have nothing left, so they may repeat.
			if (pick.Count == 0) pick.AddRange(moment.kinds);
			moment.next = pick[UnityEngine.Random.Range(0, pick.Count)];
			Synth.Want(moment.next);
		}

		private static bool Urgent(Moment m, float level, Tie tie, string detail)
		{
			Gesture g = Synth.Take(m.next);
			// A gesture not yet made is requested, and nothing fades or plays this frame.
			if (g == null) { if (!Synth.Pending(m.next)) Synth.Want(m.next); return false; }
			// An urgent moment fades out whatever was playing.
			Leave(m.name);
			return Start(fear, m, g, level, tie, 0.35f, m.name + detail);
		}

		// Calm moments wait for the tension voices and the breath to be free; they only push the
		// place sound aside.
		private static bool Calm(Moment m, float level, Tie tie, string detail = "", string label = null)
		{
			if (Playing(fear) || Breathing) return false;
			Gesture g = Synth.Take(m.next);
			if (g == null) { if (!Synth.Pending(m.next)) Synth.Want(m.next); return false; }
			foreach (Voice v in place)
			{
				if (v.source.isPlaying) v.leaving = true;
			}
			return Start(fear, m, g, level, tie, 0.35f, (label != null ? $"{label} ({m.name})" : m.name) + detail);
		}

		// Returns how long the gesture is; the next place sound waits until it has finished.
		private static float Play(Voice[] pool, Moment m, float level, Tie tie, float pan, string why)
		{
			if (Playing(pool)) return 0f;
			Gesture g = Synth.Take(m.next);
			if (g == null) { if (!Synth.Pending(m.next)) Synth.Want(m.next); return 0f; }
			Start(pool, m, g, level, tie, pan, why);
			// data.Length / Synth.Rate is read as seconds: a 64000-long gesture is 2 s, and the next
			// place sound waits 6 s.
			placeAt = Time.time + Gap + g.data.Length / (float)Synth.Rate;
			return g.data.Length / (float)Synth.Rate;
		}

		// Takes a free voice, otherwise one that is already leaving, never one still playing.
		private static bool Start(Voice[] pool, Moment m, Gesture g, float level, Tie tie, float pan, string why)
		{
			Voice v = null;
			// Takes the last free voice in the pool.
			foreach (Voice c in pool) if (!c.source.isPlaying) v = c;
			if (v == null)
			{
				foreach (Voice c in pool) if (c.leaving) v = c;
				if (v == null) return false;
				// A leaving voice is cut off at once instead of finishing its fade.
				v.source.Stop();
			}

			Drop(v);
			v.clip = Synth.Clip("sytevel " + g.kind, g.data);
			// Outdoor sounds fade in; everything else starts at full.
			v.level = level; v.fade = tie == Tie.Outdoors ? 0f : 1f; v.leaving = false;
			v.tie = tie;
			v.source.clip = v.clip;
			// ±0.35 for tension sounds, ±0.6 for place sounds.
			v.source.panStereo = UnityEngine.Random.Range(-pan, pan);
			// Up to 3% off pitch, which also changes length; FalseAlarmLength allows for it.
			v.source.pitch = UnityEngine.Random.Range(0.97f, 1.03f);
			v.source.volume = 0f;
			v.source.Play();

			m.last = g.kind;
			// The next kind is armed and requested right away, so it is ready before it is needed.
			Arm(m);
			Plugin.Note($"{why}: {g.kind} ({g.data.Length / (float)Synth.Rate:0} s)");
			return true;
		}

		private static void Leave(string forWhat)
		{
			bool any = false;
			foreach (Voice v in fear) if (v.source.isPlaying && !v.leaving) { v.leaving = any = true; }
			foreach (Voice v in place) if (v.source.isPlaying && !v.leaving) { v.leaving = any = true; }
			if (any) Plugin.Note("fading out for " + forWhat);
		}

		private static bool Playing(Voice[] pool)
		{
			// A leaving voice does not count, so a fading sound never blocks a new one.
			foreach (Voice v in pool) if (v.source.isPlaying && !v.leaving) return true;
			return false;
		}

		// A leaving voice fades out over 0.7 seconds, others move over 1.5 (3 outdoors), and a
		// sighting voice fades once nothing has been seen for a few seconds.
		private static void Fade(Voice[] pool, float gain)
		{
			foreach (Voice v in pool)
			{
				// A voice that has stopped by itself gives back its clip here.
				if (!v.source.isPlaying) { Drop(v); v.leaving = false; continue; }
				float wanted =
					!Dread.Active || v.leaving ? 0f :
					v.tie == Tie.Sight ? (Time.time - lastSeen < 3f ? 1f : 0f) :
					v.tie == Tie.Outdoors ? (Dread.Outdoors ? 1f : 0f) : 1f;
				float speed = v.leaving ? 0.7f : v.tie == Tie.Outdoors ? 3f : 1.5f;
				v.fade = Mathf.MoveTowards(v.fade, wanted, Time.deltaTime / speed);
				v.source.volume = v.level * v.fade * gain;
				// Fully faded voices are stopped and their clip destroyed.
				if (v.fade <= 0.001f && wanted <= 0f) { v.source.Stop(); v.leaving = false; Drop(v); }
			}
		}

		/// <summary>
		/// Each play makes its own clip with Synth.Clip, and this is where it is destroyed.
		/// </summary>
		private static void Drop(Voice voice)
		{
			if (voice.clip == null) return;
			voice.source.clip = null;
			UnityEngine.Object.Destroy(voice.clip);
			voice.clip = null;
		}

		// ---- setup --------------------------------------------------------------

		private static void Build()
		{
			// Hidden and kept across scene loads, so the score survives level changes.
			GameObject go = new GameObject("GallaZo Sound");
			go.hideFlags = HideFlags.HideAndDontSave;
			UnityEngine.Object.DontDestroyOnLoad(go);

			fear = new Voice[2];
			for (int i = 0; i < fear.Length; i++) fear[i] = new Voice { source = Source(go) };
			place = new Voice[1];
			for (int i = 0; i < place.Length; i++) place[i] = new Voice { source = Source(go) };
			beat = Source(go);
			beat.volume = 1f;
			breath = Source(go);
			alone = Source(go);
			alone.loop = true;
			tune = Source(go);
			// The tick has its own object because it is moved to a 3D position; the others stay
			// 2D.
			GameObject tg = new GameObject("GallaZo Tick");
			tg.hideFlags = HideFlags.HideAndDontSave;
			UnityEngine.Object.DontDestroyOnLoad(tg);
			tick = Source(tg);
			tick.spatialBlend = 1f;
			tick.rolloffMode = AudioRolloffMode.Logarithmic;
			tick.minDistance = 1f;
			tick.maxDistance = 12f;
			tick.volume = 1f;
		}

		internal static AudioSource Source(GameObject go)
		{
			AudioSource s = go.AddComponent<AudioSource>();
			s.loop = false;
			s.playOnAwake = false;
			s.spatialBlend = 0f;
			// Starts silent; Fade and Body set volumes every frame.
			s.volume = 0f;
			s.priority = 20;
			s.dopplerLevel = 0f;
			s.reverbZoneMix = 0f;
			return s;
		}

		// The game's music bus for the beat and tension, its sound bus for place sounds, the breath
		// and the tick, so the game's volume settings apply. Retried each frame until the
		// AudioManager is there.
		private static void Route()
		{
			if (AudioManager.instance == null) return;
			var music = AudioManager.instance.MusicMasterGroup;
			var sfx = AudioManager.instance.SoundMasterGroup;
			// The beat's group doubles as a marker that routing is done; until the music group
			// exists this retries each frame.
			if (music == null || beat.outputAudioMixerGroup == music) return;
			foreach (var v in fear) v.source.outputAudioMixerGroup = music;
			// Falls back to the music bus when there is no sound bus.
			foreach (var v in place) v.source.outputAudioMixerGroup = sfx != null ? sfx : music;
			beat.outputAudioMixerGroup = music;
			alone.outputAudioMixerGroup = music;
			tune.outputAudioMixerGroup = music;
			breath.outputAudioMixerGroup = sfx != null ? sfx : music;
			tick.outputAudioMixerGroup = sfx != null ? sfx : music;
		}
	}
}
