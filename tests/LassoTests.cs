using System;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Lasso;
using Xunit;

// Each test runs Lasso.Main frame by frame through the stand-in, as the host does. The stand-in's
// world is static, so the tests stay in this one class, which xunit runs one test at a time.
public class LassoTests
{
	const string LassoPrompt = "Press ~INPUT_ENTER~ to lasso this person.";
	readonly Main script;
	readonly Ped player;

	public LassoTests()
	{
		// Entity handles are not reset here, so they keep counting across tests; the tests compare
		// entities, never fixed handles.
		Game.Reset();
		script = new Main();
		player = Game.Player.Character;
	}

	/// <summary>
	/// RunFrame clears pressed controls when the frame ends, so a press counts for exactly one
	/// frame.
	/// </summary>
	void Tick(GTA.Control? press = null)
	{
		if (press != null)
		{
			Game.Press(press.Value);
		}
		script.RunFrame();
	}

	Ped Lasso(float x, float y)
	{
		Ped ped = World.CreatePed("a_m_y_hipster_01", new Vector3(x, y, 0));
		Game.Player.TargetedEntity = ped;
		Tick(GTA.Control.Enter);
		return ped;
	}

	// The only vehicle is farther than 5 units, so a lassoed ped within 2 units can be hogtied or hanged.
	Ped LassoNearby()
	{
		World.CreateVehicle("adder", new Vector3(0, 30, 0));
		return Lasso(0, 1.5f);
	}

	Ped Hogtie()
	{
		Ped ped = LassoNearby();
		Tick(GTA.Control.Enter);
		return ped;
	}

	Ped TieToVehicle(float x, float y)
	{
		Ped ped = Lasso(x, y);
		Tick(GTA.Control.Enter);
		return ped;
	}

	static bool Tied(Entity a, Entity b) => World.Ropes.Any(r => r.EntityA == a && r.EntityB == b);

	[Fact]
	public void LassoesTheHumanPedTheUnarmedPlayerAimsAt()
	{
		Ped ped = World.CreatePed("a_m_y_hipster_01", new Vector3(0, 3, 0));
		Game.Player.TargetedEntity = ped;
		Tick();
		Assert.Equal(LassoPrompt, Game.HelpText);
		Tick(GTA.Control.Enter);
		Assert.True(Tied(player, ped));
		Assert.True(ped.IsRagdoll);
	}

	[Fact]
	public void TheLassoEndsWhenThePlayerStopsAiming()
	{
		Ped ped = Lasso(0, 3);
		// StartFrame re-enables firing at the start of every frame, so this shows the script
		// disables it again on each frame while the lasso holds.
		Tick();
		Assert.True(Game.Player.IsFiringDisabled);
		Game.Player.TargetedEntity = null;
		Tick();
		Assert.Empty(World.Ropes);
		Assert.False(ped.IsRagdoll);
	}

	[Fact]
	public void HogtiesAPedOnTheGround()
	{
		Ped ped = LassoNearby();
		ped.Weapons.Give(WeaponHash.Knife, 1, true, false);
		Tick(GTA.Control.Enter);
		Assert.True(ped.AnklesBound && ped.HandsCuffed);
		Assert.Equal(WeaponHash.Unarmed, ped.Weapons.Current.Hash);
		Tick();
		Assert.NotEqual(LassoPrompt, Game.HelpText);
	}

	[Fact]
	public void HangsAPed()
	{
		Ped ped = LassoNearby();
		Tick(GTA.Control.Jump);
		Assert.True(ped.IsDead);
		Assert.Empty(World.Ropes);
		Assert.DoesNotContain(World.Entities, e => e is Prop);
	}

	[Fact]
	public void TiesAPedToTheVehicleInReachOnce()
	{
		Vehicle car = World.CreateVehicle("adder", new Vector3(3, 0, 0));
		World.CreateVehicle("adder", new Vector3(-3, 0, 0));
		Ped ped = TieToVehicle(0, 3);
		Assert.True(Tied(car, ped));
		Assert.True(ped.AnklesBound);
		Assert.Single(World.Ropes);
	}

	[Fact]
	public void UntiesAPedFromAVehicle()
	{
		World.CreateVehicle("adder", new Vector3(3, 0, 0));
		Ped ped = TieToVehicle(0, 3);
		// From (0, 2) the player is 1 unit from the ped at (0, 3) and about 3.6 from the car at
		// (3, 0).
		player.Position = new Vector3(0, 2, 0);
		Tick(GTA.Control.Jump);
		Assert.False(ped.AnklesBound);
		Assert.Empty(World.Ropes);
	}

	[Fact]
	public void CarriesAHogtiedPedAndSetsItDown()
	{
		Ped ped = Hogtie();
		player.Position = ped.Position;
		Tick(GTA.Control.Enter);
		Assert.True(ped.IsAttachedTo(player));
		Tick();
		Assert.Equal("Press ~INPUT_ENTER~ to stop carrying.", Game.HelpText);
		Tick(GTA.Control.Enter);
		Assert.False(ped.IsAttachedTo(player));
	}

	[Fact]
	public void CutsAHogtiedPedFree()
	{
		Ped ped = Hogtie();
		player.Position = ped.Position;
		Tick(GTA.Control.Jump);
		Assert.Equal(WeaponHash.Knife, player.Weapons.Current.Hash);
		Assert.False(ped.AnklesBound || ped.HandsCuffed);
		Assert.StartsWith("flees", ped.Activity);
	}

	[Fact]
	public void ADeadHogtiedPedLeavesTheList()
	{
		Ped ped = Hogtie();
		ped.Kill();
		// One frame runs between the kill and the move; after it, standing on the dead ped shows
		// no prompt at all.
		Tick();
		player.Position = ped.Position;
		Tick();
		Assert.Null(Game.HelpText);
	}

	[Theory]
	[InlineData("a_m_y_hipster_01", true, WeaponHash.Unarmed)]
	[InlineData("a_c_deer", false, WeaponHash.Unarmed)]
	[InlineData("a_m_y_hipster_01", false, WeaponHash.Knife)]
	public void OffersNoLassoForADeadPedAnAnimalOrAnArmedPlayer(string model, bool dead, WeaponHash weapon)
	{
		Ped ped = World.CreatePed(model, new Vector3(0, 3, 0));
		if (dead)
		{
			ped.Kill();
		}
		player.Weapons.Give(weapon, 1, true, false);
		Game.Player.TargetedEntity = ped;
		Tick(GTA.Control.Enter);
		Assert.Null(Game.HelpText);
		Assert.Empty(World.Ropes);
	}

	[Fact]
	public void TiesNoFourthPedToAVehicle()
	{
		World.CreateVehicle("adder", new Vector3(3, 0, 0));
		TieToVehicle(0, 3);
		TieToVehicle(0, -3);
		TieToVehicle(-3, 0);
		Ped fourth = TieToVehicle(3, 3);
		Assert.Null(Game.HelpText);
		Assert.False(fourth.AnklesBound);
	}

	[Fact]
	public void LetsGoEveryPedTiedToAVehicleOnceThePlayerIs50UnitsAway()
	{
		World.CreateVehicle("adder", new Vector3(3, 0, 0));
		Ped first = TieToVehicle(0, 3);
		Ped second = TieToVehicle(0, -3);
		Game.Player.TargetedEntity = null;
		// At (0, 60) the player is about 60.07 units from the car at (3, 0), past the 50 the test
		// name gives.
		player.Position = new Vector3(0, 60, 0);
		Tick();
		Assert.Empty(World.Ropes);
		Assert.False(first.AnklesBound || second.AnklesBound);
	}

	[Fact]
	public void TaskPlayAnimGivesUpOnAMissingDictionaryAfter1000Ms()
	{
		Ped ped = World.CreatePed("a_m_y_hipster_01", new Vector3(0, 3, 0));
		DateTime start = DateTime.Now;
		ped.TaskPlayAnim("missing@dict", "idle", 9, -1);
		Assert.True(DateTime.Now - start >= TimeSpan.FromMilliseconds(1000));
		Assert.Null(ped.Activity);
	}
}
