/*
 * Runs the module as the mod loader does, through the stand-in in stubs/: one test a job, then the
 * rules that the jobs rest on. The module keeps its state in statics, so each test resets it.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Celeste.Mod.AutoSave.Tests;

public class AutoSaveModuleTests : IDisposable
{
	private readonly AutoSaveModule module = new();

	private readonly Level level = new();

	private readonly Player player = new();

	private static EldazoAutoSaveSettings Settings => AutoSaveModule.Settings;

	private static int Saves => UserIO.Saves.Count;

	public AutoSaveModuleTests()
	{
		// The module's state is static and survives between tests, so every field a test reads or
		// sets is cleared here before Load.
		AutoSaveModule.AutosaveTimer = AutoSaveModule.UserIdleTimer = 0.0;
		AutoSaveModule.LastSaveTime = null;
		AutoSaveModule.TryToSave = AutoSaveModule.DidTransition = AutoSaveModule.DidDie = false;
		AutoSaveModule.LastRespawn = null;
		AutoSaveModule.SaveCoroutine = null;
		UserIO.Saves.Clear();
		UserIO.Saving = SaveLoadIcon.OnScreen = MInput.Keyboard.AnyKeyDown = false;
		MInput.Mouse.CurrentState = default;
		MInput.GamePads[3].Attached = false;
		// Half-second frames keep the counts plain: Run(1.5f) is three frames and Run(30f) is
		// sixty.
		Engine.RawDeltaTime = 0.5f;
		Engine.Scene = level;
		module.CreateModSettings();
		// Load must come before the first event is raised: until it hooks OnEnter, that delegate
		// is null and invoking it throws NullReferenceException.
		module.Load();
		level.Add(player);
		Everest.Events.Level.OnEnter(level.Session, false);
	}

	public void Dispose()
	{
		module.Unload();
	}

	private void Run(float seconds)
	{
		// Time adds up in RawDeltaTime steps and the loop stops once it reaches seconds, so a
		// duration that is not a whole number of frames runs one frame more.
		for (float time = 0f; time < seconds; time += Engine.RawDeltaTime)
		{
			level.Update();
			Everest.Events.Level.OnAfterUpdate(level);
		}
	}

	private void LoadRoom(bool isFromLoader)
	{
		// Clears every entity except the player, as a new room does, before raising the room's
		// load.
		level.Entities.RemoveAll(entity => entity != player);
		Everest.Events.Level.OnLoadLevel(level, Player.IntroTypes.Transition, isFromLoader);
	}

	private Strawberry FollowingBerry()
	{
		// The berry is never added to the level; it is reachable only through the follower in the
		// player's Leader, so a golden check has to look there.
		Strawberry berry = new() { Golden = true };
		Follower follower = new();
		berry.Add(follower);
		player.Leader.Followers.Add(follower);
		return berry;
	}

	private static Delegate[] Hooks()
	{
		// Gathers all eight events the module hooks, in one array, for the null checks below.
		return new Delegate[] { Everest.Events.Level.OnAfterUpdate, Everest.Events.Level.OnEnter, Everest.Events.Level.OnLoadLevel, Everest.Events.Level.OnTransitionTo, Everest.Events.Level.OnCreatePauseMenuButtons, Everest.Events.Level.OnPause, Everest.Events.Player.OnSpawn, Everest.Events.Player.OnDie };
	}

	[Fact]
	public void LoadHooksTheEightEventsAndUnloadUnhooksThem()
	{
		Assert.All(Hooks(), Assert.NotNull);
		module.Unload();
		Assert.All(Hooks(), Assert.Null);
	}

	[Fact]
	public void PeriodicSaveKeepsTheOvershootAndZeroTurnsItOff()
	{
		Settings.AvoidDuringGameplay = false;
		Settings.SaveEvery = 0;
		// Twenty-two frames with SaveEvery at 0 make no save, but the timer keeps counting: after
		// one more frame it holds 1.5, which is the 11.5 seconds run so far less 10.
		Run(11f);
		Assert.Equal(0, Saves);
		Settings.SaveEvery = 1;
		Run(0.5f);
		Assert.Equal(1.5, AutoSaveModule.AutosaveTimer);
		Run(1.5f);
		Assert.Equal(1, Saves);
	}

	[Fact]
	public void DeferredSaveWaitsForThirtySecondsWithoutInput()
	{
		Settings.SaveEvery = 1;
		// With a key down on every frame the due save is only queued; the timer is expected at 0.5
		// after thirty frames.
		MInput.Keyboard.AnyKeyDown = true;
		Run(15f);
		Assert.True(AutoSaveModule.TryToSave);
		Assert.Equal(0.5, AutoSaveModule.AutosaveTimer);
		MInput.Keyboard.AnyKeyDown = false;
		// Sixty idle frames are not enough; the save comes within the next three frames, once the
		// module has seen thirty seconds without input.
		Run(30f);
		Assert.Equal(0, Saves);
		Run(1.5f);
		Assert.Equal(1, Saves);
		Assert.False(AutoSaveModule.TryToSave);
	}

	[Theory]
	[InlineData(0)]
	[InlineData(1)]
	[InlineData(2)]
	public void AnyInputHoldsTheQueuedSave(int device)
	{
		AutoSaveModule.TryToSave = true;
		// The idle timer already exceeds thirty seconds, so only the input of this frame can hold
		// the save back.
		AutoSaveModule.UserIdleTimer = 40.0;
		MInput.Keyboard.AnyKeyDown = device == 0;
		ButtonState button = device == 1 ? ButtonState.Pressed : ButtonState.Released;
		// The last MouseState argument is the second extra button, pressed only for device 1.
		MInput.Mouse.CurrentState = new MouseState(0, 0, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, button);
		// Gamepad 3 counts only when it is both attached and reports input.
		MInput.GamePads[3].Attached = MInput.GamePads[3].HadInputThisFrame = device == 2;
		Run(2f);
		Assert.Equal(0, Saves);
		Assert.True(AutoSaveModule.TryToSave);
	}

	[Fact]
	public void RespawnPointChangeSavesOrQueues()
	{
		Settings.AvoidRespawnSaveDuringGameplay = false;
		level.Session.RespawnPoint = new Vector2(8f, 16f);
		Run(2f);
		Assert.Equal(1, Saves);
		Settings.AvoidRespawnSaveDuringGameplay = true;
		// Any change counts, including the point becoming null; with the option on, the save is
		// queued and not made.
		level.Session.RespawnPoint = null;
		Run(0.5f);
		Assert.True(AutoSaveModule.TryToSave);
		Assert.Equal(1, Saves);
	}

	[Fact]
	public void RoomTransitionAndLoadSavesOnRoomLoadOrWhenQueued()
	{
		Settings.MinimumTime = 0;
		Everest.Events.Level.OnTransitionTo(level, new LevelData(), Vector2.UnitX);
		// A save needs the transition followed by a room load that is not from the loader.
		LoadRoom(isFromLoader: false);
		Run(1.5f);
		Assert.Equal(1, Saves);
		Settings.SaveOnRoomLoad = false;
		// With SaveOnRoomLoad off, the room load still runs a save that was already queued.
		AutoSaveModule.TryToSave = true;
		Everest.Events.Level.OnTransitionTo(level, new LevelData(), Vector2.UnitX);
		LoadRoom(isFromLoader: false);
		Run(1.5f);
		Assert.Equal(2, Saves);
	}

	[Fact]
	public void RoomLoadWithoutTransitionOrFromTheLoaderDoesNotSave()
	{
		LoadRoom(isFromLoader: false);
		// The first load has no transition before it, and the second comes from the loader, so
		// neither saves.
		Everest.Events.Level.OnTransitionTo(level, new LevelData(), Vector2.UnitX);
		LoadRoom(isFromLoader: true);
		Run(1.5f);
		Assert.Equal(0, Saves);
	}

	[Fact]
	public void OnlyTheFirstSpawnAfterADeathSaves()
	{
		Settings.MinimumTime = 0;
		Settings.SaveOnRespawn = true;
		// A spawn without a death before it makes no save, and the spawn that comes after the
		// save, with no new death, makes none either.
		Everest.Events.Player.OnSpawn(player);
		Everest.Events.Player.OnDie(player);
		Everest.Events.Player.OnSpawn(player);
		Run(1.5f);
		Everest.Events.Player.OnSpawn(player);
		Run(1.5f);
		Assert.Equal(1, Saves);
		Settings.SaveOnRespawn = false;
		AutoSaveModule.TryToSave = true;
		Everest.Events.Player.OnDie(player);
		Everest.Events.Player.OnSpawn(player);
		Run(1.5f);
		Assert.Equal(2, Saves);
	}

	[Fact]
	public void PauseSaves()
	{
		Settings.SaveOnPause = true;
		Everest.Events.Level.OnPause(level, 0, false, false);
		Run(1.5f);
		// A pause save writes the save file but not the game settings.
		Assert.Equal((true, false), Assert.Single(UserIO.Saves));
	}

	[Fact]
	public void CooldownQueuesAnAutomaticSaveAndTheHotkeyPassesItAndIsConsumed()
	{
		Settings.SaveOnPause = true;
		// A save time of now puts the module in its cooldown, so the pause save is queued instead.
		AutoSaveModule.LastSaveTime = DateTime.UtcNow;
		Everest.Events.Level.OnPause(level, 0, false, false);
		Run(1.5f);
		Assert.Equal(0, Saves);
		Assert.True(AutoSaveModule.TryToSave);
		Settings.DontSaveWithGolden = true;
		FollowingBerry();
		// The hotkey saves despite both the cooldown and the golden berry, and the press is
		// consumed so it fires once.
		Settings.SaveProgressBind.Pressed = true;
		Run(1.5f);
		Assert.False(Settings.SaveProgressBind.Pressed);
		Assert.Equal(1, Saves);
	}

	[Fact]
	public void QuicksaveButtonGoesAboveSaveAndQuitOrLastAndSavesAndCloses()
	{
		bool closed = false;
		TextMenu menu = new() { OnCancel = () => closed = true };
		menu.Items.Add(new TextMenu.Button("Resume"));
		menu.Items.Add(new TextMenu.Button(Dialog.Clean("menu_pause_savequit")));
		Everest.Events.Level.OnCreatePauseMenuButtons(level, menu, false);
		TextMenu.Button button = (TextMenu.Button)menu.Items[1];
		// The quicksave button goes in at index 1, directly above Save & Quit; its label is one of
		// two dialog texts.
		Assert.Contains(button.Label, new[] { "Quicksave", "Save or whatever" });
		AutoSaveModule.LastSaveTime = DateTime.UtcNow;
		// The button saves despite the cooldown and closes the menu through OnCancel.
		button.Confirm();
		Run(1f);
		Assert.True(closed);
		Assert.Equal(1, Saves);
		// Removes the quicksave button and Save & Quit, so that with no Save & Quit the new button
		// goes after Resume.
		menu.Items.RemoveRange(1, 2);
		Everest.Events.Level.OnCreatePauseMenuButtons(level, menu, false);
		Assert.Equal(2, menu.Items.Count);
		Assert.Equal("Resume", ((TextMenu.Button)menu.Items[0]).Label);
	}

	[Fact]
	public void GoldenStrawberryBlocksAutomaticSavesButAWingedOneDoesNot()
	{
		Settings.SaveOnPause = Settings.DontSaveWithGolden = true;
		Strawberry berry = FollowingBerry();
		Everest.Events.Level.OnPause(level, 0, false, false);
		Run(1.5f);
		Assert.Equal(0, Saves);
		berry.Winged = true;
		Everest.Events.Level.OnPause(level, 0, false, false);
		Run(1.5f);
		Assert.Equal(1, Saves);
	}

	[Fact]
	public void SecondSaveWhileOneRunsIsRefused()
	{
		Settings.MinimumTime = 0;
		UserIO.Saving = true;
		// The first call waits for UserIO.Saving to clear; the second is refused while it waits,
		// so exactly one save results.
		AutoSaveModule.TrySave(level, 0f);
		AutoSaveModule.TrySave(level, 0f);
		Run(1f);
		UserIO.Saving = false;
		Run(1f);
		Assert.Equal(1, Saves);
	}

	[Fact]
	public void SaveWaitsForTheIconAndItsDelayThenStoresSavesAndCleansUp()
	{
		Settings.SaveSettings = true;
		SaveLoadIcon.OnScreen = true;
		int stored = Stats.Stored;
		AutoSaveModule.TrySave(level, 1f);
		// While the icon is shown the save waits; after the icon clears, three frames pass with no
		// save and the fourth writes it, the one-second delay having run.
		Run(2f);
		SaveLoadIcon.OnScreen = false;
		Run(1.5f);
		Assert.Equal(0, Saves);
		Run(0.5f);
		Assert.Equal((true, true), Assert.Single(UserIO.Saves));
		Assert.Equal(stored + 1, Stats.Stored);
		Assert.False(AutoSaveModule.Saving);
		Assert.DoesNotContain(AutoSaveModule.SaveEntity, level.Entities);
	}

	[Fact]
	public void SaveRunningWhenARoomLoadsCarriesOnAndEnteringResetsTheTimer()
	{
		AutoSaveModule.TrySave(level, 1f);
		Run(0.5f);
		// The loader's room load clears the entities one frame into the save, yet the save still
		// completes.
		LoadRoom(isFromLoader: true);
		Run(2f);
		Assert.Equal(1, Saves);
		Everest.Events.Level.OnEnter(level.Session, false);
		Assert.Equal(0.0, AutoSaveModule.AutosaveTimer);
	}

	[Fact]
	public void EveryOptionDialogKeyHasAText()
	{
		Assert.NotNull(Settings.SaveProgressBind);
		foreach (PropertyInfo property in typeof(EldazoAutoSaveSettings).GetProperties())
		{
			foreach (string key in property.GetCustomAttributes<SettingSubHeaderAttribute>().Select(a => a.HeaderName).Concat(property.GetCustomAttributes<SettingSubTextAttribute>().Select(a => a.Description)))
			{
				// Dialog.Clean returns the key itself when no text is found, so a result that
				// differs proves the text exists.
				Assert.NotEqual(key, Dialog.Clean(key));
			}
		}
	}

	[Fact]
	public void DoSaveSavesTheRunningLevelAndNothingOutsideOne()
	{
		AutoSaveModule.LastSaveTime = DateTime.UtcNow;
		// DoSave saves despite the cooldown, but makes no save once no scene is running.
		AutoSaveModule.DoSave();
		Run(0.5f);
		Engine.Scene = null;
		AutoSaveModule.DoSave();
		Run(1f);
		Assert.Equal(1, Saves);
	}
}
