/*
 * Drives a dying creature's visible and audible behaviour from per-frame update calls: a two-bone
 * IK solver for limb poses, eye closing and drooping, jaw motion, "playing possum" when the player
 * looks on, stab-depth tracking that can raise the cause of death, a hand that clamps a wounded
 * leg, and cause-driven groans, gurgles and breaths. Shared fields such as cause, phase,
 * crawlLimit, clampWeight, stainTimer and ThroesEndTime carry state between frames. SetCause links
 * the wound tracking to the rest: a changed cause re-rolls timings and grips. The static
 * closedEyes set records creatures whose automatic eye clips are switched off, so OpenEyes can
 * later restore only those.
 */
using UnityEngine;
using ThunderRoad;
namespace DeathCore { internal sealed partial class Throe {
/// <summary>
/// Works out limb rotations by the law of cosines. Distance is clamped into a reachable band, e.g.
/// upper 0.3 and lower 0.25 with target 0.6 away gives reach 0.54175 and cos ≈ 0.988. The bend
/// plane is the hint with its component along the target direction removed, or the target direction
/// crossed with world up. Returns false with identity rotations when the target sits on the root or
/// no bend plane can be found.
/// </summary>
private static bool SolveTwoBoneIk(Vector3 root, float upperLength, float lowerLength, Vector3 upperAxis, Vector3 lowerAxis, Quaternion upperRest, Quaternion lowerRest, Quaternion endRest, Vector3 target, Vector3 hint, Vector3 endNormal, out Quaternion upper, out Quaternion lower, out Quaternion end) {
  // The 0.03 and 0.985 margins keep the chain from fully folding or fully straightening, so sin
  // never reaches zero and the elbow direction stays defined.
  upper = lower = end = Quaternion.identity;Vector3 toTarget=target-root;float dist=toTarget.magnitude;if(dist<0.0001f)return false;Vector3 dir=toTarget/dist;float reach=Mathf.Clamp(dist,Mathf.Abs(upperLength-lowerLength)+0.03f,(upperLength+lowerLength)*0.985f);
  float cos=Mathf.Clamp((upperLength*upperLength+reach*reach-lowerLength*lowerLength)/(2f*upperLength*reach),-1f,1f);float sin=Mathf.Sqrt(1f-cos*cos);Vector3 bend=hint-dir*Vector3.Dot(hint,dir);if(bend.sqrMagnitude<0.0001f)bend=Vector3.Cross(dir,Vector3.up);
  // Upper is the rest rotation turned so its axis points along upperDir. Lower first inherits that
  // with its rest offset, and is aligned only after the twist step.
  if(bend.sqrMagnitude<0.0001f)return false;bend.Normalize();Vector3 upperDir=dir*cos+bend*sin;Vector3 lowerDir=(dir*reach-upperDir*upperLength).normalized;upper=Quaternion.FromToRotation(upperRest*upperAxis,upperDir)*upperRest;lower=upper*lowerRest;Vector3 twist=Vector3.Cross(upperDir,lower*lowerAxis),wanted=Vector3.Cross(upperDir,lowerDir);
  // Spins the upper bone about its own direction so the lower bone bends in the wanted plane. It
  // is skipped when either cross product is near zero, since the signed angle would be
  // meaningless.
  if(twist.sqrMagnitude>0.01f&&wanted.sqrMagnitude>0.0001f){upper=Quaternion.AngleAxis(Vector3.SignedAngle(twist,wanted,upperDir),upperDir)*upper;lower=upper*lowerRest;}
  lower=Quaternion.FromToRotation(lower*lowerAxis,lowerDir)*lower;end=lower*endRest;
  // Turns the end 85% of the way toward having its back axis face endNormal, not fully. A zero
  // endNormal leaves the end at its rest offset.
  if(endNormal.sqrMagnitude>0.0001f)end=Quaternion.Slerp(Quaternion.identity,Quaternion.FromToRotation(end*Vector3.back,endNormal.normalized),0.85f)*end;
  return true;
}
/// <summary>
/// Copies the stored side values and reports true only if LimbStates[side] was stamped during the
/// current frame. Stale data is still written to the out values.
/// </summary>
internal bool TryGetHandPose(int side, out Vector3 position, out Quaternion rotation, out Quaternion targetRotation) { position=LimbVelocities[side];rotation=LimbRotations[side];targetRotation=LimbTargetRotations[side];return LimbStates[side]==Time.frameCount; }
internal string DescribeState() { return"grip="+GripState+" holds="+(LimbGripped[0]?"L":"")+(LimbGripped[1]?"R":"")+" wL="+LimbTargets[0].ToString("0.00")+" wR="+LimbTargets[1].ToString("0.00")+" eL="+LimbTargetWeights[0].ToString("0.000")+" eR="+LimbTargetWeights[1].ToString("0.000"); }
internal float GetEffort(int side) { return LimbTargetWeights[side]; }
internal float GetWeight(int side) { return LimbTargets[side]; }
/// <summary>
/// The isFalling flag makes the destabilize step run once per instance. The brain is stopped on
/// every call while it is still active. Exceptions are logged, not rethrown.
/// </summary>
private void Cripple() {
  if(!isFalling){isFalling=true;try{if(ragdoll.state==Ragdoll.State.Standing)ragdoll.SetState(Ragdoll.State.Destabilized);}catch(System.Exception ex){ModLogger.LogError("cripple",ex);}}
  Brain brain=creature.brain;if(brain==null||brain.instance==null||!brain.instance.isActive)return;try{brain.Stop();}catch(System.Exception ex){ModLogger.LogError("cripple brain",ex);}
}
/// <summary>
/// Ends the death sequence according to EndReason. "killed" only stops the module. Removal reasons,
/// or a creature already killed, leave everything alone. Otherwise the ragdoll goes inert and the
/// creature either rests with legs given way or is killed outright.
/// </summary>
private void ResolveDeath() {
  if(creature==null){return;}
  if(EndReason=="killed"){StopDeathModule();return;}
  if(creature.isKilled||EndReason=="despawn"||EndReason=="gone"||EndReason=="unload"){return;}
  ReleaseRagdoll();FreezeLocomotion();
  // A broken fall leaves the creature alive and inert, without Kill or StopDeathModule. The leg
  // argument is 1 when no limb break is found at index 0, otherwise 0.
  if(IsBrokenFall()){try{if(ragdoll.state!=Ragdoll.State.Inert)ragdoll.SetState(Ragdoll.State.Inert);}catch(System.Exception ex){ModLogger.LogError("rest",ex);}WoundTracker.ForceLegGiveWay(creature,!BoneBreakHandler.HasAnyLimbBreak(creature,0)?1:0);ModLogger.LogDebug("rests "+creature.name+" reason="+EndReason);return;}
  // Inert state and Kill share one try, so a failure in SetState also skips Kill. StopDeathModule
  // below still runs.
  try{if(ragdoll.state!=Ragdoll.State.Inert)ragdoll.SetState(Ragdoll.State.Inert);creature.Kill(DamageContext.ToDamageStruct(creature));}catch(System.Exception ex){ModLogger.LogError("bleed out",ex);}
  StopDeathModule();ModLogger.LogDebug("bled out "+creature.name+" reason="+EndReason);
}
internal string GetEyeState() { return HandPose; }
private void CloseEyes() {
  // Head causes (Brain, Skull) use BrainDroopChance instead of DroopChance to pick a partial droop
  // over a full close.
  if(!RealisticDeaths.Settings.CloseEyes)return;bool headCause=cause==RealisticDeaths.Cause.Brain||cause==RealisticDeaths.Cause.Skull;
  if(UnityEngine.Random.value<(headCause?BrainDroopChance:DroopChance)){PlayEyeDroop();return;}
  HandPose="shut";
  // The clip's original duration is kept for the timing routine while the clip itself is stretched
  // to twice CloseEyesDuration. Timing fields are cleared so it plays now, and automatic eye clips
  // are turned off so they do not reopen the eyes.
  try{CreatureData.EyeClip clip=creature.GetEyeClip("CloseEyes");if(clip==null)return;float duration=clip.duration;clip.duration=CloseEyesDuration*2f;clip.lastEndTime=-1f;clip.nextPlayDelay=-1f;clip.maxIndividualDelay=0f;creature.autoEyeClipsActive=false;
    creature.PlayEyeClip(clip);closedEyes.Add(creature);CoroutineRunner.StartRoutine(EyeClipRoutine(clip,duration));}catch(System.Exception ex){ModLogger.LogError("eyes",ex);}
}
private void PlayEyeDroop() {
  // The droop amount is stored into HandPose as text, which GetEyeState returns.
  float amount=UnityEngine.Random.Range(DroopMin,DroopMax);HandPose="droop "+amount.ToString("0.00");ApplyEyeDroop(creature,amount); }
internal static void ApplyEyeDroop(Creature target, float amount) {
  // Adding the creature to closedEyes is what lets OpenEyes later switch automatic clips back on.
  try{target.autoEyeClipsActive=false;closedEyes.Add(target);CoroutineRunner.StartRoutine(new EyeCloseRoutine(0){creature=target,closeScale=amount});}catch(System.Exception ex){ModLogger.LogError("eyes droop",ex);}
}
private static System.Collections.IEnumerator EyeDroopRoutine(Creature target, float closeScale) {
  // Runs for closeScale seconds, e.g. 0.5 s for scale 0.5. The lerp factor elapsed*6 reaches 1
  // after about 0.17 s. Each frame the creature's close amount is copied onto every non-null eye.
  // It stops at once if the creature is gone or CloseEyes is disabled.
  for(float elapsed=0f;elapsed<closeScale;elapsed+=Time.deltaTime){if(target==null||!RealisticDeaths.Settings.CloseEyes)yield break;try{target.closeAmount=Mathf.Lerp(target.closeAmount,closeScale,elapsed*6f);for(int index=0;index<target.allEyes.Count;index++){var eye=target.allEyes[index];if(eye==null)continue;eye.closeAmount=target.closeAmount;eye.SetClose();}}catch(System.Exception ex){ModLogger.LogError("close",ex);}yield return null;}
}
internal static void OpenEyes(Creature target) {
  // Remove doubles as the guard: a creature not in closedEyes, or already reopened, is left
  // untouched.
  if(target==null||!closedEyes.Remove(target))return;try{target.autoEyeClipsActive=true;foreach(var eye in target.allEyes){if(eye==null)continue;eye.closeAmount=0f;eye.SetClose();}}catch(System.Exception ex){ModLogger.LogError("eyes open",ex);}
}
internal static void ClearClosedEyes() { closedEyes.Clear(); }
internal static void ForgetCreature(Creature target) { closedEyes.Remove(target); }
private static System.Collections.IEnumerator EyeClipRoutine(CreatureData.EyeClip eyeClip, float targetDuration) {
  // For targetDuration seconds, keeps lastEndTime exactly one clip length behind the current time
  // and nextPlayDelay at -1 on every frame.
  for(float elapsed=0f;elapsed<targetDuration;elapsed+=Time.deltaTime){eyeClip.lastEndTime=Time.time-eyeClip.duration;eyeClip.nextPlayDelay=-1f;yield return null;}
}
private void UpdateJawMotion(float deltaTime) {
  var speak=GetSpeakModule();if(speak==null||speak.isSpeaking){return;}
  // After a sever, the jaw moves only within FinishedJawWindow seconds of LastGripTime. Perlin
  // noise above 0.62 opens it by (noise-0.62)*1.2, e.g. 0.8 gives 0.216. Otherwise it drifts to
  // half the rest weight, at 60% of the usual speed.
  if(HasSevered){float since=Time.time-LastGripTime;if(since>FinishedJawWindow)return;float noise=Mathf.PerlinNoise(RandomSeed,since*3.5f);crawlLimit=Mathf.MoveTowards(crawlLimit,noise>0.62f?(noise-0.62f)*1.2f:JawRestWeight*0.5f,deltaTime*JawSpeed*0.6f);isCrawlingLeft=true;ApplyJawWeight(speak,crawlLimit);return;}
  // A negative target means "no request"; sources below raise or override it.
  float reserve=BoneBreakHandler.HasBreak(creature,DeathCore.Phase.Final,0)?BoneBreakHandler.ReserveRatio:0f,target=-1f;
  if(hasHeadWound)target=0.08f+0.35f*Mathf.PerlinNoise(RandomSeed+7f,Time.time*5f);
  // A playing groan replaces the head-wound value with its envelope, mapped into 0.2–1.
  if(GroanSource!=null&&GroanSource.isPlaying&&GroanSource.clip!=null)target=Mathf.Clamp01(0.2f+DeathSounds.EnvelopeLevel(GroanSource.clip,GroanSource.time)*0.9f);
  float flinch=GetFlinchEase();if(flinch>0f)target=Mathf.Max(target,flinch*0.8f);
  // With no request, the jaw is left alone unless it was already driven, a posture is active, or a
  // final-phase break adds reserve. Otherwise it closes during the posture window and rests at
  // JawRestWeight after it.
  if(target<0f){if(!isCrawlingLeft&&posture==Posture.None&&reserve<=0f)return;target=posture!=Posture.None&&GetThroesProgress()<postureEndProgress?0f:JawRestWeight;}
  // crawlStamina only ever rises here, holding the peak opening reported by GetPeakJaw.
  target=Mathf.Max(target,reserve);isCrawlingLeft=true;crawlLimit=Mathf.MoveTowards(crawlLimit,target,deltaTime*JawSpeed);crawlStamina=Mathf.Max(crawlStamina,crawlLimit);
  ApplyJawWeight(speak,crawlLimit);
}
/// <summary>
/// Writes both current and target weight so the speak module holds this value. The jaw's animation
/// bone is cached on first use. The bone is blended from its original rotation toward the original
/// rotated by jawMaxRotation, weight 0 closed and 1 fully open.
/// </summary>
private void ApplyJawWeight(BrainModuleSpeak speak, float weight) {
  speak.jawCurrentWeight=weight;speak.jawTargetWeight=weight;
  if(!speak.moveMouth||creature.jaw==null)return;
  if(bleedAnchor==null){var bone=ragdoll.GetBone(creature.jaw);bleedAnchor=bone!=null?bone.animation:null;if(bleedAnchor==null)return;}
  bleedAnchor.localRotation=Quaternion.Lerp(speak.jawOrgLocalRotation,speak.jawOrgLocalRotation*Quaternion.Euler(creature.jawMaxRotation),weight);
}
private void RefreshJaw(bool open) {
  // Skips when the jaw was never driven and a close is requested, so an idle jaw is not forced
  // shut.
  if(!isCrawlingLeft&&!open)return;var speak=GetSpeakModule();if(speak==null||speak.isSpeaking){return;}
  float reserve=BoneBreakHandler.HasBreak(creature,DeathCore.Phase.Final,0)?BoneBreakHandler.ReserveRatio:0f;
  // Opening never goes below JawOpenWeight or the reserve, nor below half the current weight.
  // Closing falls back to the reserve.
  ApplyJawWeight(speak,open?Mathf.Max(Mathf.Max(JawOpenWeight,reserve),speak.jawCurrentWeight*0.5f):reserve);
}
internal float GetJawWeight() { return crawlLimit; }
internal float GetPeakJaw() { return crawlStamina; }
internal bool IsPlayingPossum() { return IsPossumActive; }
internal int GetPossumCount() { return possumCount; }
private void RollPossum() {
  // Percent roll: Range(0,100) yields integers 0–99, so a setting of 25 passes on 25 of 100
  // values. Only living creatures can be selected.
  isAnchored=IsLiving&&RealisticDeaths.Settings.PlayingPossum>0&&UnityEngine.Random.Range(0,100)<RealisticDeaths.Settings.PlayingPossum;
}
private void UpdatePossum(float progress, float time) {
  if(!isAnchored&&!IsPossumActive)return;
  // Without a local player head there is no observer, so possum mode is cancelled.
  var player=Player.local!=null?Player.local.creature:null;if(player==null||player.ragdoll==null||player.ragdoll.headPart==null){IsPossumActive=false;return;}
  var eyes=player.centerEyes!=null?player.centerEyes:player.ragdoll.headPart.transform;
  // Distance is horizontal only. The player counts as watching when the head lies within the cone
  // set by PossumViewDot around the view direction.
  Vector3 offset=headPart.transform.position-eyes.position,flat=new Vector3(offset.x,0f,offset.z);float distance=flat.magnitude;bool watched=offset.sqrMagnitude>0.0001f&&Vector3.Dot(eyes.forward,offset.normalized)>PossumViewDot;
  if(!IsPossumActive){
    // Starting needs the player close, watching, early progress, no sever and no suspension. Each
    // start is counted.
    if(distance<PossumStartDistance&&watched&&progress<PossumMaxProgress&&!HasSevered&&!IsSuspended){IsPossumActive=true;possumCount++;LastClipTime=-1f;ModLogger.LogDebug("possum "+creature.name+" plays dead dist="+distance.ToString("0.0"));}
    return;
  }
  // Being watched within keep distance resets the timer. The first other frame starts it, and
  // possum ends once the player is beyond keep distance or has not watched for PossumWaitTime.
  if(watched&&distance<=PossumKeepDistance){LastClipTime=-1f;return;}if(LastClipTime<0f)LastClipTime=time;if(distance>PossumKeepDistance||time-LastClipTime>PossumWaitTime)EndPossum("player away");
}
private void EndPossum(string reason) {
  // Clearing isAnchored stops UpdatePossum from starting again until RollPossum selects the
  // creature anew.
  if(!IsPossumActive)return;IsPossumActive=false;isAnchored=false;ModLogger.LogDebug("possum "+creature.name+" moves again ("+reason+")");
}
internal string GetLastOrgan() { return OrganHit.ToString(); }
internal string GetWoundSummary() { return ExitTag; }
private void RecordStab(DeathInfo info, CollisionInstance collision) {
  // The entry point and direction are later treated as local to WoundPart. isReleased starts true
  // when the depth was already measured, so the first update must beat the stored depth.
  lastCollision=collision;isCollisionFatal=true;isReleased=info.IsDepthMeasured;collisionPoint=info.StabEntryPoint;collisionNormal=info.StabDirection;collisionForce=info.StabDepth;OrganHit=info.AffectedOrgan;ExitTag=info.Description;ModLogger.LogDebug("stab "+creature.name+" "+ExitTag+" measured="+isReleased.ToString());
}
private void UpdateStab(float time) {
  if(!isCollisionFatal)return;
  // Tracking stops for good after StabWindow, when OrganHitTester.MissValue is non-negative, or
  // when the collision or wound part is missing.
  if(time-StartTime>StabWindow||OrganHitTester.MissValue>=0f||lastCollision==null||WoundPart==null){isCollisionFatal=false;return;}
  var damage=lastCollision.damageStruct;if(damage.penetration==DamageStruct.Penetration.None||damage.penetrationPoint==null||damage.hitRagdollPart!=WoundPart){return;}
  // Depth is how far the penetration point lies past the entry along the stab direction, floored
  // at zero.
  Vector3 entry=WoundPart.transform.TransformPoint(collisionPoint),direction=WoundPart.transform.TransformDirection(collisionNormal);float depth=Mathf.Max(0f,Vector3.Dot(damage.penetrationPoint.position-entry,direction));
  // The first reading is taken at any depth. Later readings need at least StabDepthStep more depth
  // than the stored one.
  bool first=!isReleased;if(!first&&depth<collisionForce+StabDepthStep)return;
  isReleased=true;collisionForce=first?depth:Mathf.Max(collisionForce,depth);RealisticDeaths.Organ organ=OrganHitTester.TraceOrgan(creature,entry,direction,collisionForce,out string description);if(organ==RealisticDeaths.Organ.None)return;
  // A deeper trace replaces the organ only with one of strictly higher priority.
  if(!first&&OrganHitTester.OrganPriority(organ)<=OrganHitTester.OrganPriority(OrganHit))return;
  OrganHit=organ;ExitTag=description;SetCause(DeathRules.CauseFromOrgan(organ,WoundPart==spinePart),description);
}
private void SetCause(RealisticDeaths.Cause newCause, string detail) {
  // The cause can change only during Phase.Settling. Setting the same cause does nothing.
  if(newCause==cause||phase!=Phase.Settling)return;ModLogger.LogDebug("cause "+creature.name+" "+cause+" -> "+newCause+" "+detail);
  // Only non-living creatures get a new duration. A heart cause shortens it to a random heart
  // delay if that is smaller.
  cause=newCause;if(!IsLiving)Duration=cause==RealisticDeaths.Cause.Heart?Mathf.Min(RolledDuration,UnityEngine.Random.Range(HeartMinDelay,HeartMaxDelay)):RolledDuration;
  // Grips are released before a new grip is chosen, so the hands do not keep holding for the old
  // cause.
  RollCrawlAndSeizure();LimbGripped[0]=LimbGripped[1]=false;ChooseGrip();UpdateHandGrip();RollDeathTimeline();
}
private bool IsClampingSide(int side) { return side==LimbCheckIndex&&clampWeight>0.05f; }
private float GetClampWeight(int side) { return side==LimbCheckIndex?clampWeight:0f; }
private int GetStumpSide() { return HasStump&&WoundPart!=null?BrokenLimbIndex:-1; }
internal bool IsArmStump() { return HasArmStump; }
private bool IsLimbGrip() { return GripState==Grip.LegL||GripState==Grip.LegR||GripState==Grip.ArmL||GripState==Grip.ArmR; }
/// <summary>
/// Arm wounds are breaks on this side under Phase.Start, StartAlt or Middle. Leg wounds use EndAlt
/// or End.
/// </summary>
private bool HasArmWound(int side) { return BoneBreakHandler.HasBreak(creature,DeathCore.Phase.Start,side)||BoneBreakHandler.HasBreak(creature,DeathCore.Phase.StartAlt,side)||BoneBreakHandler.HasBreak(creature,DeathCore.Phase.Middle,side); }
private bool HasLegWound(int side) { return BoneBreakHandler.HasBreak(creature,DeathCore.Phase.EndAlt,side)||BoneBreakHandler.HasBreak(creature,DeathCore.Phase.End,side); }
private bool HasAnyLimbWound(int side) { return HasLegWound(side)||BoneBreakHandler.HasBreak(creature,DeathCore.Phase.MiddleAlt,side); }
private bool IsHandHeld(int side) { return HasArmWound(side)||(HasArmStump&&BrokenLimbIndex==side); }
/// <summary>
/// A stump that is not an arm stump counts as a held foot on its side.
/// </summary>
private bool IsFootHeld(int side) { return HasLegWound(side)||(HasStump&&!HasArmStump&&BrokenLimbIndex==side); }
private bool AreBothHandsHeld() { return IsHandHeld(0) && IsHandHeld(1); }
private bool AreBothFeetHeld() { return IsFootHeld(0) && IsFootHeld(1); }
/// <summary>
/// Squeezed means a strong clamp, or a limb grip whose main hand weight is above 0.6 while its
/// effort is non-negative but below 0.12.
/// </summary>
private bool IsSqueezed() { return clampWeight > 0.6f || (IsLimbGrip() && LimbTargets[mainGripHand] > 0.6f && LimbTargetWeights[mainGripHand] >= 0f && LimbTargetWeights[mainGripHand] < 0.12f); }
private void UpdateGrip(float deltaTime, float time, Vector3 up, Vector3 forward, Vector3 right, bool allowed) {
  int stumpSide=GetStumpSide();bool canHold=allowed&&stumpSide>=0&&!HasArmStump&&RealisticDeaths.Settings.HoldWounds;
  // The first call schedules the first clamp attempt 3–5 s ahead.
  if(LastSlumpTime<0f)LastSlumpTime=time+UnityEngine.Random.Range(3f,5f);
  // An attempt needs a leg stump on a free, ready hand not reserved by forcedHand, after the
  // previous hold and with no active stroke.
  if(canHold&&time>=PostSlideTimer&&time>=LastSlumpTime&&ActiveStroke<0){
    LastSlumpTime=time+GripInterval*UnityEngine.Random.Range(0.7f,1.4f);RagdollHand hand=stumpSide==0?leftHand:rightHand;
    // Each clamp lasts GripHoldTime scaled by 0.8–1.3, is counted, and sets isStunned, which
    // PlayHitVocal takes as an urgent cry.
    if(IsHandReady(stumpSide)&&hand.grabbedHandle==null&&(!hasForcedHand||stumpSide!=forcedHand)){LimbCheckIndex=stumpSide;PostSlideTimer=time+GripHoldTime*UnityEngine.Random.Range(0.8f,1.3f);impactFrames++;isStunned=true;}
  }
  // Weight rises at 2.5 per second and falls at 2 per second, about 0.4 s to full and 0.5 s to
  // release.
  bool holding=canHold&&time<PostSlideTimer;clampWeight=Mathf.MoveTowards(clampWeight,holding?1f:0f,deltaTime*(holding?2.5f:2f));
  if(clampWeight<=0.001f||LimbCheckIndex<0)return;
  RagdollHand grippingHand=LimbCheckIndex==0?leftHand:rightHand;RagdollPart thigh=LimbCheckIndex==0?LeftThigh:RightThigh,shin=LimbCheckIndex==0?LeftShin:RightShin;
  if(grippingHand==null||thigh==null)return;
  Vector3 top=thigh.transform.position,bottom=shin!=null?shin.transform.position:top-up*0.4f,side=LimbCheckIndex==0?-right:right;
  // Target is 30% down from thigh to shin, 7 cm behind and 3 cm outward. Without a shin, the shin
  // point is taken as 0.4 below the thigh.
  impactDirection=Vector3.Lerp(top,bottom,0.3f)-forward*0.07f+side*0.03f;
  TryReachHand(grippingHand,impactDirection,side*0.6f-forward*0.5f+up*0.2f,forward,clampWeight);
}
private void ApplyGripForce() {
  if(LimbCheckIndex<0||clampWeight<0.2f)return;var hand=LimbCheckIndex==0?leftHand:rightHand;if(hand==null||hand.isSliced||hand.physicBody.isKinematic)return;
  // Spring-damper acceleration toward the clamp point, limited to GripMaxAccel. Lift cancels
  // gravity in proportion to clamp weight.
  Vector3 lift=-Physics.gravity*clampWeight,pull=Vector3.ClampMagnitude((impactDirection-GetHandPosition(LimbCheckIndex))*GripSpring*clampWeight-hand.physicBody.velocity*GripDamping,GripMaxAccel);
  // The forearm gets full lift and half the pull, the upper arm lift only. Kinematic bodies are
  // skipped.
  hand.physicBody.AddForce(pull+lift,ForceMode.Acceleration);var forearm=hand.parentPart;var upperArm=forearm!=null?forearm.parentPart:null;if(forearm!=null&&!forearm.physicBody.isKinematic)forearm.physicBody.AddForce(lift+pull*0.5f,ForceMode.Acceleration);if(upperArm!=null&&!upperArm.physicBody.isKinematic)upperArm.physicBody.AddForce(lift,ForceMode.Acceleration);
}
internal string DescribeClamp() { return"clampW="+clampWeight.ToString("0.00")+" clampSide="+LimbCheckIndex+" clamps="+impactFrames+" pulses="+bleedStartCount+" squeezed="+IsSqueezed()+" stump="+(GetStumpSide()<0?"none":(HasArmStump?"arm":"leg")+GetStumpSide())+" bpm="+GetPoolCurve(GetThroesProgress()).ToString("0"); }
internal int GetClampCount() { return impactFrames; }
internal int GetPulseCount() { return bleedStartCount; }
private bool IsThroatOrLung() { return cause==RealisticDeaths.Cause.Throat || cause==RealisticDeaths.Cause.Lung; }
private bool CanChoke() { return IsThroatOrLung() && RealisticDeaths.Settings.BloodChoke && RealisticDeaths.Settings.Groans; }
private bool IsBreathingCause() { return IsThroatOrLung() || cause==RealisticDeaths.Cause.Heart; }
private bool IsBrainCause() { return cause==RealisticDeaths.Cause.Brain || cause==RealisticDeaths.Cause.Spine || cause==RealisticDeaths.Cause.Shock || cause==RealisticDeaths.Cause.Severed || cause==RealisticDeaths.Cause.Strangle; }
private bool IsNonFatalCause() { return (cause==RealisticDeaths.Cause.Body) || cause==RealisticDeaths.Cause.Limb || cause==RealisticDeaths.Cause.Gut || cause==RealisticDeaths.Cause.Burn; }
private bool IsFemale() { return creature.data!=null && creature.data.gender==CreatureData.Gender.Female; }
/// <summary>
/// Returns the progress at which speech is cut: 0 for brain-type causes and throat, ChokeThreshold
/// for lung and heart, never for the rest.
/// </summary>
private float GetHushThreshold() { if(IsBrainCause())return 0f;if(IsBreathingCause())return cause!=RealisticDeaths.Cause.Throat?ChokeThreshold:0f;return float.MaxValue; }
private void StopSpeech(BrainModuleSpeak speak) {
  // Each cut is counted, and the time is kept in PreviousProgress.
  if(speak==null || !speak.isSpeaking)return;try{speak.StopSpeak(true);hushCount++;PreviousProgress=Time.time;}catch(System.Exception ex){ModLogger.LogError("hush",ex);}
}
private void UpdateGroans(float progress, float time) {
  if(!RealisticDeaths.Settings.Groans)return;
  var speak=GetSpeakModule();if(progress>=GetHushThreshold()){hushed=true;StopSpeech(speak);}
  // The choke starts once, with a full-volume gurgle, and sets the next gurgle 1.2–2 s later.
  if(CanChoke()&&!chokeStarted&&progress>ChokeThreshold){chokeStarted=true;stainTimer=time+UnityEngine.Random.Range(1.2f,2f);PlayGurgle(1f,false);}
}
private void UpdateSpeechCause(float progress, float time) {
  var speak=GetSpeakModule();
  // Brain and breathing causes, hushed creatures and progress past FallProgressA silence normal
  // speech before any cause sound is picked.
  if(hushed||IsBrainCause()||IsBreathingCause()||progress>=FallProgressA)StopSpeech(speak);
  if(cause==RealisticDeaths.Cause.Severed)return;
  if(IsVocalizing(speak))return;
  if(ExceedsPainThreshold(progress)){PlayCauseVocal(progress,time);return;}
  // Past FallProgressA only one final sound plays: a gurgle if choking, else a breath for
  // non-critical causes.
  if(progress>=FallProgressA){if(!isFinished){isFinished=true;if(CanChoke())PlayGurgle(0.8f,false);else if(IsNonCritical())PlayBreath(0.7f,0.9f);}return;}
  switch(cause){
    case RealisticDeaths.Cause.Throat:
      if(CanChoke()&&time>=stainTimer){stainTimer=time+UnityEngine.Random.Range(1.3f,2.4f);PlayGurgle(0.9f,false);}else if(!CanChoke()&&time>=stainTimer){stainTimer=time+UnityEngine.Random.Range(1.5f,2.8f);PlayBreath(0.8f,0.9f);}break;
    case RealisticDeaths.Cause.Heart:
      if(time>=stainTimer){stainTimer=time+UnityEngine.Random.Range(1.2f,2f);if(UnityEngine.Random.value<0.65f)PlayBreath(UnityEngine.Random.Range(0.45f,0.6f),0.9f);else PlayBreath(0.5f,UnityEngine.Random.Range(1.02f,1.1f));}break;
    case RealisticDeaths.Cause.Lung:
      // ratio is progress toward FallProgressA. Volume stays 0.9 until ratio 0.5 and then falls to
      // 0.6, e.g. ratio 0.75 gives 0.75, played at 0.7125. Intervals stretch by 1.3 once ratio
      // reaches LungBreathThreshold.
      if(CanChoke()){if(time<stainTimer)return;float ratio=Mathf.Clamp01(progress/Mathf.Max(0.05f,FallProgressA)),volume=Mathf.Lerp(0.9f,0.6f,Mathf.Clamp01((ratio-0.5f)*2f));stainTimer=time+UnityEngine.Random.Range(2f,3.4f)*(ratio<LungBreathThreshold?1f:1.3f);PlayGurgle(volume*0.95f,false);LastSlideTime=time;break;}
      // Lung without choking uses ThroesEndTime as its timer: 30% moans, the rest breaths.
      if(time>=ThroesEndTime){ThroesEndTime=time+UnityEngine.Random.Range(1.1f,1.9f);if(UnityEngine.Random.value<0.3f)PlayMoan(0.55f);else PlayBreath(0.75f,UnityEngine.Random.Range(0.97f,1.05f));}break;
    case RealisticDeaths.Cause.Shock:
    case RealisticDeaths.Cause.Strangle:
    case RealisticDeaths.Cause.Spine:
    case RealisticDeaths.Cause.Brain:
      return;
    default: PlayHitVocal(speak,progress,time);break;
  }
}
private bool IsVocalizing(BrainModuleSpeak speak) { return (GroanSource!=null && GroanSource.isPlaying) || (!hushed && speak!=null && speak.isSpeaking); }
/// <summary>
/// Spine reaches the pain stage at 5% progress; other causes at FallProgressC.
/// </summary>
private bool ExceedsPainThreshold(float progress) { return cause==RealisticDeaths.Cause.Spine?progress>=0.05f:progress>=FallProgressC; }
private void PlayCauseVocal(float progress, float time) {
  // The first pain sound waits 0.2–0.9 s. Later gaps are 2.2–3.8 s, up to 1.2 s longer as progress
  // grows.
  if(LastTwitchTime<0f)LastTwitchTime=time+UnityEngine.Random.Range(0.2f,0.9f);if(time<LastTwitchTime)return;
  float level=Mathf.Clamp01(progress);LastTwitchTime=time+UnityEngine.Random.Range(2.2f,3.8f)+level*1.2f;float volume=Mathf.Lerp(1f,0.6f,level);StartFlinch();
  // When choking, a quarter of the pain beats stay silent instead of falling through to other
  // sounds.
  if(CanChoke()){if(UnityEngine.Random.value<0.75f)PlayGurgle(volume*0.85f,false);return;}
  if(cause==RealisticDeaths.Cause.Brain&&UnityEngine.Random.value<0.5f){PlaySnore(volume*0.7f);return;}
  if(UnityEngine.Random.value<0.3f){PlayMoan(volume*0.5f);return;}
  PlayBreath(volume*PainBreathVolume,0.9f);
}
private void PlayDeathLong() {
  if(!RealisticDeaths.Settings.Groans)return;var speak=GetSpeakModule();if(speak==null||!TrySay(speak,BrainModuleSpeak.hashDeathLong))return;
  cryCount++;firstCryDone=true;
}
private void PlayHitVocal(BrainModuleSpeak speak, float pain, float time) {
  // Urgent requests from a new clamp may play up to 1 s before the cooldown ends. The flag is
  // consumed either way.
  bool urgent=isStunned;isStunned=false;if(time<ThroesEndTime && !(urgent && time>ThroesEndTime-1f))return;
  if(speak==null){ThroesEndTime=time+UnityEngine.Random.Range(1f,2f);PlayBreath(0.8f,1f);return;}
  // Base chance of a hit cry by cause, e.g. 0.35 for gut and 0.12 for skull.
  float hitChance=IsLiving?LivingHitChance:cause==RealisticDeaths.Cause.Burn?0.6f:cause==RealisticDeaths.Cause.Limb?0.42f:cause==RealisticDeaths.Cause.Gut?0.35f:cause==RealisticDeaths.Cause.Skull?0.12f:0.3f;
  int hash;if(!firstCryDone){firstCryDone=true;hash=cause==RealisticDeaths.Cause.Skull?LocomotionHash:UnityEngine.Random.value<0.6f?BrainModuleSpeak.hashDeathLong:BrainModuleSpeak.hashHit;}
  else if(ragdoll.isGrabbed||ragdoll.isTkGrabbed)hash=BrainModuleSpeak.hashHit;
  else if(urgent)hash=cause==RealisticDeaths.Cause.Skull?LocomotionHash:BrainModuleSpeak.hashHit;
  else{float roll=UnityEngine.Random.value+pain*(IsLiving?0.15f:cause==RealisticDeaths.Cause.Burn?0.1f:0.35f);hash=roll<hitChance?BrainModuleSpeak.hashHit:roll<hitChance+0.35f?LocomotionHash:BreathHash;}
  // Cooldown grows with pain, more strongly for the dead than for the living.
  ThroesEndTime=time+(IsLiving?UnityEngine.Random.Range(0.6f,1.5f)*(1f+pain*0.5f):UnityEngine.Random.Range(0.9f,2.2f)*(1f+pain));
  if(hash==BreathHash){PlayBreath(MoanVolume+0.1f,UnityEngine.Random.Range(0.97f,1.03f)+(cause==RealisticDeaths.Cause.Limb?pain*0.12f:0f));return;}
  // For skull wounds, the locomotion choice becomes a moan instead of speech.
  if(hash==LocomotionHash&&cause==RealisticDeaths.Cause.Skull){PlayMoan(0.7f);return;}
  if(TrySay(speak,hash))cryCount++;
}
private void TriggerGroan(bool finished) {
  // Only a finished sequence groans, and never for a severed cause. A choking creature ends with a
  // gurgle, others with a breath.
  if(!finished||!RealisticDeaths.Settings.Groans||cause==RealisticDeaths.Cause.Severed)return;if(CanChoke()){PlayGurgle(0.9f,true);return;}PlayBreath(0.6f,0.9f);
}
}}
