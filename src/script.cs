/*
 * Runs on every script tick and drives a lasso mechanic as a two-state machine switched by
 * isLassoing. While not lassoing, it offers to lasso the melee target of an unarmed player, then
 * services peds that were hogtied (carry, set down, free) and peds tied to vehicles (freed by the
 * player, or released when 50 units away or dead). While lassoing, it keeps the victim's Euphoria
 * behaviour aimed at the player's head and offers to tie the victim to a vehicle, hogtie them on
 * the spot or hang them, each of which ends the lasso. Utils supplies the help-text, speech,
 * list-membership, animation and melee-target helpers the tick relies on.
 */
using GTA;
using GTA.Native;
using GTA.NaturalMotion;
using System;
using System.Collections.Generic;
using GTA.Math;

namespace Lasso
{
    public class Main : Script
	{
		/// <summary>
		/// rope and victim describe the active lasso and only matter while isLassoing is true;
		/// every path that ends the lasso deletes this rope first.
		/// </summary>
		Rope rope;
		Ped victim;
		bool isLassoing;
		List<Ped> hogtiedPeds = new List<Ped>();
		/// <summary>
		/// Parallel to hogtiedPedsToVehicleRopes: entry i of each list belongs to the same tie, so
		/// both are added together and removed at the same index.
		/// </summary>
		List<Ped> hogtiedPedsToVehiclePeds = new List<Ped>();
		List<Rope> hogtiedPedsToVehicleRopes = new List<Rope>();
		
		public Main()
		{
			// All behaviour is driven from OnTick, once per script tick.
			Tick += OnTick;
		}
		  
		void OnTick(object sender, EventArgs e)
		{
			if(!isLassoing)
			{
				// Only an unarmed player can lasso, the target comes from the melee-target query,
				// and a ped already in either tied list is skipped so it cannot be lassoed twice.
				if(Game.Player.IsTargettingAnything && Game.Player.Character.Weapons.Current.Hash == WeaponHash.Unarmed)
				{
					victim = Game.Player.GetPlayerMeleeTarget();
					if(victim.IsHuman && !victim.IsDead && !victim.IsInList(hogtiedPeds) && !victim.IsInList(hogtiedPedsToVehiclePeds))
					{
						// Disabling Enter keeps its default game action from firing while it
						// serves as the lasso key this frame.
						Game.DisableControlThisFrame(0, GTA.Control.Enter);
						Utils.DisplayHelpText("Press ~INPUT_ENTER~ to lasso this person.");
						if(Game.IsControlJustPressed(0, GTA.Control.Enter))
						{
							victim.PlayAmbientSpeech("GENERIC_CURSE_HIGH", true);
							victim.Euphoria.OnFire.StaggerTime = 30.0f;
							victim.Euphoria.OnFire.Start();
							Function.Call((Hash)0x6FD7816A36615F48, victim, 0, 1, 1, 1);
							Function.Call((Hash)0x6FD7816A36615F48, victim, 1, 1, 1, 1);
							// The rope length is the current player-to-victim distance, and the
							// same length is passed to AttachEntities with the near end at the
							// player's right hand.
							rope = World.AddRope(RopeType.ThickRope, Game.Player.Character.Position, new Vector3(0.0f, 0.0f, 5.0f), Game.Player.Character.Position.DistanceTo(victim.Position), 0.0f, false);
							rope.ActivatePhysics();
							rope.AttachEntities(Game.Player.Character, Game.Player.Character.GetBoneCoord(Bone.SKEL_R_Hand), victim, victim.Position, Game.Player.Character.Position.DistanceTo(victim.Position));
							// From the next tick the lassoing branch takes over, and the hogtie
							// and vehicle loops below stop running until the lasso ends.
							isLassoing = true;
						}
					}
				}
				// Index loop where each RemoveAt is followed by i--, so the ped shifted into slot
				// i is still visited; within 1 unit the player can carry or free the ped,
				// otherwise dead peds are dropped and a carried ped can be set down.
				for(int i = 0; i < hogtiedPeds.Count; i++)
				{
					if(Game.Player.Character.Position.DistanceTo(hogtiedPeds[i].Position) <= 1.0f)
					{
						if(!hogtiedPeds[i].IsAttachedTo(Game.Player.Character))
						{
							Game.DisableControlThisFrame(0, GTA.Control.Enter);
							Game.DisableControlThisFrame(0, GTA.Control.Jump);
							Utils.DisplayHelpText("Press ~INPUT_ENTER~ to carry this person.~n~Press ~INPUT_JUMP~ to cut this person free.");
							if(Game.IsControlJustPressed(0, GTA.Control.Enter))
							{
								// Carrying attaches the ped to the player's right clavicle at 1.05
								// up, turned 180 degrees, and plays the same b_burial animation
								// used when hogtying.
								hogtiedPeds[i].AttachTo(Game.Player.Character, Game.Player.Character.GetBoneIndex(Bone.SKEL_R_Clavicle), new Vector3(0.15f, 0.0f, 1.05f), new Vector3(0.0f, 0.0f, 180.0f));
								hogtiedPeds[i].TaskPlayAnim("random@burial", "b_burial", 9, -1);
								Game.Player.Character.TaskPlayAnim("weapons@heavy@rpg", "aim_med_loop", 49, -1);
								Wait(0);
							}
							if(Game.IsControlJustPressed(0, GTA.Control.Jump))
							{
								Game.Player.Character.Weapons.Give(WeaponHash.Knife, 1, true, false);
								Game.Player.Character.Task.ClearAllImmediately();
								hogtiedPeds[i].Task.ClearAllImmediately();
								// Places the player 1 unit below, 0.6 behind and 1 to the left of
								// the ped, facing the same way; the 6000 ms wait blocks the whole
								// script, including every other tied ped, until the untie
								// animation is done.
								Game.Player.Character.Position = new Vector3(hogtiedPeds[i].Position.X, hogtiedPeds[i].Position.Y, hogtiedPeds[i].Position.Z - 1.0f) + (hogtiedPeds[i].ForwardVector * -0.6f) + (hogtiedPeds[i].RightVector * -1.0f);
								Game.Player.Character.Heading = hogtiedPeds[i].Heading;
								Game.Player.Character.Task.PlayAnimation("random@burial", "untie_player", 8.0f, 6000, false, 0.0f);
								hogtiedPeds[i].TaskPlayAnim("random@burial", "untie_ped", 8, -1);
								hogtiedPeds[i].PlayAmbientSpeech("GENERIC_THANKS", true);
								Wait(6000);
								// The two calls made with true when the ped was hogtied are
								// repeated here with false before the ped flees.
								Function.Call((Hash)0xC52E0F855C58FC2E, hogtiedPeds[i], false);
								Function.Call((Hash)0xDF1AF8B5D56542FA, hogtiedPeds[i], false);
								hogtiedPeds[i].Task.FleeFrom(Game.Player.Character);
								hogtiedPeds.RemoveAt(i);
								i--;
							}
						}
					}
					else if(hogtiedPeds[i].IsDead)
					{
						hogtiedPeds.RemoveAt(i);
						i--;
					}
					else if(hogtiedPeds[i].IsAttachedTo(Game.Player.Character))
					{
						Game.DisableControlThisFrame(0, GTA.Control.Enter);
						Utils.DisplayHelpText("Press ~INPUT_ENTER~ to stop carrying.");
						if(Game.IsControlJustPressed(0, GTA.Control.Enter))
						{
							// Clears the player's carry animation and detaches the ped, leaving it
							// in hogtiedPeds so it can be picked up again.
							Game.Player.Character.Task.ClearAll();
							hogtiedPeds[i].Detach();
						}
					}
				}
				// Each tick re-aims every vehicle-tied ped's Euphoria head look and right hand at
				// the player's head, so it keeps tracking the player.
				for(int i = 0; i < hogtiedPedsToVehiclePeds.Count; i++)
				{
					Function.Call((Hash)0x96A05E4FB321B1BA, hogtiedPedsToVehiclePeds[i], 0, 0, 0, true);
					hogtiedPedsToVehiclePeds[i].Euphoria.HeadLook.Pos = Game.Player.Character.GetBoneCoord(Bone.SKEL_Head);
					hogtiedPedsToVehiclePeds[i].Euphoria.HeadLook.Start();
					hogtiedPedsToVehiclePeds[i].Euphoria.PointGun.UseHeadLook = true;
					hogtiedPedsToVehiclePeds[i].Euphoria.PointGun.RightHandTarget = Game.Player.Character.GetBoneCoord(Bone.SKEL_Head);
					hogtiedPedsToVehiclePeds[i].Euphoria.PointGun.Start();
					// Within 2 units the player may untie; otherwise a ped 50 or more units away,
					// or dead, is released automatically, and a living ped between those distances
					// stays tied.
					if(Game.Player.Character.Position.DistanceTo(hogtiedPedsToVehiclePeds[i].Position) <= 2.0f)
					{
						Game.DisableControlThisFrame(0, GTA.Control.Jump);
						Utils.DisplayHelpText("Press ~INPUT_JUMP~ to unattach this person from vehicle.");
						if(Game.IsControlJustPressed(0, GTA.Control.Jump))
						{
							Function.Call((Hash)0xC52E0F855C58FC2E, hogtiedPedsToVehiclePeds[i], false);
							hogtiedPedsToVehiclePeds[i].PlayAmbientSpeech("GENERIC_THANKS", true);
							// StopAllBehaviours is started for 50 ms and the script waits out that
							// time before stopping it, then the rope is deleted and the same index
							// removed from both lists.
							hogtiedPedsToVehiclePeds[i].Euphoria.StopAllBehaviours.Start(50);
							Wait(50);
							hogtiedPedsToVehiclePeds[i].Euphoria.StopAllBehaviours.Stop();
							hogtiedPedsToVehicleRopes[i].Delete();
							hogtiedPedsToVehicleRopes.RemoveAt(i);
							hogtiedPedsToVehiclePeds.RemoveAt(i);
							i--;
						}
					}
					else if(hogtiedPedsToVehiclePeds[i].Position.DistanceTo(Game.Player.Character.Position) >= 50.0f || hogtiedPedsToVehiclePeds[i].IsDead)
					{
						Function.Call((Hash)0xC52E0F855C58FC2E, hogtiedPedsToVehiclePeds[i], false);
						hogtiedPedsToVehiclePeds[i].Euphoria.StopAllBehaviours.Start(50);
						Wait(50);
						hogtiedPedsToVehiclePeds[i].Euphoria.StopAllBehaviours.Stop();
						hogtiedPedsToVehicleRopes[i].Delete();
						hogtiedPedsToVehicleRopes.RemoveAt(i);
						hogtiedPedsToVehiclePeds.RemoveAt(i);
						i--;
					}
				}
			}
			else if(isLassoing)
			{
				// Firing is disabled so holding the target does not shoot, and the victim's head
				// look and right hand are re-aimed at the player's head each frame, as for
				// vehicle-tied peds.
				Game.Player.DisableFiringThisFrame();
				Function.Call((Hash)0x96A05E4FB321B1BA, victim, 0, 0, 0, true);
				victim.Euphoria.HeadLook.Pos = Game.Player.Character.GetBoneCoord(Bone.SKEL_Head);
				victim.Euphoria.HeadLook.Start();
				victim.Euphoria.PointGun.UseHeadLook = true;
				victim.Euphoria.PointGun.RightHandTarget = Game.Player.Character.GetBoneCoord(Bone.SKEL_Head);
				victim.Euphoria.PointGun.Start();
				// The lasso ends when the player stops targeting, the victim dies or the victim is
				// no longer ragdolling, and the released victim is offered nothing more this frame.
				if(!Game.Player.IsTargettingAnything || victim.IsDead || !victim.IsRagdoll)
				{
					rope.Delete();
					victim.Euphoria.StopAllBehaviours.Start(50);
					Wait(50);
					victim.Euphoria.StopAllBehaviours.Stop();
					isLassoing = false;
					return;
				}
				// Vehicles are fetched within 5000 units, and the code below tells apart those
				// within 5 units of the player from those farther away.
				Vehicle[] nearbyVehicles = World.GetNearbyVehicles(Game.Player.Character, 5000.0f);
				// Both branches are checked for every vehicle, so hogtie and hang are only offered
				// when at least one vehicle lies between 5 and 5000 units from the player.
				for(int i = 0; i < nearbyVehicles.Length; i++)
				{
					// Tying to a vehicle needs the victim more than 2 units away, while hogtie or
					// hang needs them within 2 units and this vehicle farther than 5. The two prompts
					// therefore never show for the same vehicle.
					if(Game.Player.Character.Position.DistanceTo(nearbyVehicles[i].Position) <= 5.0f && Game.Player.Character.Position.DistanceTo(victim.Position) > 2.0f)
					{
						// At most three peds can be tied to vehicles at once; at three this prompt
						// is not shown.
						if(hogtiedPedsToVehiclePeds.Count < 3)
						{
							Game.DisableControlThisFrame(0, GTA.Control.Enter);
							Utils.DisplayHelpText("Press ~INPUT_ENTER~ to hogtie person to vehicle.");
							if(Game.IsControlJustPressed(0, GTA.Control.Enter))
							{
								rope.Delete();
								// The rope runs from the vehicle's origin to the victim's right
								// foot, with that distance as its length, so the victim is held by
								// the right foot.
								Rope vehicleRope = World.AddRope(RopeType.ThickRope, nearbyVehicles[i].Position, new Vector3(0.0f, 0.0f, 5.0f), nearbyVehicles[i].Position.DistanceTo(victim.GetBoneCoord(Bone.SKEL_R_Foot)), 0.0f, false);
								vehicleRope.ActivatePhysics();
								vehicleRope.AttachEntities(nearbyVehicles[i], nearbyVehicles[i].Position, victim, victim.GetBoneCoord(Bone.SKEL_R_Foot), nearbyVehicles[i].Position.DistanceTo(victim.GetBoneCoord(Bone.SKEL_R_Foot)));
								victim.PlayAmbientSpeech("GENERIC_FRIGHTENED_HIGH", true);
								Function.Call((Hash)0xC52E0F855C58FC2E, victim, true);
								hogtiedPedsToVehicleRopes.Add(vehicleRope);
								hogtiedPedsToVehiclePeds.Add(victim);
								isLassoing = false;
								// One vehicle is enough: with the same Enter still pressed, a second
								// vehicle in reach would tie the victim again.
								break;
							}
						}
					}
					else if(Game.Player.Character.Position.DistanceTo(nearbyVehicles[i].Position) > 5.0f && Game.Player.Character.Position.DistanceTo(victim.Position) <= 2.0f)
					{
						Game.DisableControlThisFrame(0, GTA.Control.Enter);
						Game.DisableControlThisFrame(0, GTA.Control.Jump);
						Utils.DisplayHelpText("Press ~INPUT_ENTER~ to hogtie this person.~n~Press ~INPUT_JUMP~ to hang this person.");
						if(Game.IsControlJustPressed(0, GTA.Control.Enter))
						{
							rope.Delete();
							Game.Player.Character.Task.ClearAllImmediately();
							victim.Task.ClearAllImmediately();
							// Same placement as for untying (1 below, 0.6 behind, 1 to the left,
							// same heading), and the 6000 ms wait blocks all script work while the
							// animations play.
							Game.Player.Character.Position = new Vector3(victim.Position.X, victim.Position.Y, victim.Position.Z - 1.0f) + (victim.ForwardVector * -0.6f) + (victim.RightVector * -1.0f);
							Game.Player.Character.Heading = victim.Heading;
							Game.Player.Character.Task.PlayAnimation("random@burial", "untie_player", 8.0f, 6000, false, 0.0f);
							victim.TaskPlayAnim("random@burial", "b_burial", 9, -1);
							victim.PlayAmbientSpeech("GENERIC_FRIGHTENED_HIGH", true);
							// Weapons are dropped before the wait and any still held are removed
							// after it, so the hogtied ped ends up unarmed.
							victim.Weapons.Drop();
							Wait(6000);
							victim.Weapons.RemoveAll();
							Function.Call((Hash)0xC52E0F855C58FC2E, victim, true);
							Function.Call((Hash)0xDF1AF8B5D56542FA, victim, true);
							// Adding the victim here is what later enables the carry and free
							// prompts in the not-lassoing branch.
							hogtiedPeds.Add(victim);
							isLassoing = false;
						}
						if(Game.IsControlJustPressed(0, GTA.Control.Jump))
						{
							rope.Delete();
							victim.Weapons.Drop();
							// The victim is lifted 1 unit and given shot, head-look and
							// leg-pedalling Euphoria behaviours.
							victim.Position += victim.UpVector * 1.0f;
							victim.Task.ClearAllImmediately();
							victim.Euphoria.Shot.Melee = true;
							victim.Euphoria.Shot.GrabHoldTime = 10.0f;
							victim.Euphoria.Shot.TimeBeforeReachForWound = 0.0f;
                            victim.Euphoria.Shot.ReachForWound = true;
                            victim.Euphoria.Shot.Start();
							victim.Euphoria.ShotNewBullet.BodyPart = 10;
							victim.Euphoria.ShotNewBullet.Start();
							victim.Euphoria.ShotHeadLook.UseHeadLook = true;
							victim.Euphoria.ShotHeadLook.HeadLook = victim.Position + victim.UpVector;
                            victim.Euphoria.ShotHeadLook.Start();
							victim.Euphoria.PedalLegs.Start();
							Function.Call((Hash)0xBC9AE166038A5CEC, victim, 8, 0, 0);
							// An invisible, frozen prop 2 units above the victim anchors a rope to
							// the victim's neck, with the rope length equal to that gap.
							Prop anchorProp = World.CreateProp("prop_choc_ego", victim.Position + victim.UpVector * 2.0f, false, false);
							anchorProp.IsVisible = false;
							anchorProp.FreezePosition = true;
							Rope neckRope = World.AddRope(RopeType.ThickRope, anchorProp.Position, new Vector3(0.0f, 0.0f, 0.0f), anchorProp.Position.DistanceTo(victim.GetBoneCoord(Bone.SKEL_Neck_1)), 0.0f, false);
							neckRope.ActivatePhysics();
							neckRope.AttachEntities(anchorProp, anchorProp.Position, victim, victim.GetBoneCoord(Bone.SKEL_Neck_1), anchorProp.Position.DistanceTo(victim.GetBoneCoord(Bone.SKEL_Neck_1)));
							// After 2000 ms the prop and rope are deleted and the ped is killed,
							// and the ped is never added to either tied list.
							Wait(2000);
							anchorProp.Delete();
							neckRope.Delete();
							victim.Kill();
							isLassoing = false;
						}
					}
				}
			}
		}
	}
	public static class Utils
	{
        /// <summary>
        /// Builds a help message from a STRING text component, so the ~INPUT_...~ tokens in the
        /// prompts appear as control icons; OnTick calls it on each frame that a prompt applies.
        /// </summary>
        public static void DisplayHelpText(string text)
        {
            Function.Call(Hash._SET_TEXT_COMPONENT_FORMAT, "STRING");
            Function.Call(Hash._ADD_TEXT_COMPONENT_STRING, text);
            Function.Call(Hash._DISPLAY_HELP_TEXT_FROM_STRING_LABEL, 0, 0, 1, -1);
        }		  
		/// <summary>
		/// With immediately set, the ped's current ambient speech is stopped first; the forced
		/// speech call is wrapped by setting the IsDirectorModeActive audio flag to 1 and back to
		/// 0.
		/// </summary>
		public static void PlayAmbientSpeech(this Ped ped, string speechFile, bool immediately)
		{
			if(immediately)
			{
				Function.Call(Hash.STOP_CURRENT_PLAYING_AMBIENT_SPEECH, ped);
			}
			Function.Call(Hash.SET_AUDIO_FLAG, "IsDirectorModeActive", 1);
			Function.Call((Hash)0x8E04FEDD28D42462, ped, speechFile, "SPEECH_PARAMS_FORCE");
			Function.Call(Hash.SET_AUDIO_FLAG, "IsDirectorModeActive", 0);
		}
		/// <summary>
		/// Compares by Handle rather than by object reference, so two Ped wrappers for the same
		/// game ped match; an empty list yields false.
		/// </summary>
		public static bool IsInList(this Ped ped, List<Ped> list)
		{
			foreach(Ped ped2 in list)
			{
				if(ped2.Handle == ped.Handle)
				{
					return true;
				}
			}
			return false;
		}
		/// <summary>
		/// Requests the dictionary and yields frame by frame for up to 1000 ms; if it has not
		/// loaded by then, the method returns without playing anything. Otherwise it plays with
		/// blend-in 8 and blend-out -4.
		/// </summary>
		public static void TaskPlayAnim(this Ped ped, string animDict, string animFile, int animFlag, int duration)
		{
			Function.Call(Hash.REQUEST_ANIM_DICT, animDict);
			DateTime MaxWaitTime = DateTime.Now + TimeSpan.FromMilliseconds(1000);
			while(!Function.Call<bool>(Hash.HAS_ANIM_DICT_LOADED, animDict))
			{
				Script.Yield();
				if(DateTime.Now >= MaxWaitTime)
				{
					return;
				}
			}
			Function.Call(Hash.TASK_PLAY_ANIM, ped, animDict, animFile, 8.0f, -4.0f, duration, animFlag, 0.0f, false, false, false);
		}
		/// <summary>
		/// The native's bool result is discarded, and the Ped is read from the output argument
		/// whatever that result was.
		/// </summary>
		public static Ped GetPlayerMeleeTarget(this Player player)
		{
			OutputArgument arg = new OutputArgument();
			Function.Call<bool>((Hash)0x13EDE1A5DBF797C9, player, arg);
			return arg.GetResult<Ped>();
		}
	}
}
