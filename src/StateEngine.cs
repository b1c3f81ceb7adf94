/*
 * Splits tagged text into a word table and then a line table, and pages it onto a GameGraphics
 * surface. It also runs a small stack-based game state machine with a built-in confirmation menu,
 * counts queued key presses, assigns soft-key labels and watches for a key sequence that toggles
 * cheat mode. Each frame, RunState consumes input, HandleSoftKeyCommand acts on the cached
 * soft-key label and PaintState draws the current state. Callers must use TInit to build the
 * tables before Render, ScrollUp/Down and PageUp/Down, which read them. Many fields are static, so
 * every instance shares the same menu, redraw, canvas, key and clip state.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Drawing;
using System.Text;


namespace DDR
{
	public class StateEngine
	{
		/// <summary>
		/// State numbers handled inside this class; RunState, InitState, PaintState and
		/// HandleSoftKeyCommand switch on them.
		/// </summary>
		private const int STATE_CONFIRMMENU = -8;
		protected const int STATE_EXIT = -9;

		// Field indices of the word table (start, type, length, tag code, tag value)
		// and of the line table (start, end, height, ignore, alignment widths).
		private const int LINE_START = 0;
		private const int LINE_TYPE = 1;
		private const int LINE_END = 1;
		private const int LINE_LENGTH = 2;
		private const int LINE_HEIGHT = 2;
		private const int LINE_INDEX = 3;
		private const int LINE_IGNORE = 3;
		private const int LINE_VALUE = 4;
		/// <summary>
		/// The line table has four fixed columns; columns from index 4 onward hold one width per
		/// alignment segment, and each row is sized for four of them.
		/// </summary>
		private const int NUM_LINE_FIELDS = 4;
		private const int NUM_WORD_FIELDS = 5;

		/// <summary>
		/// Entry types in the word table: LINE_TYPE_WORD marks a line break, LINE_TYPE_SPACE marks
		/// a run of visible characters, and LINE_TYPE_TAG marks a formatting tag.
		/// </summary>
		private const int LINE_TYPE_WORD = 0;
		private const int LINE_TYPE_SPACE = 1;
		private const int LINE_TYPE_TAG = 2;

		/// <summary>
		/// Tag codes stored in column 3 of a tag entry; column 4 holds the parsed value.
		/// </summary>
		private const int TEXT_CODE_COLOR = 1;
		private const int TEXT_CODE_ALIGN = 2;
		private const int TEXT_CODE_FONT = 3;
		private const int TEXT_CODE_DIAGRAM = 4;
		private const int TEXT_CODE_WIDTH = 5;
		private const int TEXT_CODE_INVALID_TAG = 6;

		protected const int ARROW_DOWN = 0;
		protected const int ARROW_LEFT = 1;
		protected const int ARROW_UP = 2;
		protected const int ARROW_RIGHT = 3;

		/// <summary>
		/// Minimum number of milliseconds between two steps of ScrollUp or ScrollDown.
		/// </summary>
		private const long MENU_SCROLL_DELAY = 200;
		/// <summary>
		/// Upper bounds for the centred dialog box that InitRendererMetrics sizes.
		/// </summary>
		private const int DB_MAX_WIDTH = 340;
		private const int DB_MAX_HEIGHT = 240;

		private const int SOFTKEY_LEFT = 0;
		private const int SOFTKEY_YES = 11;
		private const int SOFTKEY_NO = 12;

		// Shared numbers and the indices of the menu arrow dimensions (x edges at 0 and 2, top and bottom at 3 and 5)
		public const int ZERO = 0;
		public const int ONE_VALUE = 1;
		public const int N_32 = 32;
		public const int N_1024 = 1024;
		public const int FIRST_INDEX = 0;
		public const int THIRD_INDEX = 2;
		public const int FOURTH_INDEX = 3;
		public const int SIXTHINDEX = 5;

		/// <summary>
		/// nNextState is the state requested by PushState or PopState; nCurrentState is the one
		/// that InitState, RunState and PaintState dispatch on.
		/// </summary>
		public int nNextState;
		public int nCurrentState;
		public int nPreviousState;
		public int nStateProgress;
		public int nStateTime;
		/// <summary>
		/// Holds 16 slots; PushState fills from index 1 and stops at 15, so index 0 is never
		/// written by a push.
		/// </summary>
		public int[] nStateStack;
		public int nStateStackPos;
		public int nStateConfirm;

		public GameFont gfConfirmFont;

		/// <summary>
		/// Menu selection shared by every instance; nCurrentMenuItem wraps within 0 to
		/// nCurrentMenuLength - 1 in U_UpdateMenuControl.
		/// </summary>
		public static int nCurrentMenuLength;
		public static int nCurrentMenuItem;
		public static int nOldMenuItem;
		public static bool bRedrawAll;
		public static bool bRedrawMenu;
		public static bool bQueueRedrawAll;
		public static bool bQueueRedrawMenu;
		public static int nCanvasWidth;
		public static int nCanvasHeight;
		public static int nDBWidth;
		public static int nDBHeight;
		public static int nDBOrgX;
		public static int nDBOrgY;

		public static GameGraphics sGraphics;
		public static GameGraphics nDbGraphics;

		public int cheatCodeIndex;
		public bool bHasCheatCodeTimedOut;
		public static bool bFlashScreen;
		public static bool bCheatModeActive;

		public bool bIsStateChange;

		/// <summary>
		/// Each of the 16 rows holds a clip rectangle as x, y, width, height, read back by
		/// GetClipX..GetClipHeight at row nCurClip.
		/// </summary>
		private static int[,] nClipStack;
		private static int nCurClip;

		public static bool bHideNotifySignalled;
		public bool bIsWaiting;
		public bool bFrameBlocked;

		public static bool bIsRunning;
		/// <summary>
		/// Millisecond tick at the start of the current RunState call; ScrollUp and ScrollDown
		/// compare against nStartFrameTime.
		/// </summary>
		public static long nFrameTime;
		protected static long nStartFrameTime;
		protected static long nEndFrameTime;
		protected static long nIdealFrameRate;
		public static int timecount=0;
		public static long[] Timedata=new long[1200];
		public static long[] SlTime=new long[1200];
		public static bool bIsInitialised;


		/*
		 * TEXT ENGINE VARIABLES
		 */
		private bool bInitialised;
		/// <summary>
		/// One row per parsed entry: start offset in str, entry type, length in characters, and for
		/// tags the tag code and value.
		/// </summary>
		private int[,] wordIndices;
		/// <summary>
		/// One row per laid-out line: start offset, end offset (exclusive), pixel height, ignore
		/// flag, then alignment segment widths.
		/// </summary>
		private int[,] lines;
		private String str;
		private GameFont[] uFonts;
		private int curWordCapacity;
		private int curLinesCapacity;
		private int wordsIndex;
		private int linesIndex;
		/// <summary>
		/// parsePos is the scan cursor used only while TInit parses; linePos is the index of the
		/// first line shown by Render.
		/// </summary>
		private int parsePos;
		private int linePos;
		/// <summary>
		/// Number of lines drawn by the last Render call; the paging methods step by it.
		/// </summary>
		private int lastPageLength;
		private bool needDrawDownArrow;
		public int arrowSize;

		private int curAlign;
		private int curColor;
		private int fontIndex;
		/// <summary>
		/// tagIndex is the word-table row of the tag being applied during Render, and nextTagIndex
		/// is where GetNextTag resumes its scan.
		/// </summary>
		private int tagIndex;
		private int nextTagIndex;
		private long nNextTextScrollTime;

		private int nParseCode;
		private int nParseCodeValue;
		private int diagramIndex;
		private int curAlignWidthIndex;

		/// <summary>
		/// Pixel size reserved for a diagram tag; TInit resets both to zero, and layout and Render
		/// add diagramWidth to the line width.
		/// </summary>
		public int diagramWidth;
		public int diagramHeight;

		public Color nArrowColor;
		public bool bRedraw;
		public int nW;
		public int nH;
		public int totalHeight;

		/*
		 * KEY VARIABLES
		 */

		public int lastKey = -1;
		public int prevKey = -1;
		public int lastProcessedKey = -1;
		public bool isKeyPressed;
		/// <summary>
		/// Maps a key code to the number of presses not yet consumed; it is rebuilt on demand after
		/// ResetKeyCollection sets it to null.
		/// </summary>
		public static Hashtable keyCollections;
		public int keyCount;

		/**
		 * SOFT-KEY VARIABLES
		 */
		public String szCacheCommand;
		/// <summary>
		/// Slot 0 is the left soft-key label and slot 1 the right; OnLSKPressed and OnRSKPressed
		/// copy a slot into szCacheCommand.
		/// </summary>
		public String[] drawSoftKeys = new String[2];
		public static bool bRedrawSoftKeys;
		public static GameFont softKeyFont;

		public static int[] nMenu = new int[10];
		/// <summary>
		/// The first four entries are digit keys and the last four are arrow keys; CheckGameKeys
		/// pairs entry i with entry i + 4.
		/// </summary>
		public Keys[] gameKeys = {Keys.D4, Keys.D8, Keys.D2, Keys.D6, Keys.Left, Keys.Down, Keys.Up, Keys.Right};

		public static System.Text.StringBuilder sb = new System.Text.StringBuilder();

		public static String[] S_szFiles;
		private static string[] S_szEncodingName = {
			"audio/midi",
			"audio/x-wav",
			"audio/mpeg"
		};
		public static byte[] S_nEncoding;
		public static DateTime CurrTimeMsIncr = DateTime.MinValue;


		/// <summary>
		/// Sets up a 10-frame rate, empty state and clip stacks, and the soft-key font.
		/// InitRendererMetrics runs after InitSoftKeyFont so that the canvas height can subtract
		/// that font's height. Any exception shows the out-of-memory error and exits the
		/// application.
		/// </summary>
		public StateEngine()
		{
			try
			{
				nIdealFrameRate = 10;
				nClipStack = new int[16,4];
				nStateStack = new int[16];
				nNextState = 0;
				nCurrentState = -1;
				nPreviousState = -1;
				bIsRunning = true;
				bRedrawSoftKeys = true;

				InitSoftKeyFont();

				bRedrawAll = true;
				bRedrawMenu = true;

				bInitialised = false;
				curWordCapacity = 0;
				curLinesCapacity = 0;
				nNextTextScrollTime = -1;

				InitRendererMetrics();

				nStateStackPos = 0;
			}
			catch (Exception e)
			{
				ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errNoMemory);
				Application.DoEvents();
				Application.Exit();
			}
		}


		/// <summary>
		/// Item 1 is painted as the No option and pops back to the previous state; any other item,
		/// the Yes option, jumps to nStateConfirm with the stack cleared.
		/// </summary>
		public void ActivateConfirmMenu()
		{
			if(nCurrentMenuItem == 1)
				PopState();
			else
				ChangeState(nStateConfirm, true);
		}

		public void ClearStateStack()
		{
			nStateStackPos = 0;
		}

		/// <summary>
		/// Pending key presses are discarded so that input queued for the old state does not leak
		/// into the new one.
		/// </summary>
		public void ChangeState(int nS)
		{
			ResetKeyCollection();
			GC.Collect();

			PushState(nS);
		}

		/// <summary>
		/// The stack uses indices 1 to 15. A push when the position is already 15 is ignored, and
		/// pushing the state already on top returns early, so repeated requests do not grow the
		/// stack.
		/// </summary>
		public void PushState(int nState)
		{
			if (nStateStack == null)
				nStateStack = new int[16];
			if (nStateStackPos < 15)
			{
				// This compares against the current top entry and applies only once something has
				// been pushed.
				if( nStateStackPos > 0 && nState==nStateStack[nStateStackPos])
					return;
				nStateStackPos++;
				nStateStack[nStateStackPos] = nState;
				nNextState = nState;
				// Indicates this was a forced state change to be added to the stack
				bIsStateChange = true;
			}
 		}

		/// <summary>
		/// With bClearStack set, the new state becomes the only entry, at index 1.
		/// </summary>
		public void ChangeState(int nS, bool bClearStack)
		{
			if (bClearStack)
				ClearStateStack();
			ChangeState(nS);
		}

		/// <summary>
		/// The entry at index 1 is never popped, so repeated pops keep returning the bottom state.
		/// bIsStateChange is cleared only when an entry is actually removed.
		/// </summary>
		public void PopState()
		{
			if (nStateStack != null)
			{
				if (nStateStackPos > 1)
				{
					nStateStackPos--;
					// Indicate that user wants to change state
					bIsStateChange = false;
				}
				nNextState = nStateStack[nStateStackPos];

			}
		}

		/// <summary>
		/// Resets progress and prepares per-state data; only the confirm menu needs setup here. It
		/// always returns false.
		/// </summary>
		public bool InitState()
		{
			bool bInit = false;

			nStateProgress = 0;

			switch (nCurrentState)
			{
				case STATE_CONFIRMMENU:
					// The two entries are Yes (0) and No (1); selecting No by default means an
					// accidental confirm returns to the previous state.
					nCurrentMenuLength = 2;
					nCurrentMenuItem = 1;

					if(gfConfirmFont == null)
					{
						gfConfirmFont = new GameFont();
						gfConfirmFont.LoadFontData("", 8F, FontStyle.Bold);
					}
					gfConfirmFont.SetTextColor(Color.White);

					// Setup the menu buttons.
					SetMenu(SOFTKEY_LEFT, (int)MenuStates.MENU_ALL);
				break;

			}
			return bInit;
		}

		/// <summary>
		/// Environment.TickCount counts milliseconds since system start as an int; it is widened to
		/// long for frame timing.
		/// </summary>
		public static long CurrentTimeMillis()
		{
			return Environment.TickCount;
		}




		/**
		 * KEY COLLECTION FUNCTION
		 */
		public Hashtable GetKeyCollection()
		{
			return keyCollections;
		}
		public void SetLastPressedKey(int key)
		{
			lastKey = key;
		}
		public int GetLastPressedKey()
		{
			return lastKey;
		}

		// Reset the current keyCollections to null so the game can start taking key input
		public void ResetKeyCollection()
		{
			if(keyCollections != null)
			{
				keyCollections.Clear();
				keyCollections = null;
			}
		}

		/// <summary>
		/// Each call records one more pending press of the key: a new key starts at 1 and an
		/// existing count is raised by one.
		/// </summary>
		public void SetKeyCollection(int key)
		{
			if(keyCollections == null)
				keyCollections = new System.Collections.Hashtable();

			lock(keyCollections)
			{
				if(keyCollections.ContainsKey(key) && keyCollections.Count != 0)
				{
					int value = (int)keyCollections[key];
					keyCollections.Remove(key);
					keyCollections.Add(key, ++value);
				}
				else
					keyCollections.Add(key, 1);
			}
		}

		/// <summary>
		/// Consumes one queued press of the key and returns true, removing the key once its count
		/// reaches zero. Example: a count of 2 becomes 1 and stays stored; a count of 1 reaches 0
		/// and the key is removed. With no collection or no entry for the key, it returns false.
		/// </summary>
		public bool ProcessKey(int key)
		{
			if(keyCollections != null)
			{
				lock(keyCollections)
				{
					if(keyCollections.ContainsKey(key) && keyCollections.Count != 0)
					{
						int value = (int)keyCollections[key];
						keyCollections.Remove(key);

						if(--value != 0)
							keyCollections.Add(key, value);

						lastProcessedKey = key;
						return true;
					}
					else
						return false;
				}
			}
			else 
				return false;
		}

		/// <summary>
		/// index 0 to 3 selects the pair D4/Left, D8/Down, D2/Up or D6/Right. Because of the
		/// short-circuit, only one press is consumed even when both keys are queued.
		/// </summary>
		public bool CheckGameKeys(int index)
		{
			return ProcessKey((int)gameKeys[index]) || ProcessKey((int)gameKeys[index+4]);
		}
		/*
		 * END OF KEY COLLECTION FUNCTION
		 */

		public void OnLSKPressed()
		{
			// The label is only cached here; HandleSoftKeyCommand acts on it later in the frame.
			szCacheCommand = drawSoftKeys[0];
		}

		public void OnRSKPressed()
		{
			szCacheCommand = drawSoftKeys[1];
		}

		/// <summary>
		/// Stamps the frame start time used by the scroll rate limiting, then runs the current
		/// state. It returns true only when the confirm menu handled the frame; STATE_EXIT clears
		/// bIsRunning so the main loop can stop.
		/// </summary>
		public bool RunState()
		{
			bool bHasRunState = false;
			nStartFrameTime = StateEngine.CurrentTimeMillis();
			nFrameTime = nStartFrameTime;

			switch(nCurrentState)
			{
				case STATE_CONFIRMMENU:
				{
					// The confirm menu is laid out horizontally, so Left and Right move the
					// selection.
					U_UpdateMenuControl((int) Keys.Left, (int) Keys.Right);

					if (ProcessKey((int) Keys.Enter) || ProcessKey((int) Keys.D5))
						ActivateConfirmMenu();
					bHasRunState = true;
					break;
				}
				case STATE_EXIT:
				{
					bIsRunning = false;
					break;
				}
			}
			return bHasRunState;

		}

		/// <summary>
		/// Reuses the first font and the size from the previous TInit; uFonts must already be set,
		/// because Free inside the full overload clears it afterwards.
		/// </summary>
		public void TInit(String s)
		{
			TInit(s, uFonts[0], nW, nH);
		}

		public void TInit(String s, GameFont font, int nW, int nH)
		{
			GameFont[] fonts= new GameFont[1];
			fonts[0] = font;
			TInit(s, fonts, nW, nH);
		}

		/// <summary>
		/// Runs in two passes. The first scans s and records each line break, tag and run of
		/// visible characters in wordIndices. The second measures those entries with the fonts and
		/// breaks them into lines of at most nWidth - 2 pixels, filling lines and totalHeight.
		/// Render can only draw once this method has finished, because it sets bInitialised last.
		/// It returns early if a line row cannot be written.
		/// </summary>
		public void TInit(String s, GameFont[] fonts, int nWidth, int nHeight)
		{
			int i;
			int j;
			int iWordLength;
			int iItemLength;
			int lastWordIndex;
			int lastWordLength;
			bool bNextLine;
			char c;

			// Freeing first leaves the object uninitialised if parsing stops early.
			Free();

			// Initial sizes are used only the first time; later calls start from whatever capacity
			// earlier growth reached.
			if (curWordCapacity == 0 && curLinesCapacity == 0)
			{
				curWordCapacity = 200;
				curLinesCapacity = 50;
			}
			nH = nHeight;
			nW = nWidth;

			uFonts = fonts;
			bRedraw = true;
			wordIndices = new int[curWordCapacity, 5];
			lines = new int[curLinesCapacity, NUM_LINE_FIELDS + 4];

			wordsIndex = 0;
			linesIndex = 0;
			tagIndex = 0;
			totalHeight = 0;
			diagramWidth = 0;
			diagramHeight = 0;
			fontIndex = 0;
			diagramIndex = 0;
			nParseCode = 0;
			nParseCodeValue = 0;

			curAlignWidthIndex = 0;
			parsePos = 0;
			linePos = 0;
			needDrawDownArrow = false;
			nArrowColor  = Color.FromArgb(255, 0, 0);

			// Arrows are half the height of the first font, for example 6 pixels for a 12-pixel
			// font.
			arrowSize = fonts[0].GetHeight() >> 1;

			str = s;

			int strLength = str.Length;
			iWordLength = 0;
			bNextLine = false;
			parsePos = 0;

			while (parsePos < strLength)
			{	// Divide up the source text into separate paragraphs and split each paragraph into individual words
				// and also into formatting tags.
				c = str[parsePos];
				// A real newline becomes a one-character line-break entry, after closing any word
				// being read.
				if (c == '\n')
				{
					if (bNextLine)
					{	// End of a word.
						bNextLine = false;
						SetCurrentWordLength(iWordLength);
						iWordLength = 0;
					}

					// Add a line
					if (!AddWordAtIndexWithType(parsePos, LINE_TYPE_WORD))
						return;
					SetCurrentWordLength(1);
				}
				else if (c == '<')
				{	// Add a tag.
					// If reading a word set the length of last word.
					if (bNextLine)
					{	// End of a word.
						bNextLine = false;
						SetCurrentWordLength(iWordLength);
						iWordLength = 0;
					}

					// Add tag.
					if (!AddWordAtIndexWithType(parsePos, LINE_TYPE_TAG))
						return;
					// The '<' counts as one character of the tag entry.
					iWordLength = 1;

					// Find out what type of tag it is.
					c = str[++parsePos];
					if(c == 'a')
					{	// Alignment tag: <a{l|r|c}>
						c = str[++parsePos];
						nParseCode = TEXT_CODE_ALIGN;

						if (c == 'l')
							nParseCodeValue = GlobalConstants.LEFT;
						else if (c == 'r')
							nParseCodeValue = GlobalConstants.RIGHT;
						else if (c == 'c')
							nParseCodeValue = GlobalConstants.HCENTER;
						SetCurrentTagWord(nParseCode, nParseCodeValue);

						// For "<al>", parsePos stands on 'l' here; the increment below moves it to
						// '>' and the loop increment moves it past, so the entry spans all 4
						// characters.
						iWordLength = 4;
					}
					else if(c == 'w')
					{	// Wrap mode tag <w{l|h}>: l breaks words at the line end, otherwise whole words are wrapped.
						c = str[++parsePos];
						nParseCode = TEXT_CODE_WIDTH;

						if(c == 'l')
							nParseCodeValue = 0;
						else
							nParseCodeValue = 1;

						SetCurrentTagWord(nParseCode, nParseCodeValue);
						iWordLength = 4;
					}
					else if(c == 'c' || c == 'f' || c == 'd')
					{	// Custom tag: <c?????>, <f?????> or <d?????>
						if(c == 'c')
							nParseCode = TEXT_CODE_COLOR;
						else if(c == 'd')
							nParseCode = TEXT_CODE_DIAGRAM;
						else
							nParseCode = TEXT_CODE_FONT;

						// Reads every character up to '>' as the value, in hex for colour tags and
						// decimal for font and diagram tags. Example: "<cFF0000>" gives j = 6, so
						// parsePos ends on the last digit and the entry length is 1 + 6 + 2 = 9.
						++parsePos;
						for(j=0; str[parsePos+j] != '>'; j++){}
						String value = str.Substring(parsePos, j);
						int valueInt = Convert.ToInt32(value, c=='c' ? 16 : 10);
						nParseCodeValue = valueInt;
						parsePos += (j-1);
						SetCurrentTagWord(nParseCode, nParseCodeValue);

						iWordLength += (j + 2);
					}
					else
					{
						// An unknown tag is skipped up to its '>' and kept as an entry with no
						// effect. Example: "<x>" ends with length 3.
						iWordLength = 2;
						while (str[parsePos] != '>')
						{
							++parsePos;
							iWordLength++;
						}
						--parsePos;

						SetCurrentTagWord(TEXT_CODE_INVALID_TAG, 0);
					}

					++parsePos;
					SetCurrentWordLength(iWordLength);
					iWordLength = 0;
				}
				else if (c > ' ' || (c == ' ' && parsePos > 0 && str[parsePos-1]==' '))
				{	// displayable word/char.
					// The two-character sequence backslash followed by n is treated like a
					// newline, with an entry length of 2.
					if (c == '\\' && parsePos + 1 < strLength && str[parsePos + 1] == 'n')
					{	// Found a line break.
						if (bNextLine)
						{	// End of a word.
							bNextLine = false;
							SetCurrentWordLength(iWordLength);
							iWordLength = 0;
						}

						// Add a line.
						if (!AddWordAtIndexWithType(parsePos, LINE_TYPE_WORD))
							return;
						SetCurrentWordLength(2);
						parsePos++;
					}
					else if (bNextLine)
						iWordLength++;	// In middle of word, keep adding to length.
					else
					{	// Start of word.
						// A visible run is recorded with type LINE_TYPE_SPACE; its length is
						// counted up until a non-visible character, a tag or a break ends it.
						bNextLine = true;
						iWordLength = 1;
						if (!AddWordAtIndexWithType(parsePos, LINE_TYPE_SPACE))
							return;
					}
				}
				else
				{	// Non-displayable word - find out what it was
					// A single space or control character ends the current run; a trailing space
					// is counted into the run so that measured widths include the gap after the
					// word.
					if (iWordLength > 0)
					{							// End of a word.
						bNextLine = false;
						if (c == ' ')
							iWordLength++;
						SetCurrentWordLength(iWordLength);
						iWordLength = 0;
					}
				}
				parsePos++;
			}
	
			// This closes a run that reaches the end of the string without a following separator.
			if (bNextLine)
				{									// End of a word.
					SetCurrentWordLength(iWordLength);
				}

	
			// True wraps whole words; a "<wl>" tag sets it false so that a word crossing the right
			// edge is split at character level.
			bool bSingleLine = true;

			lastWordIndex = 0;
			lastWordLength = 0;
			lines[linesIndex, LINE_IGNORE] = 0;
			lines[linesIndex, LINE_START] = 0;
			int lineHeight = uFonts[0].GetHeight();
			bNextLine = false;

			// lastWordLength holds the width in pixels of the line being built, lastWordIndex the
			// width of the current run, and bNextLine whether the line has received a tag.
			for (i = 0; i < wordsIndex; i++)
			{	// Add up words into lines.
				// The names are reused here: iItemLength is the entry type, iWordLength the start
				// offset and j2 the length in characters.
				iItemLength = wordIndices[i, LINE_TYPE];
				iWordLength = wordIndices[i, LINE_START];
				int j2 = wordIndices[i, LINE_LENGTH];
				
				if (iItemLength == LINE_TYPE_TAG)
				{	// tag.
					int tagCode = wordIndices[i, 3];
					int tagValue = wordIndices[i, 4];

					// A width tag only changes the wrap mode for the entries after it.
					if(tagCode == TEXT_CODE_WIDTH)
						bSingleLine = (tagValue == 1);
					else if(tagCode == TEXT_CODE_DIAGRAM)
					{
						// A diagram widens the line and can raise its height to diagramHeight.
						lastWordLength += diagramWidth;
						lineHeight = diagramHeight > lineHeight ? diagramHeight : lineHeight;
					}
					else if(tagCode == TEXT_CODE_ALIGN)
					{
						 // Stores the width of the segment since the previous alignment tag.
						 // Example: if the line is 90 pixels so far and one earlier segment of 30
						 // pixels was stored, this segment gets 60.
						 int width = lastWordLength;
						 for(int k=0; k<curAlignWidthIndex; k++)
							 width -= lines[linesIndex, NUM_LINE_FIELDS + k];
						lines[linesIndex, NUM_LINE_FIELDS + curAlignWidthIndex] = width;
						curAlignWidthIndex++;
					}
					else if(tagCode == TEXT_CODE_FONT)
					{
						fontIndex = tagValue;
						lineHeight = uFonts[fontIndex].GetHeight() > lineHeight ? uFonts[fontIndex].GetHeight() : lineHeight;
					}

					// A tag alone makes the line count as having content, so a later break still
					// emits it.
					bNextLine = true;
				}
				else
				{
					// Word/Space
					if (iItemLength == LINE_TYPE_SPACE)
						lastWordIndex = uFonts[fontIndex].SubstringWidth(str, iWordLength, wordIndices[i, LINE_LENGTH]);

					// On a break, a line with content ends where the previous entry ended and the
					// next line starts after the break. An empty line is emitted with the ignore
					// flag set and the height of the first font, so Render leaves vertical space
					// but draws nothing.
					if (iItemLength == LINE_TYPE_WORD)
					{	// Newline breaking character encountered - break it onto it's own line.
						if (lastWordLength > 0 || bNextLine)
						{											// New Line (If current line has content or has a line height)
							if(!RestartLineRead(0, lastWordLength, lineHeight,
								wordIndices[i - 1, LINE_START] + wordIndices[i - 1, LINE_LENGTH], iWordLength + j2))
								return;
						}
						else
						{
							lines[linesIndex, LINE_START] = iWordLength;
							if(!RestartLineRead(1, 0, uFonts[0].GetHeight(), iWordLength + j2, iWordLength + j2))
								return;
						}

						bNextLine = false;
						lastWordLength = 0;
						lineHeight = uFonts[fontIndex].GetHeight();
					}
					else if ((!bSingleLine && lastWordLength + lastWordIndex >= nW - 2) || lastWordIndex >= nW - 2)
					{	// Need to use word "glueing" - break up word and draw what will fit on one line.
						// Adds characters one at a time and starts a new line whenever the next
						// character would pass nW - 2. The new line begins at that character, with
						// its width as the starting line width.
						for (j=0; j<j2; j++)
						{
							int charWidth = uFonts[fontIndex].SubstringWidth(str, iWordLength+j, 1);
							if (lastWordLength + charWidth > nW-2)
							{	// Line is going to be longer than screen.  Start new line.
								if(!RestartLineRead(0, lastWordLength, lineHeight, iWordLength+j, iWordLength+j))
									return;
								bNextLine = false;
								lastWordLength = charWidth;
								lineHeight = uFonts[fontIndex].GetHeight();
							}
							else
								lastWordLength += charWidth;
						}
					}
					else if (lastWordLength + uFonts[fontIndex].SubstringWidth(str, iWordLength, j2) < nW - 2)
						lastWordLength += lastWordIndex;						// word+space fits on same line => add length.
					else										// otherwise new Line.
					{
						// The run does not fit, so it moves to a new line. Example: with nW = 100,
						// a line width of 60 and a run of 40, 60 + 40 = 100 is not below 98, so a
						// line starting at this run begins with width 40.
						if(!RestartLineRead(0, lastWordLength, lineHeight, iWordLength, iWordLength))
							return;
						lastWordLength = uFonts[fontIndex].SubstringWidth(str, iWordLength, j2);
						bNextLine = false;
						lineHeight = uFonts[fontIndex].GetHeight();
					}
				}


				// After the last entry, the line in progress is closed, or a trailing break is
				// handled in the same way as inside the loop.
				if(i == wordsIndex-1)
				{
					if (iItemLength != LINE_TYPE_WORD)
						{						// New Line (If current line has content or has a line height)
							if(!RestartLineRead(0, lastWordLength, lineHeight,
								iWordLength + j2, iWordLength + j2))
								return;
						}
					else if (lastWordLength > 0 || bNextLine)
					{						// New Line (If current line has content or has a line height)
						if(!RestartLineRead(0, lastWordLength, lineHeight,
							wordIndices[i - 1, LINE_START] + wordIndices[i - 1, LINE_LENGTH], iWordLength + j2))
							return;
					}
					else
					{
						lines[linesIndex, LINE_START] = iWordLength;
						if(!RestartLineRead(1, 0, uFonts[0].GetHeight(), iWordLength + j2, iWordLength + j2))
							return;
					}
				}
			}
			// Marking the object ready last means Render ignores a partly built table.
			bInitialised = true;
		}
	
		// Tags are effectively inserted at a particular word.  The last word linked with a tag is it's location in the renderer.
		private bool AddWordAtIndexWithType(int wordIndex, int wordType)
		{
			// The word table doubles when full, and the existing rows are copied across.
			if (wordsIndex == curWordCapacity)
			{						// Increase size of wordIndices[] as needed
				curWordCapacity *= 2;
				int[,] tempWordIndices = new int[curWordCapacity, NUM_WORD_FIELDS];

				for (int i=0; i<wordsIndex; i++)
		        {
					for(int j=0; j<NUM_WORD_FIELDS; j++)
						tempWordIndices[i, j] = wordIndices[i, j];
				}

				wordIndices = tempWordIndices;
			}
			// Only the start and type are set here; SetCurrentWordLength fills the length later
			// and moves to the next row.
			wordIndices[wordsIndex, LINE_START] = wordIndex;
			wordIndices[wordsIndex, LINE_TYPE] = wordType;
			return true;
		}

		/// <summary>
		/// This writes to the row currently being filled, so it must run before that row's
		/// SetCurrentWordLength.
		/// </summary>
		private void SetCurrentTagWord(int tagCode, int tagValue)
		{
			wordIndices[wordsIndex, LINE_INDEX] = tagCode;
			wordIndices[wordsIndex, LINE_VALUE] = tagValue;
		}

		private void SetCurrentWordLength(int wordLength)
		{
			// This completes the current row and advances wordsIndex to the next one.
			wordIndices[wordsIndex++, LINE_LENGTH] = wordLength;
		}

		/// <summary>
		/// Closes the current line with its ignore flag, final alignment segment width, height and
		/// end offset, and adds its height to totalHeight. It then grows the table if needed and
		/// opens the next line at nextLineStartIndex. Returns false after reporting any exception.
		/// </summary>
		private bool RestartLineRead(int curLineIgnore, int curLineWidth, int curLineHeight, int curLineEndIndex, int nextLineStartIndex)
		{
			try
			{
				lines[linesIndex, LINE_IGNORE] = curLineIgnore;

				// The last segment's width is the line width minus the widths of the segments
				// already stored for this line.
				int width1 = curLineWidth;
				for(int i=0; i<curAlignWidthIndex; i++)
					width1 -= lines[linesIndex, NUM_LINE_FIELDS + i];
				lines[linesIndex, NUM_LINE_FIELDS + curAlignWidthIndex] = width1;

				lines[linesIndex, LINE_HEIGHT] = curLineHeight;
				totalHeight += curLineHeight;
				lines[linesIndex++, LINE_END] = curLineEndIndex;

				// This doubles the line rows once the next index would be out of range, so the
				// start offset of the next line can always be written.
				if (linesIndex == curLinesCapacity)
				{
					curLinesCapacity = curLinesCapacity << 1;
					int[,] tempLines = new int[curLinesCapacity, NUM_LINE_FIELDS + 4];

					for (int i=0; i<linesIndex; i++)
					{
						for(int j=0; j<NUM_LINE_FIELDS + 4; j++)
							tempLines[i, j] = lines[i, j];
					}

					lines = tempLines;
				}
				lines[linesIndex, LINE_START] = nextLineStartIndex;
				curAlignWidthIndex=0; 
				return true;
			}
			catch (Exception e)
			{
				ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
				Application.DoEvents();
				return false;
			}
		}
		
		/// <summary>
		/// This drops both tables and the fonts; Render does nothing until TInit runs again.
		/// </summary>
		public void Free()
		{
			wordIndices = null;
			lines = null;
			uFonts = null;
			bInitialised = false;
		}
		
		/**
		 * Main Render function for the GameText
		 * Displays the wrapped text on the screen with the selected fonts.
		 * @param g graphics to draw on
		 * @param xPos left most corner which this control should be displayed
		 * @param yPos top most corner which this control should be displayed
		 */
		public void Render(GameGraphics g, int xPos, int yPos)
		{
			// Draws the page that starts at line linePos. Tag state is replayed from the start of
			// the text so that colour, font and alignment match earlier pages. Up and down arrows
			// show when more text lies above or below. The method updates lastPageLength and
			// needDrawDownArrow for the paging methods.
			if (!bInitialised)
				return;

			// Formatting always restarts at the first font, white and left-aligned before the tags
			// are replayed.
			fontIndex = 0;
			curColor = 0xFFFFFF;
			uFonts[fontIndex].SetTextColor(Color.FromArgb(curColor));
			int tagPos = 0;
			curAlign = GlobalConstants.LEFT;

			nextTagIndex = 0;
			tagIndex = -1;
			bool tagExists = GetNextTag();

			// Applies every tag that lies before the first visible line without drawing it.
			while (tagExists && wordIndices[tagIndex, LINE_START] < lines[linePos, LINE_START])
			{
				SetTagValue();
				tagExists = GetNextTag();
			}

			if (linePos != 0)
			{	// Draw up arrow if not the beginning of the text
				DrawArrow(g, xPos + (nW >> 1), yPos + 1, ARROW_UP, arrowSize, nArrowColor);
			}

			// Figure out how many lines will fit onto renderer.
			int drawHeight;
			int startDrawHeight;
			// When the text is taller than nH, room is kept for two arrows. Example: nH = 100 and
			// arrowSize = 5 give 100 - 10 - 4 = 86 pixels of text, starting 7 pixels down.
			if (totalHeight <= nH)
			{	// Entire text will fit onto one page.
				drawHeight = totalHeight;
				startDrawHeight = yPos;
			}
			else
			{	// Need to use various pages.
				drawHeight = nH - (arrowSize << 1) - 4;
				startDrawHeight = yPos + arrowSize + 2;
			}

			int drawWidth = xPos + 1;

			// Lines are drawn while the next one fits fully in the remaining height.
			int height = lines[linePos, LINE_HEIGHT];
			int j=0;
			while(drawHeight >= height)
			{	// Draw lines.
				{
					
					int wordStart = lines[linePos+j, LINE_START];
					int wordEnd = lines[linePos+j, LINE_END];
				
					// This stops when the text ends before the page is full.
					if (linePos + j == linesIndex)
					{
						break;
					}
				    if (tagIndex > -1)
						tagPos = wordIndices[tagIndex, LINE_START];
				
					curAlignWidthIndex = 0;
				    // The first segment width positions the line. Example: centred with nW = 100
				    // and a segment of 40 pixels gives x = 50 - 20 = 30 before xPos is added.
				    if (curAlign == GlobalConstants.HCENTER)
					{
						drawWidth = nW / 2 - lines[linePos + j, NUM_LINE_FIELDS+curAlignWidthIndex] / 2;
					}
					else if (curAlign == GlobalConstants.RIGHT)
					{
						drawWidth = nW - 1 - lines[linePos + j, NUM_LINE_FIELDS+curAlignWidthIndex];
					}
				    else if (curAlign == GlobalConstants.LEFT)
					{
						drawWidth = 1;
					}
					drawWidth += xPos;

					// When a tag falls inside this line, the line is drawn piece by piece between
					// tags; otherwise the whole line is drawn in one call.
					if (tagExists && tagPos < wordEnd && tagPos >= wordStart)
					{
						int startIndex = wordStart;
						while (startIndex < wordEnd)
						{
							// Text from startIndex to the next tag, or to the line end, is drawn
							// and the pen advances by its width. When the tag sits at startIndex
							// it is applied and its characters are skipped instead.
							if (wordEnd > startIndex && tagPos < startIndex || tagPos > startIndex)
							{	// Actually need to draw something
								int endIndex = wordEnd;
								if (tagPos < wordEnd && tagPos > startIndex)
									endIndex = tagPos;

								uFonts[fontIndex].DrawSubstring(g, str, startIndex, endIndex - startIndex,  drawWidth, startDrawHeight, GlobalConstants.TOP | GlobalConstants.LEFT, false);
								drawWidth += uFonts[fontIndex].SubstringWidth(str, startIndex, endIndex - startIndex);
								startIndex = endIndex;
							}
							else		// Hit a tag - set the value and get the next tag.
							{
								SetTagValue();

								if(wordIndices[tagIndex, LINE_INDEX] == TEXT_CODE_DIAGRAM)
								{

									drawWidth += diagramWidth;
								}
								else if(wordIndices[tagIndex, LINE_INDEX] == TEXT_CODE_ALIGN)
								{
									if (curAlign == GlobalConstants.HCENTER)
									{
										drawWidth = nW / 2 - lines[linePos + j, NUM_LINE_FIELDS+curAlignWidthIndex] / 2;
									}
									else if (curAlign == GlobalConstants.RIGHT)
									{
										drawWidth = nW - 1 - lines[linePos + j, NUM_LINE_FIELDS+curAlignWidthIndex];
									}
									else if (curAlign == GlobalConstants.LEFT)
									{
										drawWidth = 1;
									}
									drawWidth += xPos;
								}

								// This skips the tag's own characters, for example 4 for "<ac>".
								startIndex = tagPos + wordIndices[tagIndex, LINE_LENGTH];

								tagExists = GetNextTag();
								tagPos = wordIndices[tagIndex, LINE_START];
							}
						}
					}
					else if (lines[linePos+j, LINE_IGNORE] == 0)
					{	// Draw to the screen
						uFonts[fontIndex].DrawSubstring(g, str, wordStart, wordEnd-wordStart,
							drawWidth, startDrawHeight,
							GlobalConstants.TOP | GlobalConstants.LEFT, false);
					}
				}
				// This moves down by the drawn line's height and reads the height of the following
				// line for the loop test.
				drawHeight -= height;
				startDrawHeight += height;
				if (linePos + j + 1 < linesIndex)
					height = lines[linePos + j + 1, LINE_HEIGHT];
				j++;
			}

			// The count of lines shown is what PageUp and PageDown step by.
			lastPageLength = j;

			if (linePos + j == linesIndex)
				needDrawDownArrow = false;
			else
				needDrawDownArrow = true;

			if (needDrawDownArrow)
			{
				DrawArrow(g, xPos + (nW >> 1), yPos + nH - ((arrowSize << 1) + 2) + arrowSize, ARROW_DOWN, arrowSize, nArrowColor);
			}

			bRedraw = false;
		}

		/// <summary>
		/// Applies the tag at tagIndex to the drawing state; a font or colour change re-applies
		/// curColor to the active font.
		/// </summary>
		private void SetTagValue()
		{
			int tagCode = wordIndices[tagIndex, LINE_INDEX];
			int tagValue = wordIndices[tagIndex, LINE_VALUE];

			if(tagCode == TEXT_CODE_ALIGN)
			{
				curAlign = tagValue;
				// This advances to the next stored segment width for this line.
				curAlignWidthIndex++;
			}
			else if(tagCode == TEXT_CODE_COLOR)
			{
				curColor = tagValue;
				uFonts[fontIndex].SetTextColor(Color.FromArgb(curColor));
			}
			else if(tagCode == TEXT_CODE_FONT)
			{
				fontIndex = tagValue;
				uFonts[fontIndex].SetTextColor(Color.FromArgb(curColor));
			}
			else if(tagCode == TEXT_CODE_DIAGRAM)
			{
				diagramIndex = tagValue;
			}
		}

		// Gets the next tag in the line.
		private bool GetNextTag()
		{
			try
			{
				// Returns the next tag at or after nextTagIndex and updates tagIndex; returns
				// false when no tag remains.
				if (tagIndex >= wordsIndex)
					return false;

				for (int i=nextTagIndex; i<wordsIndex; i++)
				{
					if (wordIndices[i, LINE_TYPE] == LINE_TYPE_TAG)
					{
						tagIndex = i;
						nextTagIndex = tagIndex + 1;
						return true;
					}
				}
				return false;
			}
			catch (Exception e)
			{
				ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
				Application.DoEvents();
				return false;
			}
		}

		/**
		 * Draws an arrow on the given point of the display
		 * @param x x point
		 * @param y y point
		 * @param direction direction the arrow points to
		 * @param arrowSize total size of the arrow
		 * @param nArrowColor color of the Arrow
		 */
		public void DrawArrow(GameGraphics g, int x, int y, int direction, int arrowSize, Color nArrowColor)
		{
			// Fills the arrow as horizontal lines (vertical lines for left and right) that shrink
			// by one pixel per step from 2 * arrowSize to a point. Left and right arrows use half
			// the size and are shifted sideways by the full size.
			g.SetColor(nArrowColor);
			if (direction == ARROW_DOWN)
			{
				y -= arrowSize;
			}
			else if (direction == ARROW_LEFT)
			{
				x -= arrowSize;
				arrowSize = arrowSize >> 1;
			}
			else if (direction == ARROW_RIGHT)
			{
				x += arrowSize;
				arrowSize = arrowSize >> 1;
			}


			// Down arrows start at their widest row and narrow going down; up arrows start at
			// their widest row at the bottom and narrow going up.
			for (int i=0; i<=arrowSize; i++)					
			{
				if (direction == ARROW_DOWN)	// DOWN
					g.DrawLine(x - arrowSize+i, y + arrowSize + i, x + arrowSize - i, y + arrowSize + i);
				else if (direction == ARROW_UP)	// UP
					g.DrawLine(x - arrowSize+i, y + arrowSize-i, x + arrowSize - i, y + arrowSize-i);
				else if (direction == ARROW_LEFT)	// LEFT
					g.DrawLine(x + i, y + (arrowSize >> 1) + i, x + i, y + (arrowSize >> 1) - i);
				else if (direction == ARROW_RIGHT)	// RIGHT
					g.DrawLine(x - i, y + (arrowSize >> 1) + i, x - i, y + (arrowSize >> 1) - i);
			}
		}

		/// <summary>
		/// This moves back one page less one line, so one line stays visible. Example: with 6 lines
		/// shown, linePos 10 becomes 5, with a floor of 0.
		/// </summary>
		public void PageUp()
		{
			linePos -= lastPageLength - 1;
			if (linePos < 0)
				linePos = 0;
			bRedraw = true;
		}

		public void PageDown()
		{
			// This moves forward by the page length less one, then clamps so the last page is
			// full. Example: with 20 lines and 6 shown, linePos cannot go past 14.
			linePos += lastPageLength - 1;
			if (linePos +lastPageLength >= linesIndex)
				linePos = linesIndex - lastPageLength;
			bRedraw = true;
		}

		public void ScrollUp()
		{
			// Rate-limited against the time stamped by RunState, so holding the key moves at most
			// one line every 200 ms.
			if (nNextTextScrollTime <= nStartFrameTime)
			{
				if (linePos > 0)
					linePos--;
				bRedraw = true;

				nNextTextScrollTime = nStartFrameTime + MENU_SCROLL_DELAY;
			}
		}

		public void ScrollDown()
		{
			if (nNextTextScrollTime <= nStartFrameTime)
			{
				if (needDrawDownArrow)
					linePos++;
				bRedraw = true;

				nNextTextScrollTime = nStartFrameTime + MENU_SCROLL_DELAY;
			}
		}


		/// <summary>
		/// These are the same as ScrollUp and ScrollDown without the time limit.
		/// </summary>
		public void LineUp()
		{
				if (linePos > 0)
					linePos--;
				bRedraw = true;
		}

		public void LineDown()
		{
				if (needDrawDownArrow)
					linePos++;
				bRedraw = true;
		}


		/**
		 * SOFT KEY FUNCTIONS
		 */
		public void SetSoftkeyCommand(int softKey, string label)
		{
			// The slot is chosen by the label, not by softKey: cancel-type labels always go to
			// slot 1 and accept-type labels to slot 0. An existing label at softKey is blanked
			// first. Any other label only causes that blanking.
			if(label != null) {
				if(drawSoftKeys[softKey] != null) 
					drawSoftKeys[softKey] = string.Empty;
				// Interning lets the switch compare against the constant labels.
				switch(string.Intern(label)) {
					case "Back":
					case "Cancel":
					case "Exit":
					case "Help":
					case "Stop":{
						bRedrawSoftKeys = true;
						drawSoftKeys[1] = label;
						break;
					}
					case "Pause":
					case "Ok":
					case "Select":{
						bRedrawSoftKeys = true;
						drawSoftKeys[0] = label;
						break;
					}
				}
			}
		}

		/**
		 * Initialise soft key font
		 */

		public void InitSoftKeyFont()
		{
			softKeyFont = new GameFont();
			softKeyFont.LoadFontData("", 13, FontStyle.Bold);
			softKeyFont.SetTextColor(Color.White);
		}

		/// <summary>
		/// Moves the selection with wrap-around. Example: with 2 items, going up from item 0
		/// selects item 1. D2 also moves up and D8 moves down. The menu redraw is only queued.
		/// </summary>
		public void U_UpdateMenuControl(int upKey, int downKey)
		{
			if (ProcessKey(upKey) || ProcessKey((int)Keys.D2))
			{
				nOldMenuItem = nCurrentMenuItem;
				if (nCurrentMenuItem > 0)
					nCurrentMenuItem--;
				else
					nCurrentMenuItem = nCurrentMenuLength - 1;
				bQueueRedrawMenu = true;
			}
			else if (ProcessKey(downKey) || ProcessKey((int)Keys.D8))
			{
				nOldMenuItem = nCurrentMenuItem;
				if (nCurrentMenuItem < nCurrentMenuLength - 1)
					nCurrentMenuItem++;
				else
					nCurrentMenuItem = 0;
				bQueueRedrawMenu = true;
			}
		}

		/**
		 * CLIP RELATED FUNCTIONS
		 */
		public static int GetClipX()
		{
			// These read the clip rectangle at the current clip index.
			return nClipStack[nCurClip, 0];
		}
		public static int GetClipY()
		{
			return nClipStack[nCurClip, 1];
		}
		public static int GetClipWidth()
		{
			return nClipStack[nCurClip, 2];
		}
		public static int GetClipHeight()
		{
			return nClipStack[nCurClip, 3];
		}

		/// <summary>
		/// The canvas is the primary screen less one soft-key font line. The dialog box is capped
		/// at 340 by 240 and centred, so a 480-pixel-wide canvas with a 340-pixel box gives nDBOrgX
		/// = 70.
		/// </summary>
		public void InitRendererMetrics()
		{
			nCanvasWidth = GetWidth();
			if (softKeyFont != null)
				nCanvasHeight = GetHeight() - softKeyFont.GetHeight();
			else
				nCanvasHeight = GetHeight();

			nDBWidth = Math.Min(GlobalConstants.SCREEN_WIDTH, DB_MAX_WIDTH);
			nDBHeight = Math.Min(GlobalConstants.SCREEN_HEIGHT, DB_MAX_HEIGHT);
			nDBOrgX = (nCanvasWidth - nDBWidth) >> 1;
			nDBOrgY = (nCanvasHeight - nDBHeight) >> 1;

			bQueueRedrawAll = true;

		}

		/// <summary>
		/// If bFrameBlocked is set, this call only clears it and otherwise changes nothing.
		/// ShowNotify follows the same one-shot pattern.
		/// </summary>
		public void HideNotify()
		{
			if (!bFrameBlocked)
				bHideNotifySignalled = true;
			bFrameBlocked = false;
		}

		public void ShowNotify()
		{
			if (!bFrameBlocked)
			{
				bIsWaiting = false;
				bRedrawSoftKeys = true;

				bHideNotifySignalled = false;
			}

			bFrameBlocked = false;
		}

		public void AddKeyToCheatCodeSequence(int keyCode)
		{
			if (bHasCheatCodeTimedOut == true)
				return;

			// The key is compared with the next expected entry of CHEATCODE. A match advances the
			// index, and a match on the last entry toggles cheat mode, requests a screen flash and
			// restarts. A mismatch restarts the sequence at the first entry.
			String keyValue = GetKeyValue(keyCode);

			//Check if our key matches the key in the cheat code sequence
			if (GlobalConstants.CHEATCODE[cheatCodeIndex].Equals(keyValue))
			{
				// Check if the player has reached the end of cheat code
				if (cheatCodeIndex == GlobalConstants.CHEATCODE.Length - 1)
				{
					// Toggle Cheat Mode
					bCheatModeActive = !bCheatModeActive;

					// Flash the screen to indicte a cheat has been used.
					bFlashScreen = true;

					// Reset our index'
					cheatCodeIndex = 0;
				}
				else
				{
					cheatCodeIndex++;
				}
			} 
			else
			{
				cheatCodeIndex = 0;
			}
		}
		/// <summary>
		/// Digit keys map to their digit and F8 maps to "*"; any other key gives an empty string.
		/// </summary>
		private String GetKeyValue(int keyCode)
		{
			switch (keyCode)
			{
				case (int) Keys.D0:
					return "0";
				case (int) Keys.D1:
					return "1";
				case (int) Keys.D2:
					return "2";
				case (int) Keys.D3:
					return "3";
				case (int) Keys.D4:
					return "4";
				case (int) Keys.D5:
					return "5";
				case (int) Keys.D6:
					return "6";
				case (int) Keys.D7:
					return "7";
				case (int) Keys.D8:
					return "8";
				case (int) Keys.D9:
					return "9";
				case (int) Keys.F8:
					return "*";
			}
			return string.Empty;
		}

		/// <summary>
		/// This uses the full primary screen, not the canvas left after the soft-key line.
		/// </summary>
		public int GetHeight()
		{
			return Screen.PrimaryScreen.Bounds.Height;
		}

		public int GetWidth()
		{
			return Screen.PrimaryScreen.Bounds.Width;
		}

		/// <summary>
		/// This turns LED 1 on and starts vibration; VibrateOff reverses both.
		/// </summary>
		public static void VibrateOn()
		{
			OpenNETCF.Notification.Led led = new OpenNETCF.Notification.Led();
			led.SetLedStatus(1, OpenNETCF.Notification.Led.LedState.On);
			OpenNETCF.Notification.Vibration.Play();
		}

		public static void VibrateOff()
		{
			OpenNETCF.Notification.Led led = new OpenNETCF.Notification.Led();
			led.SetLedStatus(1, OpenNETCF.Notification.Led.LedState.Off);
			OpenNETCF.Notification.Vibration.Stop();
		}

		/// <summary>
		/// Draws the confirm screen. The prompt and a blank line are drawn only on a full redraw,
		/// while the option line is repainted when the menu changes. It returns true only for this
		/// state.
		/// </summary>
		public bool PaintState(GameGraphics sG)
		{
			bool bPaint = false;
			int point_y, point_yb;
			switch (nCurrentState)
			{
				case STATE_CONFIRMMENU:

					// This centres a block of three font lines vertically, relative to the dialog
					// origin. Example: a canvas 300 high with 10-pixel text gives 135 - nDBOrgY,
					// and the option line sits 20 pixels lower.
					point_y = (nCanvasHeight - gfConfirmFont.GetHeight() * 3)/2 - nDBOrgY;
					point_yb = point_y + gfConfirmFont.GetHeight()*2;

					if (bRedrawAll)
					{
						sG.SetColor(Color.Black);
						sG.FillRect(0, 0, nCanvasWidth, nCanvasHeight);

						gfConfirmFont.DrawString(sG, GlobalConstants.CONFIRMSTRINGS, nDBWidth/2, point_y, GlobalConstants.TOP | GlobalConstants.HCENTER, false);
					}
					
					if (bRedrawMenu ||  bRedrawAll)
					{
						// The option line is cleared and redrawn as "< Yes >" for item 0 and "< No
						// >" for item 1, using the label table.
						sb = sb.Remove(0, sb.Length);
						if (nCurrentMenuItem == 0)
							sb.Append("< ").Append(GlobalConstants.SOFTKEYLABELS[ SOFTKEY_YES ]).Append(" >");
						else
							sb.Append("< ").Append(GlobalConstants.SOFTKEYLABELS[ SOFTKEY_NO ]).Append(" >");
						sG.SetColor(Color.Black);
						sG.FillRect(0, point_yb, nCanvasWidth, gfConfirmFont.GetHeight());
						gfConfirmFont.DrawString(sG, sb.ToString(), nCanvasWidth/2 - nDBOrgX, point_yb, GlobalConstants.TOP | GlobalConstants.HCENTER, false);
					}

					bPaint = true;
				break;
			}
			return bPaint;
		}

		/// <summary>
		/// If the first argument is MENU_ALL, the two arguments are swapped. The labels are swapped
		/// again when SOFTKEYPOSITION puts the first one on the right, and each label is then
		/// placed by SetSoftkeyCommand.
		/// </summary>
		public void SetMenu(int s1, int s2)
		{
			if(s1 == (int)MenuStates.MENU_ALL)
			{
				int temp = s2;
				s2 = s1;
				s1 = temp;
			}

			if(GlobalConstants.SOFTKEYPOSITION[s1] == 1)
			{
				int temp = s1;
				s1 = s2;
				s2 = temp;
			}

			SetSoftkeyCommand(0, GlobalConstants.SOFTKEYLABELS[s1]);
			SetSoftkeyCommand(1, GlobalConstants.SOFTKEYLABELS[s2]);
		}

		public void SetMenu(string s1, string s2)
		{
			SetSoftkeyCommand(0, s1);
			SetSoftkeyCommand(1, s2);
		}

		/// <summary>
		/// Acts on the cached soft-key label for the current state and clears it once it has been
		/// handled. It also returns true when nothing was cached. It always resets
		/// lastProcessedKey.
		/// </summary>
		public bool HandleSoftKeyCommand()
		{
			bool bHasHandleSoftKey = false;
		  
			if (szCacheCommand != null)
			{
				String szCommand = szCacheCommand;
				switch (nCurrentState)
				{
					case STATE_CONFIRMMENU:
					{
						if (szCommand.Equals(GlobalConstants.SOFTKEYLABELS[ SOFTKEY_LEFT]))
							ActivateConfirmMenu();
						bHasHandleSoftKey = true;
						break;
					}
				}

				if (bHasHandleSoftKey)
					szCacheCommand = null;
			}
			else
				bHasHandleSoftKey = true;

			// This clears the record of the last consumed key at the end of each call.
			lastProcessedKey = -1;

			return bHasHandleSoftKey;
		}
		

	}//end class
}//end namespace
