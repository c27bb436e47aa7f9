using System.Collections.Generic;
using AlsaTo.Combat;
using AlsaTo.Config;
using AlsaTo.Core;
using AlsaTo.Feedback;
using AlsaTo.Net;
using UnityEngine;

namespace AlsaTo.Body
{
	// Per-player visuals. Bones that don't exist on the mannequin stay null and are skipped.
	// Limb severing and bodies are handled by Mannequin / Corpse — this class is the thin layer
	// between gameplay and those.
	public sealed class AvatarView : MonoBehaviour
	{
		private const int LocalBodyLayer = Layers.LocalHidden;
		private const int GroundLayer = Layers.Default;
		/// <summary>
		/// Once this many sites exist, AddSite drops the oldest.
		/// </summary>
		private const int MaxSites = 48;
		private const int AspirationMask = Organs.AirwayMask; // organ bits whose wounds make the victim cough blood

		private static readonly int s_BaseColor = Shader.PropertyToID("_BaseColor");
		[Tooltip("Indexed by Bone.")]
		public Transform[] bones = new Transform[(int)Bone.Count];
		[Tooltip("Kinematic capsule (RemoteBody layer) that blocks the local CharacterController on remote avatars.")]
		public CapsuleCollider bodyBlocker;
		public Mannequin mannequin;
		public Color aliveColor = new Color(0.74f, 0.72f, 0.69f), deadColor = new Color(0.30f, 0.29f, 0.28f), botColor = new Color(0.62f, 0.66f, 0.74f);
		[System.NonSerialized] public ulong ownerId;
		[System.NonSerialized] public ushort lifeId;

		private MaterialPropertyBlock m_Block;
		private readonly Skeleton m_Prev = new Skeleton();
		private bool m_IsBot, m_Dead, m_LocalHuman;
		private float m_PrevTime;
		private bool m_HasPrev;
		public float BloodPressure { get; private set; } = 1f; // for pumping the player while the heart lives
		private float m_Pallor;                                // smoothed, drives the tint
		// ---- anatomy: death & shock ----
		private bool m_Eviscerated;
		private int m_CoughsLeft;
		private float m_NextCough;
		private bool m_Froth;
		private bool m_CoughMarked;
		// ---- pain ----
		private float m_Pain, m_PainHold, m_WinceUntil;
		private readonly FootTrack[] m_Feet = new FootTrack[2];
		private float m_FaceJaw, m_FaceLids, m_FaceBrows, m_FaceMouth;
		private float m_NextBlink, m_BlinkUntil;
		private PlayerVoice m_Voice;
		private bool m_VoiceLooked;
		// ---- limbs & bleeding ----
		private DismemberState m_Dismember;
		private float m_BleedRate;
		private float m_NextDrip;
		private static readonly Bone[] s_SpatterBones = { Bone.ForearmR, Bone.ForearmL, Bone.ForearmR, Bone.ForearmL, Bone.UpperArmR, Bone.UpperArmL, Bone.Chest, Bone.Chest, Bone.Head };
		// wound locations relative to their bone, for drips
		private struct WoundSite { public Bone bone; public Vector3 local; public bool bandaged; public bool bound; }
		private readonly List<WoundSite> m_Sites = new List<WoundSite>();
		private BeltKit m_Belt;

		private struct FootTrack { public Vector3 last, lastPrint; public bool has, moving; public float blood; }

		private void Awake()
		{
			// Flesh geometry only where it's drawn — a dedicated server reads bone poses, not meshes.
			if (mannequin != null && !DedicatedServer.Active) mannequin.Build(GameConfig.Instance.avatar);
		}

		public void Apply(Skeleton s)
		{
			// Only bones present in both arrays are posed.
			for (int i = 0; i < bones.Length && i < s.bones.Length; i++)
			{
				Transform t = bones[i];
				if (t == null) continue;
				// The outgoing pose is kept for BoneVelocity before it is overwritten.
				m_Prev.bones[i] = new BonePose(t.position, t.rotation);
				t.SetPositionAndRotation(s.bones[i].position, s.bones[i].rotation);
			}
			// The velocity divides by this frame's delta, which assumes one Apply per frame.
			m_PrevTime = Time.deltaTime;
			m_HasPrev = true;
			// A remote avatar blocks the local player's CharacterController with a narrow kinematic
			// capsule on its own layer — whatever path the body takes, the core collision solve enforces it.
			if (mannequin != null) mannequin.PoseChanged();
			if (bodyBlocker != null && bodyBlocker.enabled)
			{
				Vector3 head = s[Bone.Head].position;
				Vector3 feet = (s[Bone.FootL].position + s[Bone.FootR].position) * 0.5f;
				// The height runs from the feet to the head plus 12 cm, at least 0.6 m. With the
				// head at 1.7 and the feet at 0.1, the height is 1.72.
				float h = Mathf.Max(0.6f, head.y - feet.y + 0.12f);
				Transform bt = bodyBlocker.transform;
				// The capsule base sits 7 cm below the feet, under the pelvis. An identity
				// rotation keeps it upright however the body leans.
				bt.position = new Vector3(s[Bone.Pelvis].position.x, feet.y - 0.07f, s[Bone.Pelvis].position.z);
				bt.rotation = Quaternion.identity;
				bodyBlocker.height = h;
				// The center is half the height, so the capsule starts at the transform.
				bodyBlocker.center = new Vector3(0f, h * 0.5f, 0f);
			}
		}

		// Velocity of a jointed part, from the last two frames — used for impacts.
		public Vector3 BoneVelocity(Bone b)
		{
			// Velocity is zero before the first Apply and when the stored delta is near zero.
			if (!m_HasPrev || m_PrevTime <= 0.0001f) return Vector3.zero;
			return (bones[(byte)b].position - m_Prev.bones[(byte)b].position) / m_PrevTime;
		}

		// Hand curl from the controller's grip and trigger.
		public void SetHandPose(Hand hand, float grip, float trigger, bool holding, Transform held = null)
		{
			if (mannequin != null)
				mannequin.SetHandPose(hand, grip, trigger, holding, Time.deltaTime, held);
		}
		// Index-finger tip, first knuckle and pointing axis on the owner's mannequin.
		// False without a mannequin.
		public bool IndexFinger(Hand hand, out Vector3 tip, out Vector3 knuckle, out Vector3 along)
		{
			tip = knuckle = along = default;
			return mannequin != null && mannequin.IndexFinger(hand, out tip, out knuckle, out along);
		}

		public void SetOwnerView(bool localHuman, bool isBot)
		{
			m_IsBot = isBot;
			m_LocalHuman = localHuman;
			// Own head & the RenderHead slots hide — you're always looking out of them.
			if (mannequin != null) mannequin.ownHead = localHuman;
			if (mannequin != null)
				foreach (Renderer r in mannequin.OwnerHiddenRenderers)
					if (r != null) r.gameObject.layer = localHuman ? LocalBodyLayer : gameObject.layer;
			if (bodyBlocker != null) bodyBlocker.enabled = !localHuman;
			// This reapplies the blocker, skin and tint for the new owner flags.
			SetDead(m_Dead);
		}

		// Base color of the current state (dead → bot → alive). Flat-colour fallback; the skinned rig
		// colours every sample from SkinTone with m_Pallor.
		public Color SkinColor
		{
			get
			{
				if (mannequin != null && mannequin.IsSkinned)
					return m_Dead ? mannequin.SkinTone * 0.8f : mannequin.SkinTone;
				return m_Dead ? deadColor : (m_IsBot ? botColor : aliveColor);
			}
		}
		private Color BodyTint
		{
			get
			{
				Color c = mannequin != null && mannequin.IsSkinned
					? (m_Dead ? new Color(0.72f, 0.70f, 0.70f) : (m_IsBot ? new Color(0.9f, 0.93f, 1f) : Color.white))
					: (m_Dead ? deadColor : (m_IsBot ? botColor : aliveColor));
				// A dead body, or one with no pallor, keeps its base colour. Otherwise it is
				// lerped toward c scaled by the config's pallor colour.
				return m_Dead || m_Pallor <= 0f ? c : Color.Lerp(c, c * GameConfig.Instance.gore.pallor, m_Pallor);
			}
		}

		public void SetVitals(float healthFraction, float bleedRate = 0f)
		{
			m_BleedRate = Mathf.Max(0f, bleedRate);
			healthFraction = Mathf.Clamp01(healthFraction);
			// Health of 0.05 or less gives 0.2, and 0.7 or more gives 1. Health of 0.375 gives
			// InverseLerp 0.5, SmoothStep 0.5, so 0.6.
			BloodPressure = m_Dead ? 0f : Mathf.Lerp(0.2f, 1f, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.05f, 0.7f, healthFraction)));
			Vector2 band = GameConfig.Instance.gore.pallorHealth;
			float target = Mathf.Clamp01(Mathf.InverseLerp(band.x, band.y, healthFraction));
			// Small changes are skipped, but crossing to or from zero pallor always retints.
			if (Mathf.Abs(target - m_Pallor) < 0.03f && (target > 0f) == (m_Pallor > 0f)) return;
			m_Pallor = target;
			ApplyTint();
		}

		// Build the mannequin for this body type — flesh geometry lives in the clients, like a character system.
		public void SetBodyType(BodyType type)
		{
			if (mannequin == null || DedicatedServer.Active) return;
			if (mannequin.Built && mannequin.bodyType == type) return; // nothing to rebuild
			mannequin.SetBodyType(type);
			// Rebuilt renderers need the owner layers and dead state applied again.
			SetOwnerView(m_LocalHuman, m_IsBot);
		}

		// The remains this avatar left behind, if any.
		public Corpse CurrentCorpse { get; private set; }

		public void SetDead(bool dead)
		{
			m_Dead = dead;
			m_CoughsLeft = 0;
			m_Belt?.SetVisible(!dead); // the webbing hides while dead and shows again on respawn
			if (dead) m_BleedRate = 0f;
			if (!dead)
			{
				// Per-life state is cleared only on respawn. Death keeps the sites and face for
				// the corpse.
				if (mannequin != null) mannequin.CloseSkin(); // the old skeleton is going away — release it first
				m_Feet[0] = m_Feet[1] = default;
				CurrentCorpse = null;
				m_Eviscerated = false;
				m_CoughMarked = false;
				m_Froth = false;
				m_Sites.Clear();
				m_Pain = m_PainHold = m_WinceUntil = 0f;
				m_FaceJaw = m_FaceLids = m_FaceBrows = 0f;
				if (mannequin != null && mannequin.HasFace) mannequin.SetFace(0f, 0f, 0f, 0f);
			}
			// A living body keeps at least 0.2, the floor of SetVitals' range.
			BloodPressure = dead ? 0f : Mathf.Max(BloodPressure, 0.2f);
			// While dead the live skin doesn't render — the corpse stands in for it.
			if (dead && mannequin != null) mannequin.HideInside();
			if (mannequin != null)
				foreach (Renderer r in mannequin.SkinRenderers)
					if (r != null) r.forceRenderingOff = dead;
			if (bodyBlocker != null) bodyBlocker.enabled = !dead && !m_LocalHuman;
			ApplyTint();
		}

		// The ragdoll hand-off, run once when we learn we're dead: the pose freezes and becomes a Corpse
		// with its own colliders, and any hanging limbs are rebound onto it.
		public void BeginRagdoll(in FatalWound wound, in DismemberState dismember)
		{
			// This matches BodyTint's dead colour for skinned and flat rigs.
			Color c = mannequin != null && mannequin.IsSkinned ? new Color(0.72f, 0.70f, 0.70f) : deadColor;
			// A bisected body is split at the cut, and the guts spill out there.
			TorsoCut? cut = null;
			Vector3 cut_at = default;
			// The split only happens where the mannequin is built; a dedicated server skips it.
			if ((wound.flags & WoundFlags.Bisected) != 0 && mannequin != null && mannequin.Built && !DedicatedServer.Active)
			{
				TorsoCut tc = TrunkCut(in wound);
				Transform tb = bones[(byte)tc.bone];
				if (tb != null)
				{
					cut = tc;
					cut_at = tb.TransformPoint(new Vector3(0f, tc.y, 0f));
					if (GoreFX.On)
					{
						GameConfig cfg = GameConfig.Instance;
						Entrails e = Entrails.Spill(bones, cfg.avatar, cut_at + tb.forward * 0.09f, (tb.forward + Vector3.up * 0.3f).normalized,
							tb.right, 0.24f, cfg.gore.maxEntrailLoops);
						if (e != null) GoreFX.TrackStain(transform, e.gameObject);
					}
				}
			}
			// Last impression is the face you died wearing — a killing blow brings the jaw open then.
			if (wound.impulse.sqrMagnitude > 1e-4f && mannequin != null && mannequin.HasFace)
				mannequin.SetFace(Mathf.Max(m_FaceJaw, 0.85f), -1f, 1f, 0f);
			CurrentCorpse = Corpse.Create(this, transform, in wound, in dismember, c, cut);
			// Without a corpse there is nothing to rebind or cut.
			if (CurrentCorpse == null) return;
			// A limb that was hanging by its soft parts stays with the body as it falls.
			HangingLimb.Rebind(transform, CurrentCorpse.transform, CurrentCorpse.bones, CurrentCorpse.Colliders);
			if (cut.HasValue) BisectEffects(CurrentCorpse, cut_at, in wound);
		}

		// Where a bisecting wound parts the trunk: on the struck bone, at the wound's height, clamped
		// to the range that part allows.
		private TorsoCut TrunkCut(in FatalWound wound)
		{
			// A chest wound cuts the chest; a wound on any other bone cuts at the pelvis.
			Bone trunk_bone = wound.bone == (byte)Bone.Chest ? Bone.Chest : Bone.Pelvis;
			Transform tb = bones[(byte)trunk_bone];
			// A zero point counts as missing and falls back to 0.12, which the chest clamp brings
			// to 0.05. The pelvis allows 0.07–0.20 and the chest -0.10–0.05.
			float y = tb != null && wound.point.sqrMagnitude > 1e-6f ? tb.InverseTransformPoint(wound.point).y : 0.12f;
			return new TorsoCut
			{
				bone = trunk_bone,
				y = trunk_bone == Bone.Pelvis ? Mathf.Clamp(y, 0.07f, 0.20f) : Mathf.Clamp(y, -0.10f, 0.05f),
			};
		}

		// The show of a cut body: sounds, spurts, mist, gibs, the organs at that level, and both
		// stumps of the corpse streaming.
		private void BisectEffects(Corpse corpse, Vector3 at, in FatalWound wound)
		{
			ImpactAudio.Play(ImpactSound.Bone, at, 1f);
			ImpactAudio.Play(ImpactSound.Guts, at, 1f);
			ImpactAudio.Play(ImpactSound.Gush, at, 1f);
			// Sounds play even with gore off.
			if (!GoreFX.On) return;
			GoreConfig gcfg = GameConfig.Instance.gore;
			Transform tb = corpse.bones[(byte)Bone.Chest];
			Transform pb = corpse.bones[(byte)Bone.Pelvis];
			Vector3 dir = wound.impulse.sqrMagnitude > 1e-4f ? wound.impulse.normalized : Vector3.forward;
			GoreFX.Spurt(at, Vector3.up + dir * 0.5f, 70f, 4f);
			GoreFX.Spurt(at, dir, 50f, 3.5f);
			GoreFX.Gout(at, Vector3.up * 0.6f + dir, 1.6f);
			GoreFX.Gout(at, Vector3.up * 0.3f - dir, 0.8f);
			GoreFX.Splash(at, 0.75f);
			GoreFX.Mist(at, Vector3.up + dir, 1.5f);
			GoreFX.Chunks(at, Vector3.up, 14);
			GoreFX.Gibs(corpse.transform, at, (Vector3.up + dir).normalized, dir * 1.5f,
				new GibMix(3, 2, 2, 1), SkinColor, 1.2f);
			// What a cut through the trunk takes with it: the organs at that level.
			Vector3 eject = (Vector3.up * 0.25f + dir).normalized;
			Vector3 spill = (Vector3.up * 0.2f - dir).normalized;
			if (wound.bone == (byte)Bone.Chest)
			{
				GoreFX.TissueChunks(corpse.transform, at, eject, dir * 0.5f, TissueCell.Lung, 2, 0.075f, 0.45f);
				GoreFX.TissueChunks(corpse.transform, at, spill, Vector3.zero, TissueCell.Heart, 1, 0.06f, 0.30f);
				GoreFX.TissueChunks(corpse.transform, at, eject, dir * 0.3f, TissueCell.Liver, 1, 0.08f, 0.35f);
				GoreFX.TissueChunks(corpse.transform, at, spill, Vector3.zero, TissueCell.Stomach, 1, 0.06f, 0.30f);
			}
			else // Pelvis: the lower cut, what lives below the diaphragm
			{
				GoreFX.TissueChunks(corpse.transform, at, eject, dir * 0.5f, TissueCell.Liver, 1, 0.085f, 0.40f);
				GoreFX.TissueChunks(corpse.transform, at, spill, Vector3.zero, TissueCell.Stomach, 1, 0.065f, 0.30f);
				GoreFX.TissueChunks(corpse.transform, at, eject, Vector3.zero, TissueCell.Kidney, 2, 0.04f, 0.4f);
				GoreFX.TissueChunks(corpse.transform, at, spill, Vector3.zero, TissueCell.Spleen, 1, 0.04f, 0.35f);
				GoreFX.TissueChunks(corpse.transform, at, eject, dir * 0.3f, TissueCell.Intestine, 2, 0.05f, 0.4f);
			}
			// The stumps stream, marked as no longer pumped by a heart.
			if (pb != null)
				GoreFX.Stream(corpse.transform, pb, at, pb.up + pb.forward * 0.3f, gcfg.stumpStreamRate * 1.5f, 5f, 1.5f, true, BleedKind.Arterial)?.HeartStopped();
			if (tb != null)
			{
				GoreFX.Stream(corpse.transform, tb, at, -tb.up, gcfg.stumpStreamRate * 1.6f, 6f, 1.1f, true, BleedKind.Arterial)?.HeartStopped();
				GoreFX.Stream(corpse.transform, tb, at - tb.forward * 0.04f, -tb.up, gcfg.stumpStreamRate * 0.8f, 16f, 0.25f, false, BleedKind.Venous)?.HeartStopped();
			}
		}

		// The bone the spectator camera should sit on: the corpse's copy while dead, else the live one.
		public Transform DisplayBone(int bone)
		{
			if (bone < 0 || bone >= bones.Length) return null;
			if (m_Dead && CurrentCorpse != null && CurrentCorpse.bones != null && CurrentCorpse.bones[bone] != null)
				return CurrentCorpse.bones[bone];
			return bones[bone];
		}

		// Colour goes through a per-renderer MaterialPropertyBlock, not the shared material, so it
		// neither allocates a new material per change nor bleeds onto assets shared with other scenes.
		private void ApplyTint()
		{
			if (mannequin == null) return;
			m_Block ??= new MaterialPropertyBlock();
			m_Block.SetColor(s_BaseColor, BodyTint);
			foreach (Renderer r in mannequin.SkinRenderers)
				if (r != null) r.SetPropertyBlock(m_Block, 0);
		}

		// Applies a new dismemberment state; with effects on, each newly cut limb is severed with its gore.
		public void ApplyDismember(in DismemberState previous, in DismemberState current, bool effects, Vector3 fling)
		{
			if (mannequin == null || !mannequin.Built) return;
			m_Dismember = current;
			GoreConfig gcfg = GameConfig.Instance.gore;
			if (effects && GoreFX.Instance != null)
			{
				// Chains are indexed from 0 through Neck, in enum order.
				for (int li = 0; li <= (int)LimbChain.Neck; li++)
				{
					LimbCut cut = current.Get((LimbChain)li);
					LimbCut before = previous.Get((LimbChain)li);
					// Only chains newly cut, or cut differently from before, get effects.
					if (!cut.IsCut || cut.Equals(before)) continue;
					// A hanging limb torn free at the same place reuses the dangling piece instead
					// of spawning a new one.
					if (before.IsHanging && !cut.IsHanging && cut.SamePlace(in before))
					{
						// A hanging limb torn off where it hung: it drops, with a small spurt and a wet sound.
						Transform parent_bone = bones[(byte)cut.Bone];
						Vector3 fell = parent_bone.TransformPoint(new Vector3(0f, cut.T * GameConfig.Instance.avatar.BoneLength(cut.Bone), 0f));
						HangingLimb.Release(transform, (LimbChain)li, fling * 0.3f + Random.insideUnitSphere * 0.4f);
						GoreFX.Spurt(fell, parent_bone.up, 25f, 2.5f);
						GoreFX.Mist(fell, parent_bone.up, 0.6f);
						ImpactAudio.Play(ImpactSound.Squelch, fell, 0.9f);
						continue;
					}
					// The old dangling piece is released and destroyed before the new severed
					// piece is made.
					if (before.IsHanging) // cut clean through the flap, or re-struck up the limb: the old piece goes
					{
						Rigidbody old_limb = HangingLimb.PieceOf(transform, (LimbChain)li);
						HangingLimb.Release(transform, (LimbChain)li, Vector3.zero);
						if (old_limb != null) Destroy(old_limb.gameObject);
					}
					Flinch(1f); // losing a limb hurts
					if (li == (byte)LimbChain.Neck && mannequin.HasFace)
						mannequin.SetFace(Mathf.Max(m_FaceJaw, 0.8f), -1f, 1f, 0f); // and the face never moves itself again
					GameObject go = mannequin.CreateSeveredPiece(in cut, out Vector3 origin, out Vector3 revealDir);
					GorePiece.Tag(go, ownerId, lifeId, 0, (byte)li);
					bool isHead = li == (byte)LimbChain.Neck;
					// A piece still soft-attached follows and dangles with you.
					bool rides_along = cut.IsHanging && !isHead;
					// Chains from LeftLeg onward count as legs, which relies on the enum order.
					float w = isHead ? gcfg.headMass : (li >= (int)LimbChain.LeftLeg ? gcfg.legMass : gcfg.armMass);
					Vector3 flingV = BoneVelocity(cut.Bone) + fling * 0.25f + Random.insideUnitSphere * 0.3f;
					if (rides_along)
					{
						Rigidbody lb = GoreFX.LaunchPiece(transform, go, BoneVelocity(cut.Bone), Vector3.zero, w, origin, revealDir, false, true);
						// It hangs from the side of the stump the fling pushes it toward.
						Vector3 dang = Vector3.ProjectOnPlane(fling, revealDir);
						dang = dang.sqrMagnitude > 1e-4f ? dang.normalized : bones[(byte)cut.Bone].right;
						Vector3 attach_to = origin + dang * (LimbRadius(cut.Bone) * 0.85f); // a little on the piece, so the rope always reads as attached
						HangingLimb.Attach(transform, (LimbChain)li, cut.Bone, bones[(byte)cut.Bone],
							attach_to, lb, mannequin.flesh,
							90f + w * 55f, gcfg.pieceLifetime);
					}
					else
					{
						GoreFX.LaunchPiece(transform, go, flingV, Random.insideUnitSphere * 4f, w, origin, revealDir, isHead, false);
					}
					Transform parent = bones[(byte)cut.Bone];
					Vector3 along = parent.TransformVector(StumpAnatomy.MainArtery(cut.Bone));
					Vector3 stump = origin + along;
					GoreFX.Stream(transform, parent, stump, revealDir + Vector3.down * (isHead ? 0f : 0.30f),
						gcfg.stumpStreamRate * (isHead ? 1.6f : 1f), isHead ? 9f : 6f, isHead ? 2.4f : 1.4f, true, BleedKind.Arterial, this);
					if (isHead)
					{
						// a decapitation shows both ends: the paired carotid, spurting up out of the neck stump
						GoreFX.Stream(transform, parent, origin + parent.TransformVector(Vector3.Scale(StumpAnatomy.MainArtery(cut.Bone), new Vector3(-1f, 1f, 1f))),
							revealDir, gcfg.stumpStreamRate * 1.3f, 9f, 2.2f, true, BleedKind.Arterial, this);
					}
					// a slower, darker flow from the same stump
					GoreFX.Stream(transform, parent, origin - parent.TransformVector(StumpAnatomy.MainArtery(cut.Bone)) * 0.6f,
						revealDir * 0.3f + Vector3.down, gcfg.stumpStreamRate * 0.5f, 14f, 0.25f, false, BleedKind.Venous, this);
					GoreFX.Spurt(origin, revealDir, isHead ? 60f : 35f, isHead ? 4f : 3f);
					GoreFX.Gout(origin, revealDir + Vector3.up * 0.3f + fling.normalized * 0.4f, isHead ? 1.5f : 1f);
					GoreFX.Splash(origin, isHead ? 0.5f : 0.36f);
					GoreFX.Mist(origin, revealDir + fling.normalized * 0.5f, 1f);
					GoreFX.Chunks(origin, revealDir, isHead ? 8 : 5);
					GoreFX.Chunks(origin, -revealDir, 3);
					AddSite(cut.Bone, new Vector3(0f, cut.T * GameConfig.Instance.avatar.BoneLength(cut.Bone), 0f));
					GoreFX.Gibs(transform, origin, revealDir + fling.normalized * 0.4f, BoneVelocity(cut.Bone) * 0.5f,
						isHead ? new GibMix(3, 1, 1, 2) : new GibMix(2, 1, 1, 1), SkinColor, 1.1f);
					GoreFX.Gibs(transform, origin, -revealDir, flingV * 0.5f, new GibMix(1, Random.value < 0.5f ? 1 : 0, 0, 0), SkinColor, 0.8f);
				}
			}
			// The state is applied whether or not effects played.
			mannequin.ApplyState(in current);
			ApplyTint();
			// With nothing cut, gore owned by this body is cleared.
			if (!current.Any) GoreFX.ClearOwner(transform);
		}

		public void Wound(Vector3 point, Vector3 normal, Vector3 bladeVelocity, float damage, float bleedRate, Vector3 bladeFlat,
						  float depthCm, ImpactType type = ImpactType.Slash,
						  int volume = -1, int organMask = 0) // -1: unknown region (online remote) — nearest bone, stock geometry
		{
			// The flinch applies even with gore off. Damage 16 gives 0.5, or 0.75 when organs were
			// hit.
			if (damage >= 0.5f) Flinch(damage / 32f + (organMask != 0 ? 0.25f : 0f));
			if (!GoreFX.On || damage < 0.5f) return;
			BleedKind bleed_kind = Organs.Bleed(organMask);
			bool arterial = bleed_kind == BleedKind.Arterial;
			GameConfig cfg = GameConfig.Instance;
			GoreConfig gcfg = cfg.gore;
			Bone boneId;
			HitVolumeDef vol_def = default;
			// Volume -1, or any index out of range, falls back to the nearest bone.
			bool have_vol = volume >= 0 && volume < cfg.anatomy.volumes.Length;
			if (have_vol) { vol_def = cfg.anatomy.volumes[volume]; boneId = vol_def.bone; }
			else boneId = NearestBone(point);
			Transform bone = bones[(byte)boneId];
			if (bone == null) return;
			// A degenerate normal is replaced by the direction from the bone to the hit point.
			normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : (point - bone.position).normalized;
			Vector3 vdir = bladeVelocity.sqrMagnitude > 1e-4f ? bladeVelocity.normalized : -normal;

			// ---- immediate burst: a spray that *travels* from the wound ----
			float mag = Mathf.Clamp01(damage / 40f);
			if (type != ImpactType.Flat)
			{
				GoreFX.Spurt(point, (normal + vdir * 0.8f).normalized, damage, 2f + damage * 0.05f);
				GoreFX.Mist(point, normal + vdir * 0.6f, 0.25f + 0.75f * mag);
				if (arterial && depthCm >= 1.5f)
				{
					GoreFX.Gout(point, normal + vdir * 0.5f, 0.3f + 0.5f * mag);
					GoreFX.Splash(point, 0.16f + 0.14f * mag);
				}
			}
			// the decal material for skin wounds
			Material gore = GoreFX.WoundMaterial;
			if (mannequin == null || !mannequin.Built || gore == null) // nothing to decal: a plain stain
			{
				GoreFX.Stain(transform, bone, point, normal, Mathf.Clamp(0.025f + damage * 0.0015f, 0.025f, 0.09f));
			}
			else if (type == ImpactType.Flat)
			{
				// A blunt blow: a round bruise.
				float r = Mathf.Clamp(0.04f + damage * 0.004f, 0.04f, 0.12f);
				Track(mannequin.AddWound(boneId, point, vdir, r, r, gore, WoundDecal.Bruise, Vector4.zero, 1.2f), boneId);
				OrganEffects(point, normal, vdir, boneId, type, depthCm, damage, organMask, Vector3.zero, 0f);
				if (organMask != 0) AddSite(boneId, bone.InverseTransformPoint(point));
				// blunt trauma to the head can still hurt the brain however the skin took it
				if (boneId == Bone.Head && damage >= 30f && Organs.Has(organMask, OrganType.Brain))
					Wound(point, normal, bladeVelocity, damage * 0.4f, 0f, Vector3.zero, 3.2f, ImpactType.Slash, volume, 0);
				// A blunt blow ends here, with no stream and no flung chunk.
				return;
			}
			else
			{
				Vector3 gash = Vector3.Cross(normal, bladeFlat);
				// Fallbacks apply when the blade lies along the normal: first the blade motion,
				// then any tangent.
				if (gash.sqrMagnitude < 1e-4f) gash = Vector3.ProjectOnPlane(vdir, normal);
				if (gash.sqrMagnitude < 1e-6f) gash = Vector3.Cross(normal, Vector3.up);
				gash.Normalize();

				// Keep the rim inside the silhouette: wound half-width <= bone axial radius.
				float body_depth = Mathf.Max(0.004f, depthCm * 0.01f);
				// the actual shape the blow landed on, measured across the gash direction — not a round guess
				float body_r = volume >= 0 && volume < cfg.anatomy.volumes.Length
					? PartRadius(cfg.anatomy.volumes[volume].shape, bone, gash)
					: 0.06f;
				float length;
				if (type == ImpactType.Thrust)
				{
					// A stab is about as wide as the blade, a little more the deeper it went.
					length = Mathf.Max(0.012f, cfg.sword.bladeWidth * 1.15f * Mathf.Clamp01(depthCm / 3f + 0.3f));
				}
				else length = Mathf.Clamp(Mathf.Max(2f * Mathf.Sqrt(Mathf.Max(0f, 2f * body_r * body_depth - body_depth * body_depth)), 0.045f + body_depth), 0.04f, Mathf.Min(2.2f * body_r + 0.04f, 0.4f));
				float gash_w = Mathf.Clamp(gcfg.gashWidthPerCm * Mathf.Max(1f, depthCm) + (type == ImpactType.Thrust ? 0.002f : 0f),
					0.0015f, gcfg.maxGashWidth);
				// A wound deep enough opens the skin itself; the gash is widened to match.
				bool open_wound = gcfg.openWounds && depthCm >= gcfg.openWoundDepthCm && mannequin.IsSkinned;
				if (open_wound) gash_w = Mathf.Clamp(gash_w * 1.5f + 0.003f, 0.006f, 0.022f);
				float hypo = 0.003f + gash_w * 0.35f;
				float smear = gcfg.smearWidth * (0.6f + 0.6f * mag) * (open_wound ? 1.7f : 1f);
				float total = 2f * (gash_w + hypo + smear);
				// fill: gash / hypodermis / smear widths and depth; interior: region | length | openness | bone exposure
				Vector4 fill = new Vector4(gash_w / (total * 0.5f), hypo / (total * 0.5f), smear / (total * 0.5f), Mathf.Clamp01(depthCm / 8f));
				Vector4 interior = WoundInterior(boneId, bone, gash, length, depthCm, type);
				if (open_wound)
				{
					// The interior switches to region 5 only when the skin actually opened.
					if (mannequin.OpenSkin(boneId, point, gash, (length + 0.02f) * 0.92f, 2f * gash_w * 1.1f))
						interior = new Vector4(5f, 0f, 1f, 0f); // the opened skin shows what's beneath
				}
				Track(mannequin.AddWound(boneId, point, gash, length + 0.02f, total, gore, WoundDecal.Gash, fill, 0.22f, 0f, interior), boneId);
				// A bleeding wound runs down the skin.
				if (bleedRate > gcfg.streakMinBleed)
				{
					Vector3 down = Vector3.ProjectOnPlane(Vector3.down, normal);
					if (down.sqrMagnitude > 0.05f)
					{
						down.Normalize();
						float strk = Mathf.Lerp(gcfg.streakLength.x, gcfg.streakLength.y, Mathf.Clamp01(bleedRate / 4f));
						// Heavier bleeds open faster: a bleed of 2 gives 3 s, clamped to 1.5–10 s.
						float streakOpenTime = Mathf.Clamp(6f / bleedRate, 1.5f, 10f);
						Track(mannequin.AddWound(boneId, point + down * (strk * 0.5f), down, strk,
							0.022f + 0.004f * bleedRate, gore, WoundDecal.Streak, Vector4.zero, streakOpenTime, 0.3f), boneId);
					}
				}
				// Blood soaks into the clothing around a cut, running down where gravity pulls it,
				// or down the limb when the surface faces straight up or down.
				if (gcfg.soakClothing && depthCm >= 0.5f)
				{
					Vector3 soak_down = Vector3.ProjectOnPlane(Vector3.down, normal);
					// On surfaces facing straight up or down, the soak runs down the limb instead.
					if (soak_down.sqrMagnitude < 0.05f) soak_down = Vector3.ProjectOnPlane(-bone.up, normal);
					if (soak_down.sqrMagnitude > 1e-4f)
					{
						soak_down.Normalize();
						float sbleed = Mathf.Clamp01((bleedRate + (organMask != 0 ? 1.5f : 0f)) / 5f);
						float srad = Mathf.Lerp(gcfg.soakRadius.x, gcfg.soakRadius.y, Mathf.Max(sbleed, 0.6f * Mathf.Clamp01(depthCm / 12f)));
						float strk_len = 3.2f * srad;
						Track(mannequin.AddWound(boneId, point + soak_down * (0.2f * strk_len), soak_down,
							strk_len, 2.3f * srad, gore, WoundDecal.Soak, Vector4.zero,
							Mathf.Lerp(gcfg.soakTime.y, gcfg.soakTime.x, sbleed), 0f), boneId);
					}
				}
				OrganEffects(point, normal, vdir, boneId, type, depthCm, damage, organMask, gash, length);
			}

			// ---- ongoing: drips at the wound ----
			if (bleedRate > 0.05f || organMask != 0) AddSite(boneId, bone.InverseTransformPoint(point));

			// An ongoing stream from the wound: arterial bleeds jet, stronger at the neck or heart;
			// venous ones seep and run down.
			if (bleedRate > 0.05f)
			{
				bool major = boneId == Bone.Neck || Organs.Has(organMask, OrganType.Heart);
				float r = bleedRate * gcfg.streamPerBleed * (bleed_kind == BleedKind.Venous ? 1.4f : 1f);
				float power = arterial ? (major ? 1.7f : 1.2f) : (bleed_kind == BleedKind.Venous ? 0.22f : 0.35f);
				Vector3 sprayDir = arterial ? normal + Vector3.down * 0.2f : normal * (bleed_kind == BleedKind.Venous ? 0.4f : 1f) + Vector3.down * 0.5f;
				GoreFX.Stream(transform, bone, point, sprayDir, r, arterial ? 20f : 12f, power, arterial, bleed_kind, this);
			}

			// ---- a torn, sharp wound flings a chunk of its living mass (not for flat blunt blows) ----
			if (type == ImpactType.Slash && damage >= gcfg.gibWoundDamage && depthCm >= gcfg.gibWoundDepthCm)
			{
				// 0 at the gib threshold, 1 at twice the threshold.
				float seve = Mathf.Clamp01((damage - gcfg.gibWoundDamage) / gcfg.gibWoundDamage);
				GibMix m = new GibMix(
					Random.value < 0.4f + 0.6f * seve ? 1 : 0,
					0,
					Random.value < 0.7f ? 1 : 0,
					Random.value < 0.25f * seve ? 1 : 0);
				// At least one gib is always thrown.
				if (m.Total == 0) m.flap = 1;
				GoreFX.Gibs(transform, point + normal * 0.01f, (normal + vdir * 0.9f).normalized, BoneVelocity(boneId) * 0.5f,
					m, SkinColor, 0.8f + 0.4f * seve);
			}
		}

		// What the wound shader shows inside a gash, per body region:
		// x = region, y = scaled length, z = how open, w = extra depth cue.
		private static Vector4 WoundInterior(Bone boneId, Transform bone, Vector3 gashDir, float length, float depthCm, ImpactType type)
		{
			switch (boneId)
			{
				case Bone.Chest:
				{
					// region 1: ribs — only the part of the gash running along the bone counts
					float along = Mathf.Abs(Vector3.Dot(gashDir, bone.up));
					float open = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.2f, 3f, depthCm));
					// Only the part of the gash along the bone counts. A 0.032 m run along it
					// gives y = 1.
					return new Vector4(1f, length * along / 0.032f, open, 0f);
				}
				case Bone.Pelvis:
				{
					// region 2: the belly
					float open = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2.5f, 5f, depthCm));
					return new Vector4(2f, length / 0.030f, open, 0f);
				}
				case Bone.Head:
				{
					// region 3: the head; w grows with how deep the blow went
					float gape = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.4f, 1.2f, depthCm));
					return new Vector4(3f, 0f, gape, Mathf.InverseLerp(2f, 4f, depthCm));
				}
				case Bone.Neck:
				{
					// region 4: the throat
					float open = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.2f, 2.5f, depthCm));
					return new Vector4(4f, length / 0.012f, open, 0f);
				}
			}
			// Other bones show no interior.
			return Vector4.zero;
		}

		// What a wound through organs does: coughing blood, spilled guts, brain and organ fragments.
		private void OrganEffects(Vector3 point, Vector3 normal, Vector3 vdir, Bone boneId, ImpactType type,
								  float depthCm, float damage, int organMask, Vector3 gashDir, float gashLength)
		{
			if (organMask == 0) return;
			GameConfig cfg = GameConfig.Instance;
			GoreConfig gcfg = cfg.gore;
			// Coughing only happens while alive. Frothing stays once set, until respawn clears it.
			if ((organMask & AspirationMask) != 0 && !m_Dead)
			{
				// aspirated blood: the victim coughs it back up (frothy when the lung/airway was open)
				m_Froth |= Organs.Has(organMask, OrganType.Lung) || Organs.Has(organMask, OrganType.Trachea);
				m_CoughsLeft = Mathf.Max(m_CoughsLeft, gcfg.coughs);
				// A cough already due is not pushed back.
				if (m_NextCough < Time.time) m_NextCough = Time.time + Random.Range(0.5f, 1.2f);
			}
			if (type == ImpactType.Slash && boneId == Bone.Pelvis && depthCm >= gcfg.eviscerateDepthCm)
			{
				// a deep slash across the belly spills the bowel and stomach
				if (Organs.Has(organMask, OrganType.Intestines) || Organs.Has(organMask, OrganType.Stomach))
				{
					// The first spill is 2 loops plus one per 2.5 cm beyond the threshold, plus
					// one for a gash over 16 cm, clamped to [2, max]. Spills after that add 1.
					int loops = m_Eviscerated ? 1 : Mathf.Clamp(
						2 + Mathf.FloorToInt((depthCm - gcfg.eviscerateDepthCm) / 2.5f) + (gashLength > 0.16f ? 1 : 0),
						2, gcfg.maxEntrailLoops);
					Entrails gut = Entrails.Spill(bones, cfg.avatar, point, normal, gashDir, gashLength, loops);
					if (gut != null)
					{
						if (!m_Eviscerated) ImpactAudio.Play(ImpactSound.Guts, point, 0.9f);
						if (!m_Eviscerated) GoreFX.TrackStain(transform, gut.gameObject);
						m_Eviscerated = true;
					}
				}
			}
			Vector3 bv = BoneVelocity(boneId) * 0.5f;
			if (Organs.Has(organMask, OrganType.Brain))
			{
				// cut deep enough, or a hard enough blunt blow: fragments scatter, some of the brain goes
				if (type == ImpactType.Flat ? damage >= 30f : depthCm >= 2.5f)
				{
					Vector3 fling = (normal + vdir * 0.7f).normalized;
					GoreFX.TissueChunks(transform, point + normal * 0.01f, fling, bv, TissueCell.Skull,
						type == ImpactType.Flat ? 5 : 3, 0.03f, 0.7f);
					GoreFX.TissueChunks(transform, point + normal * 0.01f, fling, bv, TissueCell.Brain, 1, 0.05f, 0.45f);
					GoreFX.Gibs(transform, point + normal * 0.01f, fling, bv, new GibMix(0, 2, 1, 0), SkinColor, 0.9f);
					GoreFX.Gout(point, fling, 0.7f);
					GoreFX.Mist(point, fling, 0.9f);
				}
			}
			if (type == ImpactType.Slash && depthCm >= 6f && damage >= gcfg.gibWoundDamage)
			{
				// a deep, heavy slash throws out pieces of the organs it reached
				Vector3 fling = (normal + vdir * 0.8f).normalized;
				Vector3 at = point + normal * 0.01f;

				if (Organs.Has(organMask, OrganType.Liver))
					GoreFX.TissueChunks(transform, at, fling, bv, TissueCell.Liver, 1, 0.055f, 0.55f);
				if (Organs.Has(organMask, OrganType.Lung))
					GoreFX.TissueChunks(transform, at, fling, bv, TissueCell.Lung, 1, 0.05f, 0.55f);
				if (Organs.Has(organMask, OrganType.Stomach))
					GoreFX.TissueChunks(transform, at, fling, bv, TissueCell.Stomach, 1, 0.045f, 0.5f);
				if (Organs.Has(organMask, OrganType.Kidney))
					GoreFX.TissueChunks(transform, at, fling, bv, TissueCell.Kidney, 1, 0.035f, 0.5f);
				if (Organs.Has(organMask, OrganType.Spleen))
					GoreFX.TissueChunks(transform, at, fling, bv, TissueCell.Spleen, 1, 0.035f, 0.5f);
			}
		}
		/// <summary>
		/// Drips and prints run first, then coughs, then the face.
		/// </summary>
		private void Update() { UpdateBloodTrail(); UpdateCough(); UpdateFace(); }

		// Blood from a struck victim spatters onto this body's arms, chest and face.
		public void Spatter(Vector3 from, float amount)
		{
			if (!GoreFX.On || m_Dead || mannequin == null || !mannequin.Built) return;
			GoreConfig gcfg = GameConfig.Instance.gore;
			Material gore = GoreFX.WoundMaterial;
			if (!gcfg.spatterAttacker || gore == null) return;
			AvatarConfig av = GameConfig.Instance.avatar;
			// The count is 1 + 3·amount rounded and clamped to 1–5. Amount 1 gives 4.
			int n = Mathf.Clamp(Mathf.RoundToInt(1f + amount * 3f), 1, 5);
			for (int i = 0; i < n; i++)
			{
				// Forearms and chest are listed twice so they are picked more often.
				Bone b = s_SpatterBones[Random.Range(0, s_SpatterBones.Length)];
				Transform bt = bones[(byte)b];
				// a severed limb (or the head above the cut) is no skin for a drop to land on
				if (bt == null || m_Dismember.IsBoneRemoved(b)) continue;
				bool limb = b != Bone.Chest && b != Bone.Head;
				Vector3 surface = limb
					? bt.TransformPoint(new Vector3(0f, av.BoneLength(b) * Random.Range(0.2f, 0.85f), 0f))
					: bt.position + bt.up * (b == Bone.Chest ? Random.Range(-0.05f, 0.14f) : Random.Range(-0.06f, 0.04f));
				Vector3 toward = from - surface;
				float dist = toward.magnitude;
				// A surface beyond reach, or sitting on the source, is skipped.
				if (dist > gcfg.spatterReach || dist < 0.001f) continue;
				Vector3 n_out = limb ? Vector3.ProjectOnPlane(toward / dist, bt.up) : toward / dist;
				if (n_out.sqrMagnitude < 1e-4f) continue;
				n_out.Normalize();
				Vector3 at = surface + n_out * (limb ? LimbRadius(b) : b == Bone.Chest ? 0.12f : 0.095f);
				// Drops shrink with distance, to 55% at the reach.
				float r = Random.Range(0.016f, 0.045f) * (0.7f + 0.6f * Mathf.Clamp01(amount)) * Mathf.Lerp(1f, 0.55f, dist / gcfg.spatterReach);
				Vector3 down = Vector3.ProjectOnPlane(Vector3.down, n_out);
				if (down.sqrMagnitude < 0.02f) down = -bt.up;
				Track(mannequin.AddWound(b, at, down.normalized, 2.8f * r, 2f * r, gore, WoundDecal.Soak,
					Vector4.zero, Random.Range(0.2f, 0.5f)), b);
			}
		}

		// Pain: a strike gets you. The jaw drops and the eyes clamp shut on a hit.
		public void Flinch(float amount)
		{
			amount = Mathf.Clamp01(amount);
			// A zero or negative amount, after clamping, changes nothing.
			if (amount <= 0f) return;
			m_Pain = Mathf.Max(m_Pain, amount);
			m_PainHold = Mathf.Max(m_PainHold, Time.time + Mathf.Lerp(0.3f, 1.8f, amount));
			// Only hits under 0.55 get the brief wince; heavier ones squeeze the eyes instead.
			if (amount < 0.55f) m_WinceUntil = Time.time + 0.2f; // a sharp reaction for a lighter hit
		}

		// The face follows pain, the voice and blood loss: jaw, lids, brows and mouth.
		private void UpdateFace()
		{
			if (m_Dead || mannequin == null || !mannequin.HasFace) return;
			float dt = Time.deltaTime, t = Time.time;
			// pain passes once its hold runs out
			if (t > m_PainHold) m_Pain = Mathf.MoveTowards(m_Pain, 0f, dt * 0.8f);

			// what the mouth is doing right now — resolved here so the jaw can move *with* the voice
			if (!m_VoiceLooked) { m_VoiceLooked = true; m_Voice = GetComponentInParent<PlayerVoice>(); }
			float mouth_open = m_Voice != null ? m_Voice.MouthLevel : 0f;
			float mouth_bright = m_Voice != null ? m_Voice.MouthBright : 0f;
			float jaw_voice = mouth_open > 0.03f
				? mouth_open * Mathf.Lerp(0.55f, 0.28f, mouth_bright) + 0.04f : 0f;
			float mouth_shape = mouth_open > 0.05f
				? Mathf.Lerp(-0.85f, 0.9f, mouth_bright) * Mathf.Clamp01(mouth_open * 1.6f) : 0f;

			// blood loss: low pressure or a heavy bleed makes the jaw gape and pulse
			float gape = Mathf.Max(Mathf.InverseLerp(0.7f, 0.3f, BloodPressure), Mathf.InverseLerp(1f, 4f, m_BleedRate));
			float hurt = gape > 0.01f
				? gape * (0.1f + 0.1f * (0.5f + 0.5f * Mathf.Sin(t * Mathf.Lerp(4f, 7f, gape)))) : 0f;
			// pain, a voice, or a hemorrhage — one jaw, the most insistent wins
			float tj = Mathf.Max(m_Pain > 0.03f ? Mathf.Lerp(0.3f, 1f, m_Pain) : 0f, Mathf.Max(jaw_voice, hurt));
			float tb = Mathf.Max(m_Pain, gape * 0.5f);
			// eyes: a wince shuts them a beat; real pain squeezes them; otherwise they blink every few seconds
			float tl;
			if (t < m_WinceUntil) tl = 0.92f;
			else if (m_Pain > 0.55f) tl = -1f;
			else if (m_Pain > 0.1f) tl = -0.6f * m_Pain;
			else tl = gape * 0.3f;
			// Blinks happen only while the lids are near rest, not while squeezed or held shut.
			if (tl > -0.3f && tl < 0.5f)
			{
				if (t > m_NextBlink) { m_BlinkUntil = t + 0.11f; m_NextBlink = t + Random.Range(2.2f, 6f); }
				if (t < m_BlinkUntil) tl = 1f;
			}
			// the jaw opens fast and closes slowly; lids and brows snap; pain or a wince overrides
			// the voice's mouth shape
			m_FaceJaw = Mathf.MoveTowards(m_FaceJaw, tj, dt * (tj > m_FaceJaw ? 9f : 3f));
			m_FaceLids = Mathf.MoveTowards(m_FaceLids, tl, dt * 16f);
			m_FaceBrows = Mathf.MoveTowards(m_FaceBrows, tb, dt * 6f);
			float voice_handoff = m_Pain > 0.15f || Time.time < m_WinceUntil ? Mathf.Max(0.55f, m_Pain) : mouth_shape;
			m_FaceMouth = Mathf.MoveTowards(m_FaceMouth, voice_handoff, dt * 11f);
			mannequin.SetFace(m_FaceJaw, m_FaceLids, m_FaceBrows, m_FaceMouth);
		}

		// Blood follows the body: drops fall from an open wound while it bleeds, and planted feet
		// leave prints where they stepped in blood.
		private void UpdateBloodTrail()
		{
			if (m_Dead || !GoreFX.On) return;
			GoreConfig gcfg = GameConfig.Instance.gore;

			if (m_BleedRate > gcfg.dripMinBleed && Time.time >= m_NextDrip)
			{
				// The interval goes from dripInterval.y with no bleed to .x at a bleed of 6, then
				// ±30%.
				m_NextDrip = Time.time + Mathf.Lerp(gcfg.dripInterval.y, gcfg.dripInterval.x, Mathf.Clamp01(m_BleedRate / 6f)) * Random.Range(0.7f, 1.3f);
				// pick a source: a random unbandaged wound, else the belly
				Bone src_bone = Bone.Pelvis;
				Vector3 src_local = new Vector3(0f, 0.05f, 0.08f);
				int known = 0;
				for (int i = 0; i < m_Sites.Count; i++)
				{
					if (m_Sites[i].bandaged || bones[(byte)m_Sites[i].bone] == null) continue;
					// Each eligible site ends up chosen with equal chance, 1 in the count seen,
					// without storing the list.
					if (Random.Range(0, ++known) == 0) { src_bone = m_Sites[i].bone; src_local = m_Sites[i].local; }
				}
				Transform src = bones[(byte)src_bone];
				if (src != null)
				{
					Vector3 at = src.TransformPoint(src_local);
					GoreFX.Drop(at + Vector3.down * 0.02f, BoneVelocity(src_bone) * 0.4f + Random.insideUnitSphere * 0.12f,
						Random.Range(gcfg.dropSize.x, gcfg.dropSize.y), 2f);
				}
			}
			if (!gcfg.footprints) return;

			float dt = Time.deltaTime;
			// A near-zero frame would make the foot speed meaningless.
			if (dt <= 1e-5f) return;
			for (int leg = 0; leg < 2; leg++)
			{
				Bone fb = leg == 0 ? Bone.FootL : Bone.FootR;
				Transform foot = bones[(byte)fb];
				if (foot == null || m_Dismember.Get(leg == 0 ? LimbChain.LeftLeg : LimbChain.RightLeg).IsCut) continue;
				// A foot that moved and then came to rest is planted; a print is raycast onto the ground below it.
				ref FootTrack trk = ref m_Feet[leg];
				Vector3 pos = foot.position;
				// The first frame only records the position.
				if (!trk.has) { trk.last = pos; trk.lastPrint = pos; trk.has = true; continue; }
				float speed = Vector3.ProjectOnPlane(pos - trk.last, Vector3.up).magnitude / dt;
				trk.last = pos;
				// Above 0.6 m/s the foot is moving. It counts as planted once it drops to 0.2 or
				// less after moving; between the two, nothing changes.
				if (speed > 0.6f) { trk.moving = true; continue; }
				if (!trk.moving || speed > 0.2f) continue;
				trk.moving = false; // planted
				// Prints are at least 18 cm apart.
				if ((pos - trk.lastPrint).sqrMagnitude < 0.18f * 0.18f) continue;
				if (!Physics.Raycast(pos + Vector3.up * 0.05f, Vector3.down, out RaycastHit hit, 0.35f,
					Layers.Mask(GroundLayer), QueryTriggerInteraction.Ignore)) continue;
				// The spacing counts from here even when no print is drawn this step.
				trk.lastPrint = pos;
				Vector3 heading = Vector3.ProjectOnPlane(foot.forward, hit.normal);
				if (heading.sqrMagnitude < 1e-4f) continue;
				heading.Normalize();
				Vector3 prnt = hit.point + heading * 0.05f;
				float drip_here = GoreFX.BloodAt(prnt, 0.07f);
				if (m_BleedRate > 0.4f && LegBleeds(leg == 0)) drip_here = Mathf.Max(drip_here, 0.55f);
				trk.blood = Mathf.Max(trk.blood, drip_here);
				if (trk.blood < gcfg.footprintMin) continue;
				// no print on a spot already thick with blood, unless the leg itself is bleeding
				if (drip_here < 0.5f || m_BleedRate > 0.4f)
					GoreFX.Footprint(prnt, hit.normal, heading, leg == 0, trk.blood);
				// The foot's blood fades with each planted step.
				trk.blood *= gcfg.footprintFade;
			}
		}

		// Is there an unbandaged wound on this leg.
		private bool LegBleeds(bool left)
		{
			int chain = left ? (int)LimbChain.LeftLeg : (int)LimbChain.RightLeg;
			for (int i = 0; i < m_Sites.Count; i++)
				if (!m_Sites[i].bandaged && Limbs.Of(m_Sites[i].bone) == chain) return true;
			return false;
		}

		// ---- bleeding out ----
		// Spills the guts out of the belly, to the given amount.
		public void SetGuts(float amount)
		{
			if (DedicatedServer.Active || m_Dead || !GoreFX.On) return;
			// Guts spill once per life; after that only the amount out changes.
			if (amount > 0f && !Entrails.Has(bones) && bones[(byte)Bone.Pelvis] != null)
			{
				Transform p = bones[(byte)Bone.Pelvis];
				Entrails g = Entrails.Spill(bones, GameConfig.Instance.avatar,
					p.TransformPoint(new Vector3(0f, 0.08f, 0.11f)), p.forward, p.right, 0.18f, 3);
				if (g != null) GoreFX.TrackStain(transform, g.gameObject);
				m_Eviscerated = g != null;
			}
			Entrails.SetOut(bones, amount);
		}
		// Shows the carried bandages, tourniquets and hand-held supplies on the body; the kit is
		// built once and hidden while dead.
		public void SetSupplies(int bandages, int tourniquets, Supply left, Supply right)
		{
			if (DedicatedServer.Active || mannequin == null || !mannequin.Built) return;
			if (m_Belt == null)
			{
				// Nothing is built without leather or a pelvis. Linen falls back to leather.
				if (mannequin.leather == null || bones[(byte)Bone.Pelvis] == null) return;
				GameConfig cfg = GameConfig.Instance;
				m_Belt = new BeltKit(bones[(byte)Bone.Pelvis], bones[(byte)Bone.HandL], bones[(byte)Bone.HandR], mannequin.leather,
					mannequin.linen != null ? mannequin.linen : mannequin.leather, cfg.anatomy, cfg.avatar, gameObject.layer);
				m_Belt.SetVisible(!m_Dead);
			}
			m_Belt.Set(bandages, tourniquets, left, right);
		}

		private void UpdateCough()
		{
			if (m_CoughsLeft <= 0 || Time.time < m_NextCough) return;
			Transform neck = bones[(byte)Bone.Neck];
			// Death or a missing neck cancels the remaining coughs.
			if (m_Dead || neck == null || !GoreFX.On) { m_CoughsLeft = 0; return; }
			GoreConfig gcfg = GameConfig.Instance.gore;
			m_CoughsLeft--;
			ImpactAudio.Play(ImpactSound.Gurgle, neck.position, 0.75f);
			m_NextCough = Time.time + Random.Range(gcfg.coughInterval.x, gcfg.coughInterval.y);
			Vector3 from = neck.TransformPoint(new Vector3(0f, -0.05f, 0.09f));
			Vector3 dir = (neck.forward + Vector3.down * 0.45f).normalized;
			Color col = m_Froth ? gcfg.frothColor : gcfg.bloodColor;
			// The upper bound is exclusive, so 9–15 drops.
			int n = Random.Range(9, 16);
			for (int i = 0; i < n; i++)
			{
				Vector3 v = (dir + Random.insideUnitSphere * 0.45f).normalized * Random.Range(0.5f, 2.2f);
				GoreFX.Drop(from + Random.insideUnitSphere * 0.008f, BoneVelocity(Bone.Head) + v,
					Random.Range(gcfg.dropSize.x * 0.7f, gcfg.dropSize.y * 0.7f), Random.Range(0.6f, 1.1f), col);
			}
			GoreFX.Mist(from, dir, m_Froth ? 0.5f : 0.3f);
			// one fine spatter on the face, once
			Material gore = GoreFX.WoundMaterial;
			if (!m_CoughMarked && mannequin != null && mannequin.Built && gore != null)
			{
				m_CoughMarked = true;
				Vector3 at = neck.TransformPoint(new Vector3(Random.value < 0.5f ? -0.018f : 0.018f, -0.052f, 0.088f));
				Vector3 nrm = -neck.up;
				Track(mannequin.AddWound(Bone.Neck, at + nrm * 0.03f, nrm, 0.06f, 0.018f, gore,
					WoundDecal.Streak, Vector4.zero, 3f), Bone.Head);
			}
		}

		// ---- limbs & bleeding ----
		// Is there a wound on a limb, not yet under a tourniquet, within `reach` of a world point.
		public bool LimbWoundNear(Vector3 point, float reach)
		{
			for (int i = 0; i < m_Sites.Count; i++)
			{
				WoundSite s = m_Sites[i];
				// Only limb sites not already under a tourniquet count.
				Transform b = s.bound || Limbs.Of(s.bone) < 0 ? null : bones[(byte)s.bone];
				if (b != null && (b.TransformPoint(s.local) - point).sqrMagnitude <= reach * reach) return true;
			}
			return false;
		}

		private void AddSite(Bone bone, Vector3 local)
		{
			if (m_Sites.Count >= MaxSites) m_Sites.RemoveAt(0);
			m_Sites.Add(new WoundSite { bone = bone, local = local });
		}

		// Is there an unbandaged wound within `reach` of a world point.
		public bool OpenWoundNear(Vector3 point, float reach)
		{
			for (int i = 0; i < m_Sites.Count; i++)
			{
				WoundSite s = m_Sites[i];
				Transform b = s.bandaged ? null : bones[(byte)s.bone];
				if (b != null && (b.TransformPoint(s.local) - point).sqrMagnitude <= reach * reach) return true;
			}
			return false;
		}

		// Approximate radius of a limb segment; zero for the trunk and head.
		private static float LimbRadius(Bone b)
		{
			switch (b)
			{
				case Bone.ThighL or Bone.ThighR: return 0.075f;
				case Bone.ShinL  or Bone.ShinR:  return 0.050f;
				case Bone.UpperArmL or Bone.UpperArmR: return 0.047f;
				case Bone.ForearmL  or Bone.ForearmR:  return 0.038f;
				case Bone.Neck:                         return 0.052f;
				default: return 0f;
			}
		}

		// A bandage or tourniquet at a point in the bone's space: covers the wounds near it (a tourniquet
		// binds every wound on the limb), staunches them, and lays the dressing on the skin.
		public void Bandage(Bone boneId, Vector3 local, bool tourniquet)
		{
			Transform bone = bones[(byte)boneId];
			if (bone == null) return;
			// Sites within 10.2 cm of the dressing, in bone space, are covered.
			float cover = 0.102f;
			int chain = Limbs.Of(boneId);
			for (int i = 0; i < m_Sites.Count; i++)
			{
				WoundSite s = m_Sites[i];
				// A tourniquet binds every site on the limb. On the trunk or head (chain < 0) it
				// acts as a bandage.
				if (tourniquet && chain >= 0 && Limbs.Of(s.bone) == chain)
				{
					s.bandaged = s.bound = true;
					m_Sites[i] = s;
					Transform sb = bones[(byte)s.bone];
					if (sb != null) GoreFX.Staunch(transform, sb.TransformPoint(s.local), 0.11f);
				}
				else if (s.bone == boneId && (s.local - local).sqrMagnitude <= cover * cover)
				{
					s.bandaged = true;
					m_Sites[i] = s;
				}
			}
			Vector3 at = bone.TransformPoint(local);
			GoreFX.Staunch(transform, at, 0.11f);
			ImpactAudio.Play(ImpactSound.Bandage, at, 0.8f);
			Material gore = GoreFX.WoundMaterial;
			// Staunching and the sound happen even without decals.
			if (!GoreFX.On || mannequin == null || !mannequin.Built || gore == null) return;
			float r = LimbRadius(boneId);
			if (r > 0f)
			{
				// a wrap around the limb in two halves; a tourniquet sits a little above the wound and narrower
				float y = tourniquet ? Mathf.Max(0.02f, local.y - 0.045f) : local.y;
				Vector3 center = bone.TransformPoint(new Vector3(0f, y, 0f));
				Vector3 side = Vector3.ProjectOnPlane(bone.TransformPoint(new Vector3(local.x, y, local.z)) - center, bone.up);
				side = side.sqrMagnitude > 1e-8f ? side.normalized : bone.forward;
				Vector3 around = Vector3.Cross(bone.up, side);
				float width = tourniquet ? 0.036f : 0.078f;
				Track(mannequin.AddWound(boneId, center + side * r, around, r * 3.4f, width, gore, WoundDecal.Bandage,
					new Vector4(0f, 0f, 0f, tourniquet ? 0f : 0.9f), 12f), boneId);
				Track(mannequin.AddWound(boneId, center - side * r, -around, r * 3.4f, width, gore, WoundDecal.Bandage,
					Vector4.zero, 12f), boneId);
				return;
			}
			// trunk or head: a flat pad over the wound
			Vector3 out_dir = Vector3.ProjectOnPlane(at - bone.position, bone.up);
			out_dir = out_dir.sqrMagnitude > 1e-8f ? out_dir.normalized : bone.forward;
			Track(mannequin.AddWound(boneId, at, Vector3.Cross(bone.up, out_dir), 0.18f, 0.09f, gore, WoundDecal.Bandage,
				new Vector4(0f, 0f, 0f, 0.9f), 12f), boneId);
		}

		void Track(WoundDecal w, Bone bone)
		{
			if (w == null) return;
			// On the local player, head and neck decals go on the local-body layer with the rest of
			// what the own camera doesn't draw.
			if (m_LocalHuman && (bone == Bone.Head || bone == Bone.Neck)) w.gameObject.layer = LocalBodyLayer;
			GoreFX.TrackStain(transform, w.gameObject);
		}

		private static float PartRadius(in ShapeDef shape, Transform bone, Vector3 worldDir)
		{
			if (shape.kind == ShapeKind.Box)
			{
				// The box's half-extent along the direction: with half (0.1, 0.05, 0.05) and the
				// direction along x, this gives 0.1. Never under 4 cm.
				Vector3 local = Quaternion.Inverse(bone.rotation * Quaternion.Euler(shape.euler)) * worldDir;
				Vector3 half = shape.size * 0.5f;
				return Mathf.Max(0.04f, Mathf.Abs(local.x) * half.x + Mathf.Abs(local.y) * half.y + Mathf.Abs(local.z) * half.z);
			}
			// Every non-box shape uses size.x as its radius, never under 2 cm.
			return Mathf.Max(0.02f, shape.size.x); // sphere
		}

		private Bone NearestBone(Vector3 p)
		{
			AvatarConfig cfg = GameConfig.Instance.avatar;
			// With no bones present this stays Chest.
			Bone best = Bone.Chest;
			float bestD = float.MaxValue;
			for (int i = 0; i < bones.Length; i++)
			{
				Transform t = bones[i];
				if (t == null) continue;
				// Each bone is a segment of its configured length along its up axis.
				Vector3 a = t.position, b = a + t.up * cfg.BoneLength((Bone)i);
				float d = (Geometry.ClosestPointOnSegment(p, a, b) - p).sqrMagnitude;
				if (d < bestD) { bestD = d; best = (Bone)i; }
			}
			return best;
		}
	}
}
