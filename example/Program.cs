/*
 * The start: does the mod loader's and the game's part, and no more. It loads the module as the
 * loader does, enters a level with a player, then runs frames and raises the game's events so that
 * each trigger saves once. The module's log and each save are printed.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AutoSave.Example;

public static class Program
{
	private static readonly Level level = new();

	/// <summary>
	/// Runs frames as the game does: the level updates its entities, then OnAfterUpdate is raised.
	/// </summary>
	private static void Run(float seconds, bool input = false)
	{
		MInput.Keyboard.AnyKeyDown = input;
		for (float time = 0f; time < seconds; time += Engine.RawDeltaTime)
		{
			level.Update();
			Everest.Events.Level.OnAfterUpdate(level);
		}
	}

	private static void Step(string what)
	{
		Console.WriteLine("--- " + what);
	}

	public static void Main()
	{
		// The mod loader's part: it creates the module and its settings, then loads it.
		AutoSaveModule module = new();
		module.CreateModSettings();
		// Options as a player sets them in the menu; the debug log level as a user sets it.
		EldazoAutoSaveSettings settings = AutoSaveModule.Settings;
		settings.MinimumTime = 0;
		settings.SaveEvery = 1;
		settings.SaveOnRespawn = true;
		settings.SaveOnPause = true;
		Logger.SetLogLevel("AutoSaveModule", LogLevel.Debug);
		module.Load();

		Engine.RawDeltaTime = 0.25f;
		Engine.Scene = level;
		Player player = new();
		level.Add(player);
		Everest.Events.Level.OnEnter(level.Session, false);
		Everest.Events.Level.OnLoadLevel(level, Player.IntroTypes.Respawn, true);

		Step("Playing for 12 seconds: the periodic save is due and queued");
		Run(12f, input: true);
		Step("Idle for 31 seconds: the queued save runs");
		Run(31f);
		settings.SaveEvery = 0;

		Step("A new respawn point");
		level.Session.RespawnPoint = new Vector2(120f, 48f);
		Run(1f);

		Step("A room transition and the room's load");
		Everest.Events.Level.OnTransitionTo(level, new LevelData(), Vector2.UnitX);
		level.Entities.RemoveAll(entity => entity != player);
		Everest.Events.Level.OnLoadLevel(level, Player.IntroTypes.Transition, false);
		Run(1f);

		Step("A death and the respawn");
		Everest.Events.Player.OnDie(player);
		Everest.Events.Player.OnSpawn(player);
		Run(1f);

		Step("Pausing");
		Everest.Events.Level.OnPause(level, 0, false, false);
		Run(1f);
		TextMenu menu = new() { OnCancel = () => Console.WriteLine("Pause menu closed") };
		menu.Items.Add(new TextMenu.Button("Resume"));
		menu.Items.Add(new TextMenu.Button(Dialog.Clean("menu_pause_savequit")));
		Everest.Events.Level.OnCreatePauseMenuButtons(level, menu, false);
		foreach (TextMenu.Item item in menu.Items)
		{
			Console.WriteLine("Pause menu: " + ((TextMenu.Button)item).Label);
		}
		Step("Pressing the quicksave button");
		((TextMenu.Button)menu.Items[1]).Confirm();
		Run(1f);

		Step("The hotkey");
		settings.SaveProgressBind.Pressed = true;
		Run(1f);

		Step("DoSave()");
		AutoSaveModule.DoSave();
		Run(1f);

		module.Unload();
		Console.WriteLine($"Unloaded; {UserIO.Saves.Count} saves made");
	}
}
