/*
 * Stand-in for the game's mod loader (Everest): not the loader, only the members that the module
 * calls and the loader's part in creating a module's settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using GameLevel = Celeste.Level;
using GamePlayer = Celeste.Player;

namespace Celeste.Mod;

public abstract class EverestModule
{
	public EverestModuleSettings _Settings;

	public virtual Type SettingsType => null;

	public abstract void Load();

	public abstract void Unload();

	/// <summary>
	/// The loader's part: creates the settings from SettingsType and binds each unset ButtonBinding.
	/// </summary>
	public void CreateModSettings()
	{
		_Settings = (EverestModuleSettings)Activator.CreateInstance(SettingsType);
		foreach (var property in SettingsType.GetProperties().Where(p => p.PropertyType == typeof(ButtonBinding)))
		{
			property.SetValue(_Settings, property.GetValue(_Settings) ?? new ButtonBinding());
		}
	}
}

public class EverestModuleSettings
{
}

public class SettingSubHeaderAttribute : Attribute
{
	public string HeaderName;

	public SettingSubHeaderAttribute(string headerName)
	{
		HeaderName = headerName;
	}
}

public class SettingRangeAttribute : Attribute
{
	public int Min;

	public int Max;

	public SettingRangeAttribute(int min, int max)
	{
		Min = min;
		Max = max;
	}
}

public class SettingSubTextAttribute : Attribute
{
	public string Description;

	public SettingSubTextAttribute(string description)
	{
		Description = description;
	}
}

/// <summary>
/// A bound key; the host sets Pressed for the frame in which it is pressed.
/// </summary>
public class ButtonBinding
{
	public bool Pressed { get; set; }

	public void ConsumePress()
	{
		Pressed = false;
	}
}

public enum LogLevel
{
	Verbose,
	Debug,
	Info,
	Warn,
	Error
}

public static class Logger
{
	/// <summary>
	/// The lowest level printed for each tag prefix; the longest matching prefix counts, and Info without one.
	/// </summary>
	private static readonly Dictionary<string, LogLevel> Levels = new();

	public static void SetLogLevel(string tagPrefix, LogLevel level)
	{
		Levels[tagPrefix] = level;
	}

	public static void Log(LogLevel level, string tag, string msg)
	{
		string prefix = Levels.Keys.Where(tag.StartsWith).MaxBy(p => p.Length);
		if (level >= (prefix == null ? LogLevel.Info : Levels[prefix]))
		{
			Console.WriteLine($"({level}) [{tag}] {msg}");
		}
	}
}

public static class Everest
{
	/// <summary>
	/// The game's events; the host raises one by invoking it.
	/// </summary>
	public static class Events
	{
		public static class Level
		{
			public static Action<GameLevel> OnAfterUpdate;

			public static Action<Session, bool> OnEnter;

			public static Action<GameLevel, GamePlayer.IntroTypes, bool> OnLoadLevel;

			public static Action<GameLevel, LevelData, Vector2> OnTransitionTo;

			public static Action<GameLevel, TextMenu, bool> OnCreatePauseMenuButtons;

			public static Action<GameLevel, int, bool, bool> OnPause;
		}

		public static class Player
		{
			public static Action<GamePlayer> OnSpawn;

			public static Action<GamePlayer> OnDie;
		}
	}
}
