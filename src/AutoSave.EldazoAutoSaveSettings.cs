/*
 * Holds the player options that the autosave module reads on every trigger. Everest builds the
 * in-game options menu from these properties, and the attributes set ranges, subheaders and
 * descriptions.
 */
namespace Celeste.Mod.AutoSave;

public class EldazoAutoSaveSettings : EverestModuleSettings
{
	public bool SaveOnSpawnUpdate { get; set; } = true;

	public bool SaveOnRespawn { get; set; }

	public bool SaveOnPause { get; set; }

	public bool SaveOnRoomLoad { get; set; } = true;

	/// <summary>
	/// Counted in tens of seconds, from 0 (off) to 720 (7200 seconds).
	/// </summary>
	[SettingSubHeader("ELDAZO_AUTOSAVE_SUBHEADER_AUTOSAVE")]
	[SettingRange(0, 720)]
	[SettingSubText("ELDAZO_AUTOSAVE_DESC_SAVE_EVERY")]
	public int SaveEvery { get; set; } = 36;

	[SettingSubText("ELDAZO_AUTOSAVE_DESC_RESPAWN_AVOID_GAMEPLAY")]
	public bool AvoidDuringGameplay { get; set; } = true;

	/// <summary>
	/// The minimum gap between automatic saves, in seconds; 0 means no gap.
	/// </summary>
	[SettingRange(0, 720)]
	[SettingSubText("ELDAZO_AUTOSAVE_DESC_MIN_TIME")]
	public int MinimumTime { get; set; } = 24;

	/// <summary>
	/// When on, saves from automatic triggers are skipped while a non-winged golden strawberry
	/// follows the player.
	/// </summary>
	[SettingSubText("ELDAZO_AUTOSAVE_DESC_NO_GOLD")]
	public bool DontSaveWithGolden { get; set; }

	[SettingSubText("ELDAZO_AUTOSAVE_DESC_SHOW_QUICKSAVE")]
	public bool ShowQuicksaveButton { get; set; } = true;

	[SettingSubText("ELDAZO_AUTOSAVE_DESC_RESPAWN_AVOID_GAMEPLAY")]
	public bool AvoidRespawnSaveDuringGameplay { get; set; } = true;

	[SettingSubHeader("ELDAZO_AUTOSAVE_SUBHEADER_OTHER")]
	[SettingSubText("ELDAZO_AUTOSAVE_DESC_SAVE_SETTINGS")]
	public bool SaveSettings { get; set; }

	/// <summary>
	/// A hotkey that saves at once and ignores the cooldown and the golden rule.
	/// </summary>
	public ButtonBinding SaveProgressBind { get; set; }
}
