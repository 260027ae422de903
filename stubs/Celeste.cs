/*
 * Stand-in for the game (Celeste): not the game, only the members that the module calls, plus the
 * ways for the host to act as the game would. Each save is recorded and printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste;

public class Session
{
	public Vector2? RespawnPoint;
}

public class LevelData
{
}

public class Level : Scene
{
	public Session Session = new();
}

public class Player : Entity
{
	public enum IntroTypes
	{
		Transition,
		Respawn
	}

	public Leader Leader = new();

	public Level level;

	public override void Added(Scene scene)
	{
		level = scene as Level;
	}
}

public class Leader : Component
{
	public List<Follower> Followers = new();
}

public class Follower : Component
{
}

public class Strawberry : Entity
{
	public bool Golden;

	public bool Winged;
}

public static class SaveLoadIcon
{
	public static bool OnScreen;
}

public static class Stats
{
	public static int Stored;

	public static void Store()
	{
		Stored++;
	}
}

public static class UserIO
{
	public static bool Saving;

	/// <summary>
	/// Every save made, in order: whether the save file and the game's settings were written.
	/// </summary>
	public static readonly List<(bool File, bool Settings)> Saves = new();

	public static void SaveHandler(bool file, bool settings)
	{
		Saves.Add((file, settings));
		Console.WriteLine($"UserIO: saved (file: {file}, settings: {settings})");
	}
}

public static class Dialog
{
	private static Dictionary<string, string> texts;

	/// <summary>
	/// Texts of the game's own keys, which no mod's dialog file holds.
	/// </summary>
	private static readonly Dictionary<string, string> gameTexts = new() { ["menu_pause_savequit"] = "Save & Quit" };

	/// <summary>
	/// Looks the key up in Dialog/English.txt beside the program (lines "KEY= text", # comments), without regard to case.
	/// </summary>
	public static string Clean(string key)
	{
		if (texts == null)
		{
			texts = new Dictionary<string, string>(gameTexts, StringComparer.OrdinalIgnoreCase);
			foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "Dialog", "English.txt")))
			{
				int split = line.IndexOf('=');
				if (!line.StartsWith('#') && split > 0)
				{
					texts[line[..split].Trim()] = line[(split + 1)..].Trim();
				}
			}
		}
		return texts.TryGetValue(key, out string text) ? text : key;
	}
}

public class TextMenu
{
	public List<Item> Items = new();

	public Action OnCancel;

	public void Insert(int index, Item item)
	{
		Items.Insert(index, item);
	}

	public class Item
	{
	}

	public class Button : Item
	{
		public string Label;

		private Action onPressed;

		public Button(string label)
		{
			Label = label;
		}

		public Button Pressed(Action action)
		{
			onPressed = action;
			return this;
		}

		/// <summary>
		/// The host's way to press the button.
		/// </summary>
		public void Confirm()
		{
			onPressed?.Invoke();
		}
	}
}
