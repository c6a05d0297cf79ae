// The host's part, played here as the game's script host would: it creates Lasso.Main and runs
// its frames through the stand-in in stubs/, with the player's actions read from standard input.
using System;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

Lasso.Main script = new Lasso.Main();
Console.WriteLine($"The player's ped is {Game.Player.Character}.");
// Number of log lines already printed; after each command only the lines it added are shown.
int printed = Game.Log.Count;
string line;
while ((line = Console.ReadLine()) != null)
{
	string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	if (words.Length == 0 || words[0].StartsWith("#"))
	{
		continue;
	}
	Console.WriteLine("> " + string.Join(" ", words));
	// Malformed input, such as a bad number, missing words, a handle that matches no entity or a
	// non-ped given where a ped is needed, prints one message and the loop goes on.
	try
	{
		Run(words);
	}
	catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException || e is InvalidCastException)
	{
		Console.WriteLine("  cannot: " + e.Message);
	}
	// Identical lines are grouped even when they are not adjacent, and each group prints once in
	// order of first appearance with a count if repeated; for example, three equal lines print as
	// one line ending in (x3).
	foreach (var group in Game.Log.Skip(printed).GroupBy(l => l))
	{
		Console.WriteLine("  " + group.Key + (group.Count() > 1 ? $" (x{group.Count()})" : ""));
	}
	printed = Game.Log.Count;
}

void Run(string[] words)
{
	// The key is the first two words joined by a space. This is why 'target none' must come before
	// the general target case. It is also why a lone 'ped' with no position misses its case and is
	// reported as unknown.
	switch (words[0] + (words.Length > 1 ? " " + words[1] : ""))
	{
		case var c when c.StartsWith("ped "): World.CreatePed("a_m_y_hipster_01", Position(words, 1)); break;
		case var c when c.StartsWith("animal "): World.CreatePed("a_c_deer", Position(words, 1)); break;
		case var c when c.StartsWith("vehicle "): World.CreateVehicle("adder", Position(words, 1)); break;
		case var c when c.StartsWith("move "): Find(words[1]).Position = Position(words, 2); break;
		case "target none": Game.Player.TargetedEntity = null; break;
		case var c when c.StartsWith("target "): Game.Player.TargetedEntity = (Ped)Find(words[1]); break;
		case "weapon unarmed": Game.Player.Character.Weapons.Give(WeaponHash.Unarmed, 1, true, false); break;
		case "weapon knife": Game.Player.Character.Weapons.Give(WeaponHash.Knife, 1, true, false); break;
		case var c when c.StartsWith("kill "): ((Ped)Find(words[1])).Kill(); break;
		case "press enter": Game.Press(GTA.Control.Enter); break;
		case "press jump": Game.Press(GTA.Control.Jump); break;
		case var c when c.StartsWith("tick"):
			// A bare 'tick' runs one frame and 'tick 5' runs five; only the last frame's help text
			// is printed.
			int frames = words.Length > 1 ? int.Parse(words[1]) : 1;
			for (int i = 0; i < frames; i++)
			{
				script.RunFrame();
			}
			Console.WriteLine("  help text: " + (Game.HelpText ?? "(none)"));
			break;
		default: Console.WriteLine("  unknown command: " + string.Join(" ", words)); break;
	}
}

static Vector3 Position(string[] words, int at)
{
	return new Vector3(float.Parse(words[at], System.Globalization.CultureInfo.InvariantCulture), float.Parse(words[at + 1], System.Globalization.CultureInfo.InvariantCulture), float.Parse(words[at + 2], System.Globalization.CultureInfo.InvariantCulture));
}

static Entity Find(string handle) => World.Entities.First(e => e.Handle == int.Parse(handle));
