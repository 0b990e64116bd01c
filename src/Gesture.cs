using UnityEngine;

namespace GallaZo
{
	/// <summary>
	/// One score note.
	/// </summary>
	internal class Gesture
	{
		/// <summary>
		/// Score reads data.Length / Synth.Rate as the gesture's length in seconds.
		/// </summary>
		internal float[] data;
		internal string kind;
		internal int place;
		internal bool loop;
	}
}
