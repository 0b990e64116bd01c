using UnityEngine;

namespace GallaZo
{
	/// <summary>
	/// One score note.
	/// </summary>
	internal class Gesture
	{
		/// <summary>
		/// Score reads data.Length / 32000 as the gesture's length in seconds.
		/// </summary>
		internal float[] data;
		internal string kind;
		internal int place;
		internal bool loop;
	}
}
