using AlsaTo.Core;

namespace AlsaTo.Body
{
	/// <summary>Where a bisecting wound parts the trunk: the bone and the height in its frame.</summary>
	public struct TorsoCut
	{
		/// <summary>Pelvis or Chest.</summary>
		public Bone bone;
		/// <summary>
		/// Measured in the bone's own frame, so the cut moves with the bone.
		/// </summary>
		public float y;
	}
}
