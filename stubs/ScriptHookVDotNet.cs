// A plain stand-in for GTA V and ScriptHookVDotNet (API v2), which can't run here: a small
// in-memory world with no physics, AI or drawing. It holds the members that src/script.cs calls,
// with the real API's names, and the few that a host needs to build a world and run frames. Each
// change that a script makes to the world is kept as state and as a readable line in Game.Log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GTA.Math;
using GTA.Native;
using GTA.NaturalMotion;

namespace GTA.Math
{
	public struct Vector3
	{
		public float X, Y, Z;
		public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
		public float DistanceTo(Vector3 other)
		{
			return (float)System.Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y) + (Z - other.Z) * (Z - other.Z));
		}
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
		public static Vector3 operator *(Vector3 a, float f) => new Vector3(a.X * f, a.Y * f, a.Z * f);
		public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##}, {2:0.##})", X, Y, Z);
	}
}

namespace GTA
{
	public enum Control { Jump = 22, Enter = 23 }
	public enum Bone { SKEL_Head = 31086, SKEL_Neck_1 = 39317, SKEL_R_Clavicle = 40269, SKEL_R_Foot = 52301, SKEL_R_Hand = 57005 }
	public enum RopeType { ThickRope = 4 }

	public class Script
	{
		public event EventHandler Tick;
		/// <summary>Ends the current frame: its pressed controls are released and the clock moves on by ms.</summary>
		public static void Wait(int ms)
		{
			Game.Pressed.Clear();
			Game.StartFrame();
			Game.GameTime += ms;
		}
		public static void Yield() => Wait(0);
		/// <summary>For the host: runs one frame, raising Tick once with the controls pressed for it.</summary>
		public void RunFrame()
		{
			Game.StartFrame();
			Tick?.Invoke(this, EventArgs.Empty);
			Game.Pressed.Clear();
		}
	}

	public static class Game
	{
		internal static readonly HashSet<Control> Pressed = new HashSet<Control>();
		public static List<string> Log { get; } = new List<string>();
		public static Player Player { get; private set; } = new Player();
		public static int GameTime { get; internal set; }
		/// <summary>The help text displayed in the current frame, or null.</summary>
		public static string HelpText { get; internal set; }
		/// <summary>For the host: a new world holding only a new player's ped.</summary>
		public static void Reset()
		{
			World.Entities.Clear();
			World.Ropes.Clear();
			Log.Clear();
			Pressed.Clear();
			Player = new Player();
		}
		/// <summary>For the host: the control is pressed for the next frame.</summary>
		public static void Press(Control control) => Pressed.Add(control);
		// The stand-in has no game action of its own for a control to trigger.
		public static void DisableControlThisFrame(int index, Control control) { }
		public static bool IsControlJustPressed(int index, Control control) => Pressed.Contains(control);
		internal static void StartFrame()
		{
			HelpText = null;
			Player.IsFiringDisabled = false;
		}
	}

	public sealed class Player
	{
		public Ped Character { get; } = World.CreatePed("player_zero", new Vector3());
		/// <summary>The entity the player is locked on to, set by the host; null when not aiming.</summary>
		public Entity TargetedEntity { get; set; }
		public bool IsTargettingAnything => TargetedEntity != null;
		public bool IsFiringDisabled { get; internal set; }
		public void DisableFiringThisFrame() => IsFiringDisabled = true;
	}

	public struct Model
	{
		public Model(string name) { Name = name; }
		public string Name { get; }
		public static implicit operator Model(string name) => new Model(name);
	}

	public abstract class Entity
	{
		Vector3 position;
		Entity parent;
		Vector3 offset;
		protected Entity(Model model, Vector3 position)
		{
			Handle = ++World.LastHandle;
			Model = model;
			this.position = position;
		}
		public int Handle { get; }
		public Model Model { get; }
		/// <summary>While attached, the parent's position plus the attachment offset.</summary>
		public Vector3 Position { get => parent != null ? parent.Position + offset : position; set => position = value; }
		/// <summary>In degrees; heading 0 faces +Y and it grows counter-clockwise.</summary>
		public float Heading { get; set; }
		public Vector3 ForwardVector => new Vector3(-(float)System.Math.Sin(Radians), (float)System.Math.Cos(Radians), 0.0f);
		public Vector3 RightVector => new Vector3((float)System.Math.Cos(Radians), (float)System.Math.Sin(Radians), 0.0f);
		public Vector3 UpVector => new Vector3(0.0f, 0.0f, 1.0f);
		double Radians => Heading * System.Math.PI / 180.0;
		public bool IsVisible { get; set; } = true;
		public bool FreezePosition { get; set; }
		/// <summary>
		/// Here the bone index is only logged and the rotation is ignored, so Position becomes the
		/// parent's position plus the offset. The game instead places the entity relative to that
		/// bone and turns it by the rotation.
		/// </summary>
		public void AttachTo(Entity entity, int boneIndex, Vector3 position, Vector3 rotation)
		{
			parent = entity;
			offset = position;
			Game.Log.Add($"{this} attached to {entity} at bone {boneIndex}, offset {position}");
		}
		public bool IsAttachedTo(Entity entity) => parent != null && parent.Handle == entity.Handle;
		public void Detach()
		{
			position = Position;
			parent = null;
			Game.Log.Add($"{this} detached at {position}");
		}
		public void Delete()
		{
			World.Entities.Remove(this);
			Game.Log.Add($"{this} deleted");
		}
		public override string ToString() => $"{GetType().Name} {Handle}";
	}

	public sealed class Vehicle : Entity
	{
		public Vehicle(Model model, Vector3 position) : base(model, position) { }
	}

	public sealed class Prop : Entity
	{
		public Prop(Model model, Vector3 position) : base(model, position) { }
	}

	public sealed class Ped : Entity
	{
		bool isRagdoll, anklesBound, handsCuffed;
		string activity;
		public Ped(Model model, Vector3 position) : base(model, position)
		{
			Weapons = new WeaponCollection(this);
			Task = new Tasks(this);
			Euphoria = new Euphoria(this);
		}
		/// <summary>Animal models are named a_c_..., as in the game.</summary>
		public bool IsHuman => !Model.Name.StartsWith("a_c_");
		public bool IsDead { get; private set; }
		public bool IsRagdoll { get => isRagdoll; internal set => Change(ref isRagdoll, value, value ? "ragdolls" : "gets up"); }
		public bool AnklesBound { get => anklesBound; internal set => Change(ref anklesBound, value, value ? "has its ankles bound" : "has its ankles freed"); }
		public bool HandsCuffed { get => handsCuffed; internal set => Change(ref handsCuffed, value, value ? "has its hands cuffed" : "has its hands freed"); }
		/// <summary>What the ped is doing: "plays dictionary/animation", "flees from ...", or null for nothing.</summary>
		public string Activity { get => activity; internal set => Change(ref activity, value, value ?? "stops what it is doing"); }
		public WeaponCollection Weapons { get; }
		public Tasks Task { get; }
		public Euphoria Euphoria { get; }
		public void Kill()
		{
			IsDead = true;
			Game.Log.Add($"{this} is killed");
		}
		/// <summary>
		/// Every bone gives the ped's own position here, unlike the game, where each bone has its
		/// own world position.
		/// </summary>
		public Vector3 GetBoneCoord(Bone bone) => Position;
		public int GetBoneIndex(Bone bone) => (int)bone;
		void Change<T>(ref T field, T value, string line)
		{
			if (!EqualityComparer<T>.Default.Equals(field, value))
			{
				field = value;
				Game.Log.Add($"{this} {line}");
			}
		}
	}

	public sealed class Weapon
	{
		public Weapon(WeaponHash hash) { Hash = hash; }
		public WeaponHash Hash { get; }
	}

	public sealed class WeaponCollection
	{
		readonly Ped owner;
		public WeaponCollection(Ped owner) { this.owner = owner; }
		public Weapon Current { get; private set; } = new Weapon(WeaponHash.Unarmed);
		/// <summary>
		/// Ammo count and isAmmoLoaded are ignored, and a weapon given with equipNow false is kept
		/// nowhere, while the game adds it to the ped's weapons.
		/// </summary>
		public Weapon Give(WeaponHash hash, int ammoCount, bool equipNow, bool isAmmoLoaded)
		{
			Weapon weapon = new Weapon(hash);
			if (equipNow)
			{
				Equip(weapon);
			}
			return weapon;
		}
		/// <summary>
		/// Drop and RemoveAll only switch the ped to unarmed here; in the game RemoveAll also takes
		/// away every weapon the ped carries.
		/// </summary>
		public void Drop() => Equip(new Weapon(WeaponHash.Unarmed));
		public void RemoveAll() => Equip(new Weapon(WeaponHash.Unarmed));
		void Equip(Weapon weapon)
		{
			if (weapon.Hash != Current.Hash)
			{
				Game.Log.Add($"{owner} holds {weapon.Hash}");
			}
			Current = weapon;
		}
	}

	public sealed class Tasks
	{
		readonly Ped ped;
		public Tasks(Ped ped) { this.ped = ped; }
		public void ClearAll() => ped.Activity = null;
		public void ClearAllImmediately()
		{
			ped.Activity = null;
			ped.IsRagdoll = false;
		}
		public void FleeFrom(Ped fleeFrom) => ped.Activity = "flees from " + fleeFrom;
		/// <summary>
		/// Only the dictionary and animation names are kept; speed, duration and flags are ignored,
		/// so the activity lasts until cleared instead of ending after a positive duration as the
		/// game's animation does.
		/// </summary>
		public void PlayAnimation(string animDict, string animName, float speed, int duration, bool lastAnimation, float playbackRate)
		{
			ped.Activity = $"plays {animDict}/{animName}";
		}
	}

	public sealed class Rope
	{
		static int lastHandle;
		public Rope() { Handle = ++lastHandle; }
		public int Handle { get; }
		public Entity EntityA { get; private set; }
		public Entity EntityB { get; private set; }
		// The stand-in has no physics to activate.
		public void ActivatePhysics() { }
		/// <summary>
		/// The offsets are ignored and the length is only logged. No rope actually joins the two
		/// entities, so neither pulls on the other as it would in the game.
		/// </summary>
		public void AttachEntities(Entity entityOne, Vector3 offsetOne, Entity entityTwo, Vector3 offsetTwo, float length)
		{
			EntityA = entityOne;
			EntityB = entityTwo;
			Game.Log.Add(string.Format(CultureInfo.InvariantCulture, "{0} ties {1} to {2}, length {3:0.##}", this, entityOne, entityTwo, length));
		}
		public void Delete()
		{
			World.Ropes.Remove(this);
			Game.Log.Add($"{this} deleted");
		}
		public override string ToString() => $"Rope {Handle}";
	}

	public static class World
	{
		internal static int LastHandle;
		public static List<Entity> Entities { get; } = new List<Entity>();
		public static List<Rope> Ropes { get; } = new List<Rope>();
		public static Ped CreatePed(Model model, Vector3 position) => Add(new Ped(model, position));
		public static Vehicle CreateVehicle(Model model, Vector3 position) => Add(new Vehicle(model, position));
		public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround) => Add(new Prop(model, position));
		public static Vehicle[] GetNearbyVehicles(Ped ped, float radius)
		{
			return Entities.OfType<Vehicle>().Where(v => v.Position.DistanceTo(ped.Position) <= radius).OrderBy(v => v.Position.DistanceTo(ped.Position)).ToArray();
		}
		public static Rope AddRope(RopeType type, Vector3 position, Vector3 rotation, float length, float minLength, bool breakable)
		{
			Rope rope = new Rope();
			Ropes.Add(rope);
			Game.Log.Add(string.Format(CultureInfo.InvariantCulture, "{0} added at {1}, length {2:0.##}", rope, position, length));
			return rope;
		}
		static T Add<T>(T entity) where T : Entity
		{
			Entities.Add(entity);
			Game.Log.Add($"{entity} ({entity.Model.Name}) created at {entity.Position}");
			return entity;
		}
	}
}

namespace GTA.NaturalMotion
{
	/// <summary>A Euphoria behaviour. Starting one puts the ped into ragdoll; starting StopAllBehaviours lets it get up.</summary>
	public abstract class CustomHelper
	{
		readonly Ped ped;
		protected CustomHelper(Ped ped) { this.ped = ped; }
		string Name => GetType().Name.Replace("Helper", "");
		public void Start() => Start(-1);
		/// <summary>
		/// The duration is ignored, and the helpers' properties are stored but never read. The ped
		/// stays in ragdoll until StopAllBehaviours or ClearAllImmediately, whereas in the game a
		/// behaviour given a duration ends on its own.
		/// </summary>
		public void Start(int duration)
		{
			ped.IsRagdoll = !(this is StopAllBehavioursHelper);
			Game.Log.Add($"{ped} starts {Name}");
		}
		public void Stop() => Game.Log.Add($"{ped} stops {Name}");
	}
	public sealed class OnFireHelper(Ped ped) : CustomHelper(ped) { public float StaggerTime { get; set; } }
	public sealed class HeadLookHelper(Ped ped) : CustomHelper(ped) { public Vector3 Pos { get; set; } }
	public sealed class PointGunHelper(Ped ped) : CustomHelper(ped)
	{
		public bool UseHeadLook { get; set; }
		public Vector3 RightHandTarget { get; set; }
	}
	public sealed class StopAllBehavioursHelper(Ped ped) : CustomHelper(ped) { }
	public sealed class ShotHelper(Ped ped) : CustomHelper(ped)
	{
		public bool Melee { get; set; }
		public float GrabHoldTime { get; set; }
		public float TimeBeforeReachForWound { get; set; }
		public bool ReachForWound { get; set; }
	}
	public sealed class ShotNewBulletHelper(Ped ped) : CustomHelper(ped) { public int BodyPart { get; set; } }
	public sealed class ShotHeadLookHelper(Ped ped) : CustomHelper(ped)
	{
		public bool UseHeadLook { get; set; }
		public Vector3 HeadLook { get; set; }
	}
	public sealed class PedalLegsHelper(Ped ped) : CustomHelper(ped) { }

	public sealed class Euphoria(Ped ped)
	{
		public OnFireHelper OnFire { get; } = new OnFireHelper(ped);
		public HeadLookHelper HeadLook { get; } = new HeadLookHelper(ped);
		public PointGunHelper PointGun { get; } = new PointGunHelper(ped);
		public StopAllBehavioursHelper StopAllBehaviours { get; } = new StopAllBehavioursHelper(ped);
		public ShotHelper Shot { get; } = new ShotHelper(ped);
		public ShotNewBulletHelper ShotNewBullet { get; } = new ShotNewBulletHelper(ped);
		public ShotHeadLookHelper ShotHeadLook { get; } = new ShotHeadLookHelper(ped);
		public PedalLegsHelper PedalLegs { get; } = new PedalLegsHelper(ped);
	}
}

namespace GTA.Native
{
	public enum WeaponHash : uint { Unarmed = 0xA2719263, Knife = 0x99B507EA }

	public enum Hash : ulong
	{
		KNOCK_OFF_PED_PROP = 0x6FD7816A36615F48,
		SET_PED_SHOOTS_AT_COORD = 0x96A05E4FB321B1BA,
		SET_ENABLE_BOUND_ANKLES = 0xC52E0F855C58FC2E,
		SET_ENABLE_HANDCUFFS = 0xDF1AF8B5D56542FA,
		PLAY_PAIN = 0xBC9AE166038A5CEC,
		_PLAY_AMBIENT_SPEECH1 = 0x8E04FEDD28D42462,
		GET_PLAYER_TARGET_ENTITY = 0x13EDE1A5DBF797C9,
		_SET_TEXT_COMPONENT_FORMAT = 0x8509B634FBE7DA11,
		_ADD_TEXT_COMPONENT_STRING = 0x6C188BE134E074AA,
		_DISPLAY_HELP_TEXT_FROM_STRING_LABEL = 0x238FFE5C7B0498A6,
		STOP_CURRENT_PLAYING_AMBIENT_SPEECH = 0xB8BEC0CA6F0EDB0F,
		SET_AUDIO_FLAG = 0xB9EFD5C25018725A,
		REQUEST_ANIM_DICT = 0xD3BD40951412FEF6,
		HAS_ANIM_DICT_LOADED = 0xD031A9162D01088C,
		TASK_PLAY_ANIM = 0xEA47FE3719165B94,
	}

	public class InputArgument
	{
		internal object Value;
		public InputArgument(object value) { Value = value; }
		public static implicit operator InputArgument(bool value) => new InputArgument(value);
		public static implicit operator InputArgument(int value) => new InputArgument(value);
		public static implicit operator InputArgument(float value) => new InputArgument(value);
		public static implicit operator InputArgument(string value) => new InputArgument(value);
		public static implicit operator InputArgument(Entity value) => new InputArgument(value);
		public static implicit operator InputArgument(Player value) => new InputArgument(value);
		public override string ToString() => Value is string ? $"\"{Value}\"" : Convert.ToString(Value, CultureInfo.InvariantCulture);
	}

	public sealed class OutputArgument : InputArgument
	{
		public OutputArgument() : base(null) { }
		public T GetResult<T>() => (T)Value;
	}

	public static class Function
	{
		// The animation dictionaries that the game has; a request loads one of these at once.
		static readonly string[] gameAnimDicts = { "random@burial", "weapons@heavy@rpg" };
		static readonly HashSet<string> loadedAnimDicts = new HashSet<string>();
		static string helpText;
		public static void Call(Hash hash, params InputArgument[] arguments) => Call<object>(hash, arguments);
		public static T Call<T>(Hash hash, params InputArgument[] arguments)
		{
			object[] a = arguments.Select(argument => argument.Value).ToArray();
			object result = null;
			switch (hash)
			{
				case Hash._SET_TEXT_COMPONENT_FORMAT: helpText = ""; break;
				case Hash._ADD_TEXT_COMPONENT_STRING: helpText += (string)a[0]; break;
				case Hash._DISPLAY_HELP_TEXT_FROM_STRING_LABEL: Game.HelpText = helpText; break;
				case Hash.REQUEST_ANIM_DICT:
					if (gameAnimDicts.Contains((string)a[0]))
					{
						loadedAnimDicts.Add((string)a[0]);
					}
					break;
				case Hash.HAS_ANIM_DICT_LOADED: result = loadedAnimDicts.Contains((string)a[0]); break;
				case Hash.TASK_PLAY_ANIM: ((Ped)a[0]).Activity = $"plays {a[1]}/{a[2]}"; break;
				case Hash.SET_ENABLE_BOUND_ANKLES: ((Ped)a[0]).AnklesBound = (bool)a[1]; break;
				case Hash.SET_ENABLE_HANDCUFFS: ((Ped)a[0]).HandsCuffed = (bool)a[1]; break;
				case Hash.GET_PLAYER_TARGET_ENTITY:
					arguments[1].Value = ((Player)a[0]).TargetedEntity;
					result = arguments[1].Value != null;
					break;
				// Natives not handled above only log their name and arguments and return default,
				// so calls such as PLAY_PAIN or SET_PED_SHOOTS_AT_COORD change nothing here.
				default: Game.Log.Add($"{hash}({string.Join(", ", arguments.AsEnumerable())})"); break;
			}
			return result == null ? default : (T)result;
		}
	}
}
