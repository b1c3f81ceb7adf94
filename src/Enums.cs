using System;
using System.Windows.Forms;

namespace DDR
{
	// Offsets in the 54-byte settings buffer (res/Settings.txt)
	public enum SaveBufferOffsets
	{
		FILE_SETTINGS_DIFF = 0,		// arrow draw area setting 0-3
		FILE_SETTINGS_MUSIC = 1,	// chosen song 0-10
		FILE_SETTINGS_VOLUME = 2,	// volume 0-8
		FILE_SETTINGS_CONFIRM = 3,	// vibration 1 on, 0 off
		FILE_SETTINGS_BG = 4,		// background 0-2
		FILE_SETTINGS_SCORE = 10	// 11 high scores, 4 bytes each
	}

	// Keys the game reads
	public enum KeyList
	{
		UP = Keys.Up,
		DOWN = Keys.Down,
		LEFT = Keys.Left,
		RIGHT = Keys.Right,
		ENTER = Keys.Enter,
		SELECT = Keys.D5,
		NUMERAL2 = Keys.D2,
		NUMERAL4 = Keys.D4,
		NUMERAL6 = Keys.D6,
		NUMERAL8 = Keys.D8
	}

	// Sound effects appended after the 11 songs
	public enum MusicList
	{
		BACKGROUND_MUSIC = 11,
		RESULTS_JINGLE = 12
	}

	// Soft key label of a menu (index into SOFTKEYLABELS)
	public enum CurrentMenuState
	{
		MENUSTATE_MAINMENU = 0,
		MENUSTATE_CONFIG = 1,
		MENUSTATE_SPLASHSCREEN = 2,
		MENUSTATE_INGAMEMENU = 5
	}

	// The empty label, clears the other soft key
	public enum MenuStates
	{
		MENU_ALL = 13
	}

	// How a menu lays out its items
	public enum CurrentMenuScrollState
	{
		MENUSCROLLSTATE_SCROLLBOXES = 0,
		MENUSCROLLSTATE_RESULTSBOXES = 1,
		MENUSCROLLSTATE_BOTTOMBOXES = 2
	}
}
