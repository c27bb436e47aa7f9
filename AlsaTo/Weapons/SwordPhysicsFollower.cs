/*
 * Drives a sword or shield Rigidbody toward a pose derived from a hand transform, in one of three
 * modes: Holstered (kinematic, moved to a stored pose), Held (servoed with force and torque) and
 * Free (left to physics). Init configures the body and must run first, because every other method
 * uses body and m_Cfg. Hold sets the hand transform as the target. TrackTarget samples that target
 * and keeps smoothed velocity estimates plus a timestamp, and Step(dt) reads them each physics
 * step to build the wanted pose, apply any two-handed correction, teleport after a long break and
 * apply the clamped stable-PD force and torque. Teleport raises TeleportPending until
 * ConsumeTeleport reads it, and Weaken, ArmStrength and the support hand all scale the force and
 * torque limits.
 */
using AlsaTo.Config;
using AlsaTo.Core;
using UnityEngine;

namespace AlsaTo.Weapons
{
    /// <summary>
    /// 剣 Rigidbody に stable-PD で目標姿勢を追従させる。弾かれ・跳ね返りは物理に任せる。
    /// 目標速度のフィードフォワード＋重力補償。出力は impulse ではなく force/torque。
    /// </summary>
    public sealed class SwordPhysicsFollower : MonoBehaviour
    {
        public enum Mode : byte { Holstered, Held, Free }

        /// <summary>
        /// Mode changes only through Hold, Release and Holster; Step also calls Release when the
        /// held target has been destroyed.
        /// </summary>
        public Mode CurrentMode { get; private set; } = Mode.Holstered;
        public bool IsHeld => CurrentMode == Mode.Held;
        public Hand HeldHand { get; private set; } = Hand.None;
        /// <summary>
        /// Every Teleport sets this flag, and only ConsumeTeleport clears it, so a reader can
        /// detect a discontinuous jump once.
        /// </summary>
        public bool TeleportPending { get; private set; }
        /// <summary>
        /// Distance from the body to the wanted pose's position while held; Step sets it to zero in
        /// the other modes, and it drives the break check.
        /// </summary>
        public float Separation { get; private set; }
        /// <summary>
        /// Step resets both to zero each call; while held they hold the clamped servo force and
        /// torque, and they exclude the HoldBy pull.
        /// </summary>
        public Vector3 LastForce { get; private set; }
        public Vector3 LastTorque { get; private set; }

        /// <summary>握りで繋がっている腕の出力倍率（0.1〜1 にクランプして使う）。</summary>
        public float ArmStrength { get; set; } = 1f;
        /// <summary>追従力・追従トルクの定数倍率。</summary>
        float m_ForceScale = 1f, m_TorqueScale = 1f;

        /// <summary>
        /// If this is left unassigned, Init looks up the Rigidbody on the same GameObject.
        /// </summary>
        public Rigidbody body;
        SwordHandlingConfig m_Cfg;
        Vector3 m_Com;
        /// <summary>
        /// SwordPoseFor applies it as sword position = hand position + handRot * position, and
        /// sword rotation = handRot * rotation.
        /// </summary>
        Pose m_Grip;               // 手マウント→剣の変換
        Transform m_Target;

        /// <summary>
        /// Previous target sample, kept by TrackTarget for finite-difference velocity; Step
        /// extrapolates from m_PrevTargetTime.
        /// </summary>
        Vector3 m_PrevTargetPos;
        Quaternion m_PrevTargetRot;
        Vector3 m_TargetVel, m_TargetAngVel;
        double m_PrevTargetTime;
        bool m_HasPrevTarget;

        /// <summary>
        /// Seconds in a row that Separation has stayed above breakDistance; reset to zero on return
        /// or on a teleport.
        /// </summary>
        float m_BreakTimer;

        /// <summary>
        /// Temporary multiplier from Weaken; Step and Weaken put it back to 1 once Time.time
        /// reaches m_StrengthUntil.
        /// </summary>
        float m_StrengthScale = 1f, m_StrengthUntil;
        Pose m_Holster;

        /// <summary>
        /// The sword's own grip wins over the config default, and force and torque scales are
        /// floored at 0.1.
        /// </summary>
        public void Init(SwordHandlingConfig cfg, SwordDefinition def)
        {
            // 剣ごとの grip（SwordDefinition 側で上書き）。無ければ設定の既定。
            Pose g = def.TryGetGrip(out var dg) ? dg : new Pose(cfg.gripPositionOffset, cfg.GripRotation());
            Init(cfg, def.mass, def.centerOfMass, def.inertiaTensor, g,
                Mathf.Max(0.1f, def.forceScale), Mathf.Max(0.1f, def.torqueScale));
        }

        /// <summary>盾は自身のグリップ向き/オフセットとスケールをそのまま使う。</summary>
        public void Init(SwordHandlingConfig cfg, ShieldDefinition def)
        {
            // Unlike the sword overload, the shield's scales are passed through without a lower
            // bound.
            Init(cfg, def.mass, def.centerOfMass, def.inertiaTensor,
                new Pose(def.gripPositionOffset, def.GripRotation()), def.forceScale, def.torqueScale);
        }

        /// <summary>
        /// Sets the grip and its base to the same pose, so any earlier grip shift is dropped.
        /// </summary>
        public void Init(SwordHandlingConfig cfg, float mass, Vector3 com, Vector3 inertia, Pose grip,
            float forceScale, float torqueScale)
        {
            m_Cfg = cfg;
            m_Com = com;
            m_Grip = grip;
            m_BaseGrip = grip;
            m_ForceScale = forceScale;
            m_TorqueScale = torqueScale;
            if (body == null)
            {
                body = GetComponent<Rigidbody>();
            }
            body.mass = mass;
            body.centerOfMass = com;
            body.inertiaTensor = inertia;
            // An identity tensor rotation makes the principal axes match the body's local axes,
            // which the torque calculation in Step relies on through inertiaTensorRotation.
            body.inertiaTensorRotation = Quaternion.identity;
            body.maxAngularVelocity = cfg.maxAngularVelocity;
            body.solverIterations = cfg.solverIterations;
            body.solverVelocityIterations = cfg.solverVelocityIterations;
            body.linearDamping = cfg.linearDamping;
            body.angularDamping = cfg.angularDamping;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // Interpolation smooths rendering between physics steps, and speculative continuous
            // detection limits tunnelling during fast swings.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            body.maxDepenetrationVelocity = cfg.maxDepenetrationVelocity;
        }

        /// <summary>現在の握りオフセット（手マウント→剣）。</summary>
        public Pose GripOffset => m_Grip;

        /// <summary>握りオフセットの基準値（Init / SetGrip で更新）。</summary>
        public Pose BaseGrip => m_BaseGrip;
        /// <summary>
        /// Reference grip that SetGripShift offsets from and ResetGripShift restores.
        /// </summary>
        Pose m_BaseGrip;

        // ---- 両手持ちの補助手 ----
        /// <summary>補助手（両手持ち時のもう一方の手）。</summary>
        public Hand SupportHand { get; private set; } = Hand.None;
        /// <summary>両手で握っているか（補助手が付いている間だけ true）。</summary>
        public bool TwoHanded => CurrentMode == Mode.Held && m_Support != null;

        public Transform SupportAttach => m_Support;
        /// <summary>補助手の握り点の剣ローカル Y。</summary>
        public float SupportLocalY => m_SupportY;
        /// <summary>補助手と剣上の補助握り点との距離。</summary>
        public float SupportSeparation { get; private set; }
        /// <summary>
        /// Support-hand transform; non-null only between a successful SetSupport and ClearSupport,
        /// which Hold, Release and Holster all call.
        /// </summary>
        Transform m_Support;
        float m_SupportY;
        float m_SupportBlend;   // 0→1: 補助手が付いた瞬間の姿勢ジャンプを均す（正規化時間ランプ）
        /// <summary>
        /// Last corrected wanted pose, used to finite-difference the velocity of the
        /// support-adjusted target.
        /// </summary>
        Pose m_PrevTgt;
        bool m_HasPrevTgt;
        Vector3 m_TgtVel, m_TgtAngVel;

        /// <summary>補助手の握りを付ける。保持中のみ、主手と同じ手は不可。</summary>
        public void SetSupport(Transform attach, Hand hand, float localY)
        {
            // Ignored unless the sword is held, the transform exists and the hand differs from the
            // main hand.
            if (CurrentMode != Mode.Held || attach == null || hand == HeldHand)
            {
                return;
            }
            m_Support = attach; SupportHand = hand; m_SupportY = localY;
            m_SupportBlend = 0f;
            m_HasPrevTgt = false;   // 補助手の有無で目標(y,y',ω)が不連続に変わるため履歴を捨てる
        }

        public void ClearSupport()
        {
            // The corrected-target history is not cleared here; the next SetSupport clears it.
            m_Support = null; SupportHand = Hand.None;
            m_SupportBlend = 0f; SupportSeparation = 0f;
        }

        /// <summary>剣上の点をアンカーへ引く一時的な保持を 0.2 秒間かける。
        /// <paramref name="localY"/>が無ければ握り点を引く。</summary>
        public void HoldBy(Vector3 anchor, float? localY, float force)
        {
            m_HoldAnchor = anchor;
            m_HoldAtGrip = localY == null;
            m_HoldLocalY = localY ?? 0f;
            m_HoldForce = Mathf.Max(0f, force);
            // Each call restarts a fresh 0.2 s window measured from now, so calling it repeatedly
            // keeps the pull alive; it acts only inside Step in Held mode.
            m_HoldUntil = Time.time + 0.20f;
        }

        /// <summary>
        /// True while a HoldBy window is open, even when the sword is not in Held mode.
        /// </summary>
        public bool HeldByOther => Time.time < m_HoldUntil;

        Vector3 m_HoldAnchor;
        float m_HoldLocalY, m_HoldForce, m_HoldUntil;
        bool m_HoldAtGrip;

        /// <summary>握り点を基準の握りから剣ローカル Y 方向へずらす。</summary>
        public void SetGripShift(float localY)
        {
            // Shifts are relative to the base, not cumulative: subtracting rot*(0,y,0) raises
            // GripLocalY by y, so a base of 0.1 with a shift of 0.05 gives 0.15.
            m_Grip = new Pose(m_BaseGrip.position - m_BaseGrip.rotation * new Vector3(0, localY, 0), m_BaseGrip.rotation);
        }

        /// <summary>握りオフセットを基準値に戻す。</summary>
        public void ResetGripShift()
        {
            // The base grip itself stays unchanged here; only SetGrip and Init replace it.
            m_Grip = m_BaseGrip;
        }

        /// <summary>握りオフセットとその基準値を設定する。</summary>
        public void SetGrip(Pose grip)
        {
            m_Grip = grip;
            m_BaseGrip = grip;
        }

        /// <summary>与えた手姿勢に対する、現在の剣姿勢の握りオフセットを求める。</summary>
        public Pose GripFor(Vector3 handPos, Quaternion handRot)
        {
            var inv = Quaternion.Inverse(handRot);
            // Returns the grip that would make SwordPoseFor(handPos, handRot) reproduce the body's
            // current pose exactly.
            return new Pose(inv * (body.position - handPos), inv * body.rotation);
        }

        /// <summary>握り点の剣ローカル Y。</summary>
        public float GripLocalY => (Quaternion.Inverse(m_Grip.rotation) * -m_Grip.position).y;

        /// <summary>手姿勢から剣の目標姿勢を求める。</summary>
        public Pose SwordPoseFor(Vector3 handPos, Quaternion handRot)
        {
            var g = GripOffset;
            return new Pose(handPos + handRot * g.position, handRot * g.rotation);
        }

        /// <summary>剣姿勢から手マウント姿勢へ（SwordPoseFor の逆写像）。</summary>
        public static Pose HandPoseFor(Pose sword, Pose grip)
        {
            // Undoes the rotation first, then subtracts the rotated grip offset, so
            // HandPoseFor(SwordPoseFor(h), grip) returns h.
            var r = sword.rotation * Quaternion.Inverse(grip.rotation);
            return new Pose(sword.position - r * grip.position, r);
        }

        /// <summary>手の attach を目標にして保持状態にする。</summary>
        public void Hold(Transform attach, Hand hand)
        {
            // Drops any support hand and clears the target history, so the first TrackTarget
            // afterwards reports zero velocity instead of a jump.
            ClearSupport();
            m_Target = attach;
            HeldHand = hand;
            CurrentMode = Mode.Held;
            m_HasPrevTarget = false;
            m_BreakTimer = 0f;
            // Gravity stays on, and Step cancels it with a feed-forward force when
            // gravityCompensation is enabled.
            body.isKinematic = false;
            body.useGravity = true;   // サーボ剣は重力補償FFで手応えを保つ
        }

        /// <summary>保持を解き、姿勢は変えずに剣自身の状態のまま落とす。</summary>
        public void Release()
        {
            // Only a held sword becomes Free; calling this while holstered or already free does
            // nothing.
            if (CurrentMode != Mode.Held)
            {
                return;
            }
            ClearSupport();
            m_Target = null;
            HeldHand = Hand.None;
            CurrentMode = Mode.Free;
            body.isKinematic = false;
            body.useGravity = true;
        }

        public void Holster(Pose pose)
        {
            ClearSupport();
            m_Target = null;
            HeldHand = Hand.None;
            CurrentMode = Mode.Holstered;
            m_Holster = pose;
            // Teleport runs before the body turns kinematic, so its velocities are still cleared
            // while the body is dynamic.
            Teleport(pose);
            body.isKinematic = true;
        }

        /// <summary>
        /// Changes only the stored pose; Step moves the kinematic body there with MovePosition
        /// rather than teleporting.
        /// </summary>
        public void SetHolsterPose(Pose pose) => m_Holster = pose;

        /// <summary>姿勢を即時設定し、速度をゼロにする。</summary>
        public void Teleport(Pose pose)
        {
            // A kinematic body is driven only by pose, so its velocities are left alone.
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
            body.position = pose.position;
            body.rotation = pose.rotation;
            // Writing the transform as well makes the new pose visible at once, before physics
            // syncs the body to it.
            transform.SetPositionAndRotation(pose.position, pose.rotation);
            // Clearing the history stops the next TrackTarget from reading the jump as a huge
            // target velocity.
            m_HasPrevTarget = false;
            TeleportPending = true;
        }

        /// <summary>リグの剛体移動（回転 r・平行移動 t）に剣を同期し、速度も同じ回転で回す。
        /// 自由状態の剣は動かさない。</summary>
        public void ApplyRigJump(Quaternion r, Vector3 t)
        {
            if (CurrentMode == Mode.Free)
            {
                return;
            }
            // Velocities are read before Teleport zeroes them, then rotated and restored; a 90°
            // yaw turns (1,0,0) into (0,0,-1).
            var v = body.isKinematic ? Vector3.zero : body.linearVelocity;
            var w = body.isKinematic ? Vector3.zero : body.angularVelocity;
            Teleport(new Pose(r * body.position + t, r * body.rotation));
            if (!body.isKinematic)
            {
                body.linearVelocity = r * v;
                body.angularVelocity = r * w;
            }
        }

        public bool ConsumeTeleport()
        {
            bool b = TeleportPending;
            TeleportPending = false;
            return b;
        }

        public void Weaken(float scale, float duration)
        {
            // A new weakening during an active window keeps the smallest scale and the latest end
            // time; Weaken(0.5,1) followed by Weaken(0.8,2) gives 0.5 for 2 s.
            if (Time.time >= m_StrengthUntil)
            {
                m_StrengthScale = 1f;
            }
            m_StrengthScale = Mathf.Min(m_StrengthScale, Mathf.Clamp01(scale));
            m_StrengthUntil = Mathf.Max(m_StrengthUntil, Time.time + duration);
        }

        /// <summary>剣に impulse を加える（kinematic 中は無視）。</summary>
        public void AddImpulse(Vector3 impulse)
        {
            if (!body.isKinematic)
            {
                // An impulse applies the whole change of momentum in one step.
                body.AddForce(impulse, ForceMode.Impulse);
            }
        }

        public void TrackTarget()
        {
            if (m_Target == null)
            {
                return;
            }
            // For example, a target that moved 0.01 in 0.01 s gives a raw 1 m/s, which blends from
            // a previous 0 to 0.6 m/s.
            double now = Time.timeAsDouble;
            var p = m_Target.position;
            var r = m_Target.rotation;
            if (m_HasPrevTarget)
            {
                float dt = (float)(now - m_PrevTargetTime);
                // A second call at the same time keeps the old estimate but still stores the new
                // sample.
                if (dt > 0.0001f)
                {
                    const float a = 0.6f;   // 速度推定の平滑化係数
                    m_TargetVel = Vector3.Lerp(m_TargetVel, (p - m_PrevTargetPos) / dt, a);
                    m_TargetAngVel = Vector3.Lerp(m_TargetAngVel, Geometry.AngularVelocity(m_PrevTargetRot, r, dt), a);
                }
            }
            else
            {
                m_TargetVel = Vector3.zero;
                m_TargetAngVel = Vector3.zero;
            }
            m_PrevTargetPos = p;
            m_PrevTargetRot = r;
            m_PrevTargetTime = now;
            m_HasPrevTarget = true;
        }

        /// <summary>stable-PD。周波数と減衰比からゲインを導き、加速度指令を返す。</summary>
        static Vector3 StablePD(Vector3 error, Vector3 velError, float frequency, float damping, float dt)
        {
            // Gains come from a natural frequency floored at 0.1 Hz; the divisor makes the command
            // account for the next step's state, which keeps stiff gains stable at large dt.
            float omega = 2f * Mathf.PI * Mathf.Max(0.1f, frequency);
            float kp = omega * omega;
            float kd = 2f * damping * omega;
            float inv = 1f / (1f + kd * dt + kp * dt * dt);
            // With frequency 1, damping 1 and dt 0.02, kp≈39.48 and kd≈12.57, giving gains ≈31.16
            // on error and ≈10.54 on velocity error; the result is an acceleration that callers
            // scale by mass or inertia.
            return error * (kp * inv) + velError * ((kd + kp * dt) * inv);
        }

        public void Step(float dt)
        {
            LastForce = Vector3.zero;
            LastTorque = Vector3.zero;
            if (Time.time >= m_StrengthUntil)
            {
                m_StrengthScale = 1f;
            }

            switch (CurrentMode)
            {
                case Mode.Holstered:
                    // Re-forced every step, and MovePosition and MoveRotation let the kinematic
                    // body interpolate smoothly to the holster pose.
                    if (!body.isKinematic)
                    {
                        body.isKinematic = true;
                    }
                    body.MovePosition(m_Holster.position);
                    body.MoveRotation(m_Holster.rotation);
                    Separation = 0f;
                    break;
                case Mode.Free:
                    Separation = 0f;
                    break;
                case Mode.Held:
                {
                    if (m_Target == null)
                    {
                        // A destroyed target drops the sword into Free mode without applying any
                        // force this step.
                        Release();
                        break;
                    }
                    // 目標を前回サンプルからの経過時間分だけ外挿する（最大 0.02 秒）。
                    float targetCatchUp = Mathf.Clamp((float)(Time.fixedTimeAsDouble
                        - m_PrevTargetTime), 0f, 0.02f);
                    // The catch-up is the fixed time since the last TrackTarget sample, capped at
                    // 0.02 s, and only position is extrapolated.
                    var targetPos = m_Target.position + m_TargetVel * targetCatchUp;
                    var targetRot = m_Target.rotation;
                    var want = SwordPoseFor(targetPos, targetRot);

                    Separation = Vector3.Distance(body.position, want.position);

                    float splitForce = 1f;      // 補助手による力上限の倍率
                    float splitLeverForce = 0f;  // 補助手によるトルク上限の加算
                    float leverLimit = m_Cfg.maxTorque * m_TorqueScale;
                    var goalVel = m_TargetVel;
                    var goalAngVel = m_TargetAngVel;
                    if (m_Support != null)
                    {
                        // The blend ramps 0→1 over supportBlendTime seconds; with 0.2 s and dt
                        // 0.02 it reaches 1 after 10 steps.
                        m_SupportBlend = Mathf.MoveTowards(m_SupportBlend, 1f,
                            dt / Mathf.Max(0.01f, m_Cfg.supportBlendTime));
                        var grip = Quaternion.Inverse(m_Grip.rotation) * -m_Grip.position;
                        // anchor is the world point where the main hand holds the blade under the
                        // wanted pose, and it stays fixed while the blade is reoriented.
                        var anchor = want.position + want.rotation * grip;
                        var sup = m_Support.position;
                        // Signed distance along the blade from the main grip to the support point;
                        // its sign flips the target direction, so the blade's up axis points
                        // toward or away from the support hand.
                        float cross = m_SupportY - grip.y;
                        var span = sup - anchor;
                        float spanLen = span.magnitude;
                        SupportSeparation = Vector3.Distance(sup, body.position
                            + body.rotation * new Vector3(0f, m_SupportY, 0f));
                        splitForce = 1f + m_Cfg.supportForce * m_SupportBlend;
                        // When the hands are too close together, or too little apart along the
                        // blade, only the force boost applies.
                        if (spanLen > m_Cfg.supportMinSeparation
                            && Mathf.Abs(cross) > m_Cfg.supportMinSeparation * 0.7f)
                        {
                            // 剣軸を支え点へ向ける（握り点を中心に回す）
                            var target = span / spanLen * Mathf.Sign(cross);
                            // The minimal rotation carrying the wanted up axis onto the support
                            // direction is applied, then the position is recomputed so that the
                            // grip point stays on the anchor.
                            var axisGoal = Quaternion.FromToRotation(want.rotation * Vector3.up, target)
                                * want.rotation;
                            var eff = Quaternion.Slerp(want.rotation, axisGoal, m_SupportBlend);
                            want = new Pose(anchor - eff * grip, eff);
                            // For example, supportLeverForce 50, span 0.3 and cross 0.25 give 50 *
                            // min(0.3, 0.35) = 15 at full blend.
                            splitLeverForce = m_Cfg.supportLeverForce * Mathf.Min(spanLen, Mathf.Abs(cross) + 0.1f)
                                * m_SupportBlend;
                        }
                        // 補助手で補正した目標の速度を推定し、主手の目標速度とブレンドする。
                        if (m_HasPrevTgt)
                        {
                            m_TgtVel = Vector3.Lerp(m_TgtVel,
                                (want.position - m_PrevTgt.position) / dt, 0.5f);
                            m_TgtAngVel = Vector3.Lerp(m_TgtAngVel,
                                Geometry.AngularVelocity(m_PrevTgt.rotation, want.rotation, dt), 0.5f);
                            goalVel = Vector3.Lerp(m_TargetVel, m_TgtVel, m_SupportBlend);
                            goalAngVel = Vector3.Lerp(m_TargetAngVel, m_TgtAngVel, m_SupportBlend);
                        }
                        else
                        {
                            // On the first step after attaching, the estimates are seeded from the
                            // main hand, and the goal velocities stay at the main-hand values.
                            m_TgtVel = m_TargetVel;
                            m_TgtAngVel = m_TargetAngVel;
                        }
                        m_PrevTgt = want;
                        m_HasPrevTgt = true;
                    }

                    if (Separation > m_Cfg.breakDistance)
                    {
                        m_BreakTimer += dt;
                        if (m_BreakTimer >= m_Cfg.breakTime)
                        {
                            // 離れすぎが続いたら目標姿勢へテレポートする。
                            Teleport(want);
                            m_BreakTimer = 0f;
                            // Leaving the switch here means no force or hold pull is applied in
                            // the teleport step.
                            break;
                        }
                    }
                    else
                    {
                        m_BreakTimer = 0f;
                    }

                    // For example, Weaken at 0.5 combined with ArmStrength 0.1 leaves 5% of every
                    // limit.
                    float push = m_StrengthScale * Mathf.Clamp(ArmStrength, 0.1f, 1f);
                    var comWorld = want.position + want.rotation * m_Com;
                    // Rigid-body point velocity v + ω × r of the wanted center of mass, so that
                    // the force also tracks rotation about the hand.
                    var goalPointVel = goalVel + Vector3.Cross(goalAngVel, comWorld - want.position);
                    var linear = StablePD(comWorld - body.worldCenterOfMass,
                        goalPointVel - body.linearVelocity,
                        m_Cfg.positionFrequency, m_Cfg.positionDamping, dt) * body.mass;
                    if (m_Cfg.gravityCompensation && body.useGravity)
                    {
                        // Subtracting gravity·mass adds an upward force equal to the weight, and
                        // it counts toward the force limit clamped next.
                        linear -= Physics.gravity * body.mass;
                    }
                    // The force limit grows with the support force boost and shrinks with push.
                    linear = Vector3.ClampMagnitude(linear, m_Cfg.maxForce * m_ForceScale * splitForce * push);
                    body.AddForce(linear, ForceMode.Force);
                    LastForce = linear;

                    // This is the rotation from the current to the wanted orientation; negating a
                    // quaternion with w<0 picks the shorter arc, so the angle stays at 180° or
                    // below.
                    var q = want.rotation * Quaternion.Inverse(body.rotation);
                    if (q.w < 0)
                    {
                        q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
                    }
                    q.ToAngleAxis(out float angle, out var axis);
                    // A tiny angle or a NaN axis means zero pose error, while the angular velocity
                    // error still acts.
                    var angular = StablePD(float.IsNaN(axis.x) || angle < 0.001f
                            ? Vector3.zero
                            : axis.normalized * (angle * Mathf.Deg2Rad),
                        goalAngVel - body.angularVelocity,
                        m_Cfg.rotationFrequency, m_Cfg.rotationDamping, dt);
                    var q1 = body.rotation * body.inertiaTensorRotation;
                    // Rotates the angular acceleration into the principal frame, scales it by the
                    // principal moments and rotates it back, which gives torque = I·α.
                    var torque = q1 * Vector3.Scale(body.inertiaTensor, Quaternion.Inverse(q1) * angular);
                    torque = Vector3.ClampMagnitude(torque,
                        (leverLimit + splitLeverForce) * push);
                    body.AddTorque(torque, ForceMode.Force);
                    LastTorque = torque;

                    // 一時的な保持：握り点（または指定した剣ローカル Y の点）をアンカーへ引く。
                    if (Time.time < m_HoldUntil && m_HoldForce > 0f)
                    {
                        var local = m_HoldAtGrip ? Quaternion.Inverse(m_Grip.rotation) * -m_Grip.position
                            : new Vector3(0, m_HoldLocalY, 0);
                        var hp = body.position + body.rotation * local;
                        // A spring-damper with fixed gains of 2600 and 90, clamped to m_HoldForce;
                        // a point 0.01 m away and at rest gets 26 N, applied at the point so it
                        // also twists the body.
                        var hf = Vector3.ClampMagnitude(
                            (m_HoldAnchor - hp) * 2600f - body.GetPointVelocity(hp) * 90f, m_HoldForce);
                        body.AddForceAtPosition(hf, hp);
                    }
                    break;
                }
            }
        }
    }
}
