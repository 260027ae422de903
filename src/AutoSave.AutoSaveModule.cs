/*
 * Saves the player's progress automatically while a level runs. Triggers come from a per-frame
 * timer, respawn-point changes, room transitions, respawns after a death, pausing, a hotkey and an
 * optional pause-menu button, and all of them go through TrySave. TrySave enforces a cooldown, the
 * golden-berry rule and one save at a time, then adds a throwaway entity whose coroutine does the
 * save. When "avoid during gameplay" is on, a trigger only sets TryToSave, and the queued save
 * runs after the player has given no input for 30 seconds.
 */
using System;
using System.Collections;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste.Mod.AutoSave;

public class AutoSaveModule : EverestModule
{
	/// <summary>
	/// Seconds of play counted toward the periodic save; it stops growing while a save is queued.
	/// </summary>
	public static double AutosaveTimer = 0.0;

	/// <summary>
	/// Seconds since the last keyboard, mouse or gamepad input; going past 30 counts as idle.
	/// </summary>
	public static double UserIdleTimer = 0.0;

	public static DateTime? LastSaveTime = null;

	/// <summary>
	/// Set when a save is wanted but is deferred or blocked; the next idle moment, room load or
	/// respawn acts on it.
	/// </summary>
	public static bool TryToSave = false;

	public static Vector2? LastRespawn = null;

	public static bool DidTransition = false;

	public static bool DidDie = false;

	public static Entity SaveEntity = null;

	public static Coroutine SaveCoroutine = null;

	public static AutoSaveModule Instance { get; private set; }

	public override Type SettingsType => typeof(EldazoAutoSaveSettings);

	/// <summary>
	/// Depends on Instance, which the constructor sets.
	/// </summary>
	public static EldazoAutoSaveSettings Settings => (EldazoAutoSaveSettings)Instance._Settings;

	public static bool Saving { get; private set; }

	public static void Log(LogLevel level, string tag, string msg)
	{
		// All tags are grouped under the "AutoSaveModule" prefix, matching the log level set in
		// the constructor.
		Logger.Log(level, "AutoSaveModule/" + tag, msg);
	}

	public AutoSaveModule()
	{
		Instance = this;
		Logger.SetLogLevel("AutoSaveModule", LogLevel.Info);
	}

	public override void Load()
	{
		Log(LogLevel.Info, "Main", "Loaded autosave mod!");
		Everest.Events.Level.OnAfterUpdate += _eventAfterLevelUpdate;
		Everest.Events.Level.OnEnter += _eventOnEnter;
		Everest.Events.Level.OnLoadLevel += _eventLoadLevel;
		Everest.Events.Level.OnTransitionTo += _eventLevelTransition;
		Everest.Events.Player.OnSpawn += _eventOnPlayerSpawn;
		Everest.Events.Player.OnDie += _eventOnPlayerDie;
		Everest.Events.Level.OnCreatePauseMenuButtons += _eventOnCreatePauseMenuButtons;
		Everest.Events.Level.OnPause += _eventOnPause;
	}

	public override void Unload()
	{
		Everest.Events.Level.OnAfterUpdate -= _eventAfterLevelUpdate;
		Everest.Events.Level.OnEnter -= _eventOnEnter;
		Everest.Events.Level.OnLoadLevel -= _eventLoadLevel;
		Everest.Events.Level.OnTransitionTo -= _eventLevelTransition;
		Everest.Events.Player.OnSpawn -= _eventOnPlayerSpawn;
		Everest.Events.Player.OnDie -= _eventOnPlayerDie;
		Everest.Events.Level.OnCreatePauseMenuButtons -= _eventOnCreatePauseMenuButtons;
		Everest.Events.Level.OnPause -= _eventOnPause;
	}

	/// <summary>
	/// Returns the first follower of the tracked player that is a golden, non-winged strawberry, or
	/// null when there is no player or no leader.
	/// </summary>
	public static Strawberry GetGoldenBerry(Level level)
	{
		Player player = level?.Tracker?.GetEntity<Player>();
		if (player?.Leader?.Followers != null)
		{
			foreach (Follower follower in player.Leader.Followers)
			{
				if (follower?.Entity is Strawberry { Golden: true, Winged: false } strawberry)
				{
					return strawberry;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Waits for any running save and the save icon to finish, waits delay seconds, stores stats
	/// and saves, then clears Saving and removes its own carrier entity.
	/// </summary>
	private static IEnumerator SaveProgress(Level level, Entity entity, float delay)
	{
		Log(LogLevel.Debug, "Main", "start saving!");
		while (UserIO.Saving || SaveLoadIcon.OnScreen)
		{
			yield return null;
		}
		Log(LogLevel.Debug, "Main", "Save yield 1~ ; " + delay);
		yield return delay;
		Log(LogLevel.Debug, "Main", "Save yield 2~");
		Stats.Store();
		UserIO.SaveHandler(true, Settings.SaveSettings);
		while (UserIO.Saving)
		{
			yield return null;
		}
		Saving = false;
		level.Remove(entity);
		Log(LogLevel.Debug, "Main", "Done saving~");
	}

	/// <summary>
	/// The cooldown and the golden check are skipped when ignoreMin is set, which the hotkey and
	/// the menu button use. For example, with MinimumTime 24 and a save 10 seconds ago, the save is
	/// queued and not run.
	/// </summary>
	public static void TrySave(Level level, float delay = 0.5f, bool ignoreMin = false)
	{
		if (!ignoreMin && LastSaveTime.HasValue)
		{
			if (DateTime.UtcNow - LastSaveTime < TimeSpan.FromSeconds(Settings.MinimumTime))
			{
				Log(LogLevel.Debug, "Save", "Can't save yet because we are on cooldown");
				TryToSave = true;
				// Pulls the idle timer back below the threshold, so an idle retry comes about a
				// second later instead of every frame.
				UserIdleTimer -= 1.0;
				return;
			}
		}
		if (!ignoreMin && Settings.DontSaveWithGolden && GetGoldenBerry(level) != null)
		{
			// Returns before TryToSave is cleared, so an already queued save stays queued.
			return;
		}
		TryToSave = false;
		// A coroutine that is null or has ended does not block, even if Saving is still set.
		if (Saving && !(SaveCoroutine?.ended ?? true))
		{
			Log(LogLevel.Debug, "Save", "Can't save because we're already saving");
			return;
		}
		Saving = true;
		LastSaveTime = DateTime.UtcNow;
		// The coroutine needs an entity in the level to update it.
		level.Add(SaveEntity = new Entity());
		SaveEntity.Add(SaveCoroutine = new Coroutine(SaveProgress(level, SaveEntity, delay)));
	}

	public static void DoSave()
	{
		if (Engine.Scene is Level level)
		{
			TrySave(level, 0f, ignoreMin: true);
		}
	}

	private static void _eventAfterLevelUpdate(Level level)
	{
		if (!TryToSave)
		{
			AutosaveTimer += Engine.RawDeltaTime;
		}
		// Set when any input arrived this frame: keyboard, any mouse button, or an attached
		// gamepad.
		bool hadInput = false;
		if (MInput.Keyboard.HasAnyInput())
		{
			hadInput = true;
		}
		else
		{
			MouseState currentState = MInput.Mouse.CurrentState;
			if (currentState.LeftButton == ButtonState.Pressed || currentState.RightButton == ButtonState.Pressed || currentState.MiddleButton == ButtonState.Pressed || currentState.XButton1 == ButtonState.Pressed || currentState.XButton2 == ButtonState.Pressed)
			{
				hadInput = true;
			}
			else
			{
				foreach (MInput.GamePadData gamePad in MInput.GamePads)
				{
					if (gamePad.Attached && (hadInput = gamePad.HadInputThisFrame))
					{
						break;
					}
				}
			}
		}
		if (hadInput)
		{
			UserIdleTimer = 0.0;
		}
		else
		{
			// Remembers whether the player was already idle, so the idle message logs once on
			// crossing 30 seconds or whenever a save is waiting.
			bool wasIdle = UserIdleTimer > 30.0;
			UserIdleTimer += Engine.RawDeltaTime;
			if (UserIdleTimer > 30.0)
			{
				if (!wasIdle || TryToSave)
				{
					Log(LogLevel.Debug, "Update", "User is idle: " + TryToSave);
				}
				if (TryToSave)
				{
					TrySave(level, 0f);
				}
			}
		}
		if (Settings.SaveProgressBind.Pressed)
		{
			Settings.SaveProgressBind.ConsumePress();
			Log(LogLevel.Debug, "Update", "Save button pressed!!!!!!");
			TrySave(level, 0f, ignoreMin: true);
			// Returns so the periodic check waits for a later frame.
			return;
		}
		// SaveEvery is in tens of seconds: the default 36 gives 360 seconds, and 0 turns periodic
		// saving off.
		int saveInterval = Settings.SaveEvery * 10;
		if (saveInterval > 0 && AutosaveTimer > saveInterval)
		{
			// Subtracting instead of zeroing keeps the overshoot for the next interval.
			AutosaveTimer -= saveInterval;
			if (Settings.AvoidDuringGameplay)
			{
				Log(LogLevel.Debug, "Update", "Queueing autosave after  " + saveInterval + " seconds");
				TryToSave = true;
			}
			else
			{
				Log(LogLevel.Debug, "Update", "Auto saving after " + saveInterval + " seconds");
				TrySave(level);
			}
			return;
		}
		Vector2? respawnPoint = level.Session.RespawnPoint;
		// Stops here when both points are null or both hold the same value. A change seen after
		// the periodic branch returned is picked up next frame.
		if (respawnPoint == LastRespawn)
		{
			return;
		}
		Log(LogLevel.Debug, "Update", $"Respawn point changed! ({LastRespawn?.X}, {LastRespawn?.Y}) -> ({respawnPoint?.X}, {respawnPoint?.Y})");
		if (Settings.SaveOnSpawnUpdate)
		{
			Log(LogLevel.Debug, "Update", $"Saving after spawn update {Settings.AvoidRespawnSaveDuringGameplay}");
			if (Settings.AvoidRespawnSaveDuringGameplay)
			{
				TryToSave = true;
			}
			else
			{
				TrySave(level);
			}
		}
		LastRespawn = respawnPoint;
	}

	private static void _eventOnEnter(Session session, bool fromSaveData)
	{
		Log(LogLevel.Debug, "Level_Load", "Reset autosave timer");
		AutosaveTimer = 0.0;
		DidTransition = false;
	}

	private static void _eventLevelTransition(Level level, LevelData next, Vector2 direction)
	{
		if (Settings.SaveOnRoomLoad || TryToSave)
		{
			DidTransition = true;
		}
	}

	private static void _eventLoadLevel(Level level, Player.IntroTypes playerIntro, bool isFromLoader)
	{
		// While a save coroutine is still running, its entity is added to the level being loaded
		// so the save carries on there.
		if (SaveEntity != null)
		{
			if (SaveCoroutine != null && !SaveCoroutine.ended)
			{
				level.Add(SaveEntity);
			}
		}
		// Saves only after a flagged transition that is not a load from the loader, and only when
		// a save is queued or SaveOnRoomLoad is on.
		if ((!TryToSave && !Settings.SaveOnRoomLoad) || !DidTransition || isFromLoader)
		{
			return;
		}
		DidTransition = false;
		Log(LogLevel.Debug, "Level_Load", "Saving on room transition");
		TrySave(level, 0.25f);
	}

	private static void _eventOnPlayerDie(Player self)
	{
		DidDie = true;
	}

	private static void _eventOnPlayerSpawn(Player self)
	{
		Log(LogLevel.Debug, "Player_SPAWN", $"checking thing {DidDie} && ({TryToSave} || {Settings.SaveOnRespawn})");
		// The death flag is used up on every spawn, so only the first spawn after a death can
		// save.
		bool didDie = DidDie;
		DidDie = false;
		if (didDie && (TryToSave || Settings.SaveOnRespawn))
		{
			Log(LogLevel.Debug, "Player_Spawn", "Autosaving on respawn");
			TrySave(self.level);
		}
	}

	private static void _eventOnPause(Level level, int startIndex, bool minimal, bool quickReset)
	{
		if (Settings.SaveOnPause)
		{
			TrySave(level, 0.05f);
		}
	}

	private static void _eventOnCreatePauseMenuButtons(Level level, TextMenu menu, bool minimal)
	{
		if (!Settings.ShowQuicksaveButton)
		{
			return;
		}
		// The new button goes just above the first button whose label matches the localized
		// save-and-quit text; if none matches, it goes at the end.
		int index = -1;
		string label = Dialog.Clean("menu_pause_savequit");
		Log(LogLevel.Debug, "Create_Paws", "Checking for: " + label);
		for (int i = 0; i < menu.Items.Count; i++)
		{
			if (menu.Items[i] is TextMenu.Button button && button.Label == label)
			{
				index = i;
				break;
			}
		}
		Log(LogLevel.Debug, "Create_Paws", "Found position: " + index);
		if (index < 0)
		{
			index = menu.Items.Count;
		}
		// One time in 512, a different dialog key is used for the label.
		string labelKey = (System.Random.Shared.Next(512) == 0) ? "eldazo_autosave_save_or_whatever_egg" : "eldazo_autosave_save_or_whatever";
		menu.Insert(index, new TextMenu.Button(Dialog.Clean(labelKey)).Pressed(delegate
		{
			// Saves at once without the cooldown, then closes the pause menu.
			TrySave(level, 0f, ignoreMin: true);
			menu.OnCancel();
		}));
	}
}
