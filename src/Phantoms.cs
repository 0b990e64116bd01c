using System.Collections.Generic;
using UnityEngine;

namespace GallaZo
{

// ---------------------------------------------------------------------------
//  PHANTOM MOMENTS
//
//  Things that happen just for you: a monster's own sound from somewhere
//  you are not looking, a door, a knock, lamps flickering with nothing
//  behind them, a figure standing far off. None of them are real. They
//  happen only while you are mid-level.
//
//  They are made from the live game's own sounds: the placements come
//  from LevelPathPoints, the same ones the game uses, and the imitation
//  of a monster comes from one of that monster's own recorded sounds.
// ---------------------------------------------------------------------------
internal static class Phantoms
{
	// What a monster's sound can be called when choosing a phantom sound:
	// how it walks, the little noises it makes for itself.
	static readonly System.Text.RegularExpressions.Regex Wanted = new System.Text.RegularExpressions.Regex(
		"step|moveshort|movelong|movesmall|movebig|idlebreak|breath|rustle|crack|squeak" +
		"|rattle|humm|notice|laugh|chatter|groan|sing",
		System.Text.RegularExpressions.RegexOptions.IgnoreCase);
	// The call to answer with: something alive that you would notice.
	static readonly System.Text.RegularExpressions.Regex Calls = new System.Text.RegularExpressions.Regex(
		"notice|idlebreak|groan|laugh|chatter|sing|humm|breath",
		System.Text.RegularExpressions.RegexOptions.IgnoreCase);

	// Things it never is: ones that only make sense sat on the creature
	// itself, or that break the mood when heard from nowhere.
	static readonly System.Text.RegularExpressions.Regex Unwanted = new System.Text.RegularExpressions.Regex(
		"loop|attack|hurt|death|die|stun|explo|global|local|jump|land|kick|punch|hit" +
		"|shoot|laser|spawn|music|vo$",
		System.Text.RegularExpressions.RegexOptions.IgnoreCase);

	// Which of a component type's sounds are safe to play from air.
	static readonly Dictionary<System.Type, System.Reflection.FieldInfo[]>
		soundFields = new Dictionary<System.Type, System.Reflection.FieldInfo[]>();

	class Voice { internal Sound sound; internal string label; internal bool steps; }
	static readonly List<Voice> voices = new List<Voice>();
	static int voicesFor = -1;
	// Sounds played a little later, so steps come out as a sequence.
	struct Queued { internal float at; internal Sound sound; internal Vector3 where; }
	static readonly List<Queued> queue = new List<Queued>();

	static PhysGrabHinge[] doors;

	static int levelId;

	static readonly List<string> recent = new List<string>();
	// Which trick was last played, so the next one is never the same.
	// 0 figure, 1 sound, 2 door, 3 knock, 4 light.
	static int lastKind = -1;
	// The phantom figure currently standing, if any.
	static Figure figure;
	static readonly RaycastHit[] hits = new RaycastHit[16];

	internal static void Tick()
	{
		if (!Dread.Active)
		{
			Clear();
			// With levelId at 0, the id check below does a full reset once the player is active
			// again.
			levelId = 0;
			return;
		}

		int id = LevelGenerator.Instance.GetInstanceID();
		// A different LevelGenerator instance means a new level. Every per-level cache is reset
		// here: voicesFor at -1 forces a rebuild, and doors at null forces a fresh search.
		if (id != levelId) { Clear(); levelId = id; voices.Clear(); voicesFor = -1; recent.Clear(); doors = null; }

		// Walked from the end so RemoveAt does not shift entries that have not been checked yet.
		for (int i = queue.Count - 1; i >= 0; i--)
			if (Time.time >= queue[i].at)
			{
				PlayCopy(queue[i].sound, queue[i].where, 1f);
				queue.RemoveAt(i);
			}

		if (figure != null && !figure.Tick()) figure = null;

		// After a moment has paid off, and once all is quiet again, a
		// follow-up.
		bool payoff = Dread.Payoff;
		// Cleared on every tick, even when the conditions below fail, so a payoff that is not
		// followed up at once is dropped rather than kept for later.
		Dread.Payoff = false;
		if (payoff && Dread.Threat <= 0f && !Loom.Hunting && Score.Silent(2f) && !Score.Held)
		{
			Plugin.Note("follow-up to the last moment:");
			Fire("follow-up");
		}
	}

	internal static bool Now(string why) => Fire(why);

	// A monster's call from further off, as if answering; a door if no
	// monster has one.
	internal static bool Answer()
	{
		if (!Plugin.PhantomSounds.Value) return false;
		FindVoices();
		List<Voice> call = voices.FindAll(v => Calls.IsMatch(v.label));
		List<Voice> pool = call.Count > 0 ? call : voices;
		// With no monster sound at all, a door from further off takes its place.
		if (pool.Count == 0) return TryDoor(12f, 22f, "phantom answer: a door");

		Voice voice = pool[UnityEngine.Random.Range(0, pool.Count)];
		Vector3 where = HiddenPoint(15f, 26f);
		float d = Vector3.Distance(where, Dread.Eye);
		if (voice.steps)
		{
			// The int Range excludes the upper bound, so this gives 3 to 5 steps.
			int n = UnityEngine.Random.Range(3, 6);
			float gap = UnityEngine.Random.Range(0.4f, 0.6f);
			for (int i = 0; i < n; i++)
				queue.Add(new Queued { at = Time.time + i * gap, sound = voice.sound, where = where });
		}
		else if (!PlayCopy(voice.sound, where, 1f)) return false;
		Plugin.Note($"phantom answer: {voice.label} at {d:0} m");
		return true;
	}

	static void Clear()
	{
		queue.Clear();
		Dread.Payoff = false;
		if (figure != null) figure.Remove();
		figure = null;
	}

	// Weighted between the kinds, then down the list if one has nothing
	// to work with: a door with none in range should not end it.
	// figure, sound, door, knock, light: sounds and lights most often,
	// a door and a knock rarest. Shares out of 100.
	static readonly int[] weights = { 20, 25, 15, 15, 25 };

	static bool Fire(string why)
	{
		// Weighted order, with the one played last left until the end so
		// the same trick is never twice in a row.
		List<int> order = new List<int>();
		List<int> pool = new List<int> { 0, 1, 2, 3, 4 };
		// Removing -1 on the first call does nothing, so all five kinds are in the draw.
		pool.Remove(lastKind);
		while (pool.Count > 0)
		{
			int total = 0;
			foreach (int k in pool) total += weights[k];
			int r = UnityEngine.Random.Range(0, total);
			// The break right after Remove is required: changing the list while its foreach is
			// still running would throw. Example with lastKind 1: total is 20+15+15+25 = 75, and r
			// = 30 passes the figure (30-20 = 10) and lands on the door (10-15 < 0).
			foreach (int k in pool) { r -= weights[k]; if (r < 0) { order.Add(k); pool.Remove(k); break; } }
		}
		// The last kind goes in only as a final fallback, after every other kind has failed.
		if (lastKind >= 0) order.Add(lastKind);

		foreach (int kind in order)
		{
			bool done = kind == 0 ? TryFigure() :
			            kind == 1 ? TrySound() :
			            kind == 2 ? TryDoor() :
			            kind == 3 ? TryKnock() :
			            TryLights();
			if (done) { lastKind = kind; return true; }
		}
		Plugin.Note("phantom: nothing could be done this time (" + why + ")");
		return false;
	}

	// A monster's own sound, chosen from those not heard lately, so two in
	// a row are not the same one.
	static bool TrySound()
	{
		if (!Plugin.PhantomSounds.Value) return false;
		FindVoices();
		if (voices.Count == 0) return false;
		List<Voice> fresh = voices.FindAll(v => !recent.Contains(v.label));
		Voice voice = fresh.Count > 0 ? fresh[UnityEngine.Random.Range(0, fresh.Count)]
			: voices[UnityEngine.Random.Range(0, voices.Count)];
		recent.Add(voice.label);
		// The window holds at most min(5, voices-1) labels. With 3 voices, the last 2 are kept, so
		// the third is the only fresh one. With 1 voice, the window is 0 and the label is dropped
		// at once.
		if (recent.Count > Mathf.Min(5, voices.Count - 1)) recent.RemoveAt(0);

		Vector3 where = HiddenPoint(5f, 13f);
		float d = Vector3.Distance(where, Dread.Eye);
		if (voice.steps)
		{
			// Steps come closer, one after another.
			Vector3 towards = Dread.Eye - where; towards.y = 0f;
			// Falls back to a fixed direction when the point is straight above or below the eye,
			// where the flattened vector is about zero.
			towards = towards.sqrMagnitude > 0.01f ? towards.normalized : Vector3.forward;
			int n = UnityEngine.Random.Range(3, 7);
			float gap = UnityEngine.Random.Range(0.38f, 0.6f);
			for (int i = 0; i < n; i++)
				queue.Add(new Queued { at = Time.time + i * gap, sound = voice.sound, where = where + towards * (0.7f * i) });
		}
		else if (!PlayCopy(voice.sound, where, 1f)) return false;
		Plugin.Note($"phantom sound: {voice.label} at {d:0} m");
		return true;
	}

	// Gathers the wanted sounds of every monster in the level, again only
	// when the number of monsters has changed.
	static void FindVoices()
	{
		EnemyDirector director = EnemyDirector.instance;
		if (director == null || director.enemiesSpawned == null) return;
		// Rebuilt only when the count changes. If monsters are swapped but the count stays the
		// same, the old list is kept.
		if (director.enemiesSpawned.Count == voicesFor) return;
		voicesFor = director.enemiesSpawned.Count;
		voices.Clear();

		foreach (EnemyParent enemy in director.enemiesSpawned)
		{
			if (enemy == null) continue;
			foreach (MonoBehaviour behaviour in enemy.GetComponentsInChildren<MonoBehaviour>(true))
			{
				if (behaviour == null) continue;
				System.Type type = behaviour.GetType();
				// Cached per component type, empty arrays included, so each type is reflected over
				// only once.
				if (!soundFields.TryGetValue(type, out System.Reflection.FieldInfo[] fields))
				{
					List<System.Reflection.FieldInfo> found = new List<System.Reflection.FieldInfo>();
					foreach (System.Reflection.FieldInfo field in type.GetFields(System.Reflection.BindingFlags.Instance
						| System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public))
					{
						if (field.FieldType == typeof(Sound) && Wanted.IsMatch(field.Name) && !Unwanted.IsMatch(field.Name))
							found.Add(field);
					}
					soundFields[type] = fields = found.ToArray();
				}
				foreach (System.Reflection.FieldInfo field in fields)
				{
					Sound sound = field.GetValue(behaviour) as Sound;
					if (sound != null && Usable(sound))
						voices.Add(new Voice
						{
							sound = sound,
							label = enemy.enemyName + " " + field.Name,
							steps = field.Name.IndexOf("step", System.StringComparison.OrdinalIgnoreCase) >= 0
						});
				}
			}
		}
		Plugin.Note($"phantom sounds: {voices.Count} to choose from in this level");
	}

	// Has clips to play and is not a kind of sound heard from nowhere.
	static bool Usable(Sound sound)
	{
		if (sound == null || sound.Sounds == null || sound.Sounds.Length == 0) return false;
		foreach (AudioClip clip in sound.Sounds)
			if (clip == null) return false;
		return sound.Type != AudioManager.AudioType.Global
			&& sound.Type != AudioManager.AudioType.Cutscene
			&& sound.Type != AudioManager.AudioType.Persistent;
	}

	// Plays a copy of the game's own sound at a place, fully positional.
	internal static bool PlayCopy(Sound own, Vector3 where, float volume)
	{
		if (!Usable(own) || AudioManager.instance == null) return false;
		// A new Sound, so forcing SpatialBlend, Doppler and the offscreen values here leaves the
		// monster's own Sound as it was.
		Sound copy = new Sound
		{
			Sounds = own.Sounds,
			Type = own.Type,
			Volume = own.Volume,
			VolumeRandom = own.VolumeRandom,
			Pitch = own.Pitch,
			PitchRandom = own.PitchRandom,
			SpatialBlend = 1f,
			Doppler = 0f,
			ReverbMix = own.ReverbMix,
			FalloffMultiplier = own.FalloffMultiplier,
			OffscreenVolume = 1f,
			OffscreenFalloff = 1f
		};
		// A null result means nothing played, and the caller then counts the trick as not done.
		return copy.Play(where, volume, 1.5f, 1f, 1f) != null;
	}

	// A door's own sound from one in range that is out of view.
	static bool TryDoor(float min = 5f, float max = 14f, string label = "phantom door")
	{
		if (!Plugin.PhantomSounds.Value) return false;
		// Found once per level. Hinges destroyed since then show up as null and are skipped.
		if (doors == null) doors = UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None);

		List<PhysGrabHinge> near = new List<PhysGrabHinge>();
		foreach (PhysGrabHinge hinge in doors)
		{
			if (hinge == null || hinge.dead || hinge.broken || hinge.hingeAudio == null) continue;
			Vector3 at = hinge.transform.position;
			float d = Vector3.Distance(at, Dread.Eye);
			if (d < min || d > max || OnScreen(at, 0.1f)) continue;
			near.Add(hinge);
		}
		if (near.Count == 0) return false;

		PhysGrabHinge door = near[UnityEngine.Random.Range(0, near.Count)];
		HingeAudio audio = door.hingeAudio;
		Sound[] sounds = { audio.Open, audio.Close, audio.moveLoopEnd };
		// Starts at a random sound and wraps, so each of the three is tried once. For example,
		// first = 2 tries moveLoopEnd, then Open, then Close.
		int first = UnityEngine.Random.Range(0, sounds.Length);
		for (int i = 0; i < sounds.Length; i++)
		{
			if (PlayCopy(sounds[(first + i) % sounds.Length], door.transform.position, 1f))
			{
				Plugin.Note($"{label}: at {Vector3.Distance(door.transform.position, Dread.Eye):0} m");
				return true;
			}
		}
		return false;
	}

	// A valuable's own impact sound, as if something knocked it, sometimes
	// twice.
	static bool TryKnock()
	{
		if (!Plugin.PhantomSounds.Value || ValuableDirector.instance == null) return false;

		List<ValuableObject> near = new List<ValuableObject>();
		foreach (ValuableObject valuable in ValuableDirector.instance.valuableList)
		{
			if (valuable == null || valuable.audioPreset == null) continue;
			Vector3 at = valuable.transform.position;
			float d = Vector3.Distance(at, Dread.Eye);
			if (d < 5f || d > 13f || OnScreen(at, 0.1f)) continue;
			near.Add(valuable);
		}
		if (near.Count == 0) return false;

		ValuableObject chosen = near[UnityEngine.Random.Range(0, near.Count)];
		Vector3 where = chosen.transform.position;
		if (!PlayCopy(UnityEngine.Random.value < 0.7f ? chosen.audioPreset.impactLight : chosen.audioPreset.impactMedium, where, 1f))
			return false;
		if (UnityEngine.Random.value < 0.4f)
			queue.Add(new Queued { at = Time.time + UnityEngine.Random.Range(0.25f, 0.6f), sound = chosen.audioPreset.impactLight, where = where });
		Plugin.Note($"phantom knock: at {Vector3.Distance(where, Dread.Eye):0} m");
		return true;
	}

	// One lamp, a run of lamps coming towards you, or everything around.
	static bool TryLights()
	{
		if (!Plugin.LightFlicker.Value) return false;
		float pick = UnityEngine.Random.value;
		if (pick < 0.4f)
		{
			float length = UnityEngine.Random.Range(1.2f, 3f);
			if (Lights.Single(length))
			{
				Plugin.Note($"phantom flicker: one lamp, {length:0.0} s");
				return true;
			}
		}
		// A pick under 0.4 whose single lamp fails falls through to here. That gives about 40% one
		// lamp, 30% a run and 30% all around; the last two always report success.
		if (pick < 0.7f)
		{
			Vector3 from = HiddenPoint(10f, 18f);
			// The run stops 3 m short of the eye. HiddenPoint's 10 m minimum keeps the start
			// beyond that.
			Vector3 to = Vector3.MoveTowards(Dread.Eye, from, 3f);
			Lights.Walk(from, to, UnityEngine.Random.Range(0.35f, 0.6f));
			Plugin.Note($"phantom flicker: a run of lamps from {Vector3.Distance(from, Dread.Eye):0} m");
			return true;
		}
		float burst = UnityEngine.Random.Range(0.8f, 2.2f);
		Lights.Burst(Dread.Eye, 12f, burst);
		Plugin.Note($"phantom flicker: all around, {burst:0.0} s");
		return true;
	}

	// A copy of one of the level's own monsters, standing far off.
	static bool TryFigure()
	{
		// Only one figure stands at a time.
		if (!Plugin.PhantomFigures.Value || figure != null) return false;
		EnemyDirector director = EnemyDirector.instance;
		if (director == null || director.enemiesSpawned == null || director.enemiesSpawned.Count == 0) return false;
		if (!FigurePoint(out Vector3 where)) return false;

		EnemyParent model = director.enemiesSpawned[UnityEngine.Random.Range(0, director.enemiesSpawned.Count)];
		if (model == null) return false;
		figure = Figure.Make(model, where);
		if (figure == null) return false;
		Plugin.Note($"phantom figure: {model.enemyName} at {Vector3.Distance(where, Dread.Eye):0} m");
		return true;
	}

	internal static bool OnScreen(Vector3 point, float margin)
	{
		Vector3 v = Dread.Cam.WorldToViewportPoint(point);
		// z > 0 keeps points behind the camera out. A positive margin widens the box past the
		// screen edges, and a negative one narrows it.
		return v.z > 0f && v.x > -margin && v.x < 1f + margin && v.y > -margin && v.y < 1f + margin;
	}

	internal static bool ClearLine(Vector3 to)
	{
		return !Physics.Linecast(Dread.Eye, to, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore);
	}

	// Nothing in the way but the body itself and players.
	internal static bool ClearLine(Vector3 to, Transform body)
	{
		Vector3 way = to - Dread.Eye;
		float d = way.magnitude;
		// A very short line counts as clear, which also avoids dividing by a near-zero length.
		if (d < 0.05f) return true;
		int mask = SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player");
		// Shares the 16-slot buffer, so hits past 16 are not seen. Every returned hit is checked,
		// not only the first, because RaycastNonAlloc does not return hits in order.
		int count = Physics.RaycastNonAlloc(Dread.Eye, way / d, hits, d, mask, QueryTriggerInteraction.Ignore);
		for (int i = 0; i < count; i++)
		{
			RaycastHit h = hits[i];
			if (h.collider == null || h.collider.transform.IsChildOf(body)) continue;
			// Player colliders on other layers are skipped here as well, by tag or by a
			// PlayerTumble on the hit object.
			if (h.transform.CompareTag("Player") || h.transform.GetComponent<PlayerTumble>() != null) continue;
			return false;
		}
		return true;
	}

	// Nothing in the way but players, nor anything within slack of the end.
	internal static bool ClearLine(Vector3 to, float slack)
	{
		Vector3 way = to - Dread.Eye;
		float d = way.magnitude;
		// A line no longer than the slack counts as clear.
		if (d <= slack) return true;
		int mask = SemiFunc.LayerMaskGetVisionObstruct() & ~LayerMask.GetMask("Player");
		int count = Physics.RaycastNonAlloc(Dread.Eye, way / d, hits, d, mask, QueryTriggerInteraction.Ignore);
		for (int i = 0; i < count; i++)
		{
			RaycastHit h = hits[i];
			// Hits near the end are ignored. For example, d = 10 and slack = 1 ignores anything
			// from 9 m onwards.
			if (h.collider == null || h.distance >= d - slack) continue;
			if (h.transform.CompareTag("Player") || h.transform.GetComponent<PlayerTumble>() != null) continue;
			return false;
		}
		return true;
	}

	// A point on the level's paths in range and out of view, behind you
	// where there is one; straight behind you if there is none.
	static Vector3 HiddenPoint(float min, float max)
	{
		List<Vector3> behind = new List<Vector3>();
		List<Vector3> aside = new List<Vector3>();
		Vector3 forward = Dread.Cam.transform.forward;
		foreach (LevelPoint p in LevelGenerator.Instance.LevelPathPoints)
		{
			if (p == null) continue;
			// Lifted one metre. Both the view test and the returned point use the lifted position.
			Vector3 at = p.transform.position + Vector3.up;
			float d = Vector3.Distance(at, Dread.Eye);
			if (d < min || d > max || OnScreen(at, 0.05f)) continue;
			(Vector3.Dot(forward, at - Dread.Eye) < 0f ? behind : aside).Add(at);
		}
		List<Vector3> points = behind.Count > 0 ? behind : aside;
		if (points.Count > 0) return points[UnityEngine.Random.Range(0, points.Count)];

		Vector3 back = -forward; back.y = 0f;
		// The fallback lies straight behind on the flat at mid-range, e.g. 9 m for 5 to 13. If you
		// look straight up or down, the flattened back is about zero, so world back is used.
		return Dread.Eye + (back.sqrMagnitude > 0.01f ? back.normalized : Vector3.back) * ((min + max) * 0.5f);
	}

	// Where a figure can stand: far off, about level with you, out of view
	// now but in plain sight once you turn, and away from anyone real.
	static bool FigurePoint(out Vector3 where)
	{
		where = Vector3.zero;
		List<Vector3> points = new List<Vector3>();
		foreach (LevelPoint p in LevelGenerator.Instance.LevelPathPoints)
		{
			if (p == null) continue;
			Vector3 at = p.transform.position;
			float d = Vector3.Distance(at, Dread.Eye);
			// Within 3 m of eye height, so the figure is about level with you.
			if (d < 9f || d > 22f || Mathf.Abs(at.y - Dread.Eye.y) > 3f) continue;
			// The view test is made 1.2 m up the body: out of view now, but in plain sight once
			// you turn.
			if (OnScreen(at + Vector3.up, 0.1f) || !ClearLine(at + Vector3.up * 1.2f) || NearSomeone(at)) continue;
			points.Add(at);
		}
		if (points.Count == 0) return false;
		where = points[UnityEngine.Random.Range(0, points.Count)];
		return true;
	}

	// A player within six metres or a monster within eight.
	static bool NearSomeone(Vector3 at)
	{
		if (GameDirector.instance.PlayerList != null)
		{
			foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
			{
				if (player == null) continue;
				// These are squared distances: 36 = 6², 64 = 8².
				if ((player.transform.position - at).sqrMagnitude < 36f) return true;
			}
		}
		foreach (EnemyParent enemy in EnemyDirector.instance.enemiesSpawned)
		{
			if (enemy == null || !enemy.Spawned || enemy.Enemy == null || enemy.Enemy.CenterTransform == null) continue;
			if ((enemy.Enemy.CenterTransform.position - at).sqrMagnitude < 64f) return true;
		}
		return false;
	}
}
// ---------------------------------------------------------------------------
//  PHANTOM FIGURE
//
//  A copy of one of the level's own monsters, made from its own meshes,
//  standing still far off. It goes once it has been seen, or when it has
//  been left unseen too long or come too close to.
// ---------------------------------------------------------------------------
internal class Figure
{
	GameObject root;
	List<Mesh> baked;
	Vector3 centre;
	float born;
	float seen;
	float hold;
	bool slips;
	bool noticed;

	internal static Figure Make(EnemyParent model, Vector3 where)
	{
		if (model.Enemy == null || model.Enemy.CenterTransform == null) return null;
		Transform body = model.EnableObject != null ? model.EnableObject.transform : model.transform;

		// Stood on the ground under the model, not left floating.
		Vector3 foot = model.Enemy.CenterTransform.position + Vector3.down;
		if (Physics.Raycast(model.Enemy.CenterTransform.position, Vector3.down, out RaycastHit floor, 5f,
			SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
			foot = floor.point;

		GameObject r = new GameObject("GallaZo Figure");
		// The root is placed at the foot before parts are parented. Parts keep their world offsets
		// from the ground, so moving the root later puts the feet on the chosen point.
		r.transform.position = foot;

		int parts = 0;
		// Meshes baked here, destroyed together with the figure.
		List<Mesh> made = new List<Mesh>();
		try
		{
		foreach (Renderer src in body.GetComponentsInChildren<Renderer>(true))
		{
			if (src == null || !src.enabled || !SwitchedOn(src.transform, body)) continue;
			if (src.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly) continue;
			Mesh mesh = null;
			if (src is MeshRenderer)
			{
				MeshFilter mf = src.GetComponent<MeshFilter>();
				if (mf != null) mesh = mf.sharedMesh;
			}
			else if (src is SkinnedMeshRenderer smr && smr.sharedMesh != null)
			{
				mesh = new Mesh();
				// Listed before baking, so a throw mid-bake still gets the mesh destroyed.
				made.Add(mesh);
				// Captures the pose the monster is in right now.
				smr.BakeMesh(mesh, true);
			}
			if (mesh == null) continue;

			GameObject part = new GameObject("part");
			part.transform.SetParent(r.transform, false);
			part.transform.position = src.transform.position;
			part.transform.rotation = src.transform.rotation;
			// lossyScale works as a local scale because the root is unscaled.
			part.transform.localScale = src.transform.lossyScale;
			part.AddComponent<MeshFilter>().sharedMesh = mesh;
			MeshRenderer mr = part.AddComponent<MeshRenderer>();
			mr.sharedMaterials = src.sharedMaterials;
			mr.shadowCastingMode = src.shadowCastingMode;
			mr.receiveShadows = src.receiveShadows;
			parts++;
		}
		}
		catch (System.Exception ex)
		{
			Plugin.Log.LogWarning("Figure could not be copied: " + ex.Message);
			// With no parts, the check below removes everything made so far.
			parts = 0;
		}

		// Moved to where it stands, level with the ground, turned towards you.
		Vector3 ahead = model.Enemy.CenterTransform.forward; ahead.y = 0f;
		Vector3 towards = Dread.Eye - where; towards.y = 0f;
		r.transform.position = where;
		// Turns the root by the angle from the model's facing to the direction of the eye, so the
		// copy faces you.
		if (ahead.sqrMagnitude > 0.01f && towards.sqrMagnitude > 0.01f)
			r.transform.rotation = Quaternion.AngleAxis(
				Vector3.SignedAngle(ahead, towards, Vector3.up), Vector3.up);

		// Checked before it is trusted.
		Bounds bounds = new Bounds(where, Vector3.zero);
		bool started = false;
		foreach (MeshRenderer mr in r.GetComponentsInChildren<MeshRenderer>())
		{
			if (!started) { bounds = mr.bounds; started = true; }
			else bounds.Encapsulate(mr.bounds);
		}
		// Too flat, too tall or too wide, or standing a long way off from
		// where it should: not shown, and nothing is left in the level.
		if (parts == 0 || !started || bounds.size.y < 0.3f || bounds.size.y > 7f ||
			bounds.size.x > 8f || bounds.size.z > 8f || Vector3.Distance(bounds.center, where) > 5f)
		{
			new Figure { root = r, baked = made }.Remove();
			return null;
		}


		// The centre is taken once, since the figure never moves.
		return new Figure { root = r, baked = made, centre = bounds.center,
			born = Time.time,
			hold = UnityEngine.Random.Range(0.5f, 1.3f),
			slips = UnityEngine.Random.value < 0.5f };
	}

	// Whether a renderer is actually being drawn: the model keeps parts
	// switched off when not in use.
	static bool SwitchedOn(Transform part, Transform within)
	{
		// Checking activeSelf only up to the body ignores whether the body itself is active.
		for (Transform t = part; t != null && t != within; t = t.parent)
			if (!t.gameObject.activeSelf) return false;
		return true;
	}

	// Returns false once it has gone either way.
	internal bool Tick()
	{
		if (root == null) return false;
		float d = Vector3.Distance(centre, Dread.Eye);
		// Seen: inside the view, just short of its edges, with nothing in
		// the way.
		bool on = Phantoms.OnScreen(centre, -0.02f) && Phantoms.ClearLine(centre);
		// seen only grows, so glances add up over time.
		if (on) seen += Time.deltaTime;

		// Some stay a while when looked at from afar: up to six seconds
		// more, then they go as the others do, or as soon as you look away.
		if (on && d >= 6f && slips && seen >= hold)
		{
			noticed = true;
			// For slipping figures: once hold is reached at 6 m or more, the figure stays until
			// hold + 6 s of watching. After that it goes through the vanish below.
			if (seen < hold + 6f) return true;
		}
		else if (noticed && !on)
		{
			Plugin.Note($"phantom figure: seen for {seen:0.0} s, gone on looking away");
			Remove();
			return false;
		}
		// For the others: the figure goes once enough time has been watched, or at once when seen
		// within 6 m.
		if (on && (seen >= hold || d < 6f))
		{
			// Goes while watched, and the lamps nearby flicker as it goes.
			Lights.Burst(centre, 9f, 0.7f);
			if (UnityEngine.Random.value < 0.5f && AudioScare.instance != null)
				AudioScare.instance.PlaySoft();
			Plugin.Note($"phantom figure: seen for {seen:0.0} s, gone");
			Remove();
			return false;
		}
		// Left unseen: half a minute, or until you come close.
		if (!on && (Time.time - born > 30f || d < 5f))
		{
			Plugin.Note("phantom figure: left unseen");
			Remove();
			return false;
		}
		return true;
	}

	internal void Remove()
	{
		if (root != null) UnityEngine.Object.Destroy(root);
		// Safe to call twice, because everything is nulled after it is destroyed.
		root = null;
		if (baked != null) foreach (Mesh m in baked) if (m != null) UnityEngine.Object.Destroy(m);
		baked = null;
	}
}
}
