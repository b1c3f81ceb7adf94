/*
 * Runs the whole game as a numbered state machine on top of StateEngine. Either a background
 * thread (Run) or a 50 ms WinForms timer (gameTimer_Tick) repeats one cycle: handle a soft-key
 * command, switch state when nNextState is set (TerminateState with the old state, then InitState
 * with the new one), run the state in RunState, draw it in PaintState, then sync the frame time.
 * The states run from logo and settings loading (1–5), through splash and menus (6–14), image
 * loading and countdown (15–21), play (22) and result notices (23–28), to the results screen (29)
 * and credits (30). Difficulty, song, background, volume, a 0/1 flag and per-song high scores sit
 * in the resData byte buffer, which FileManager reads and writes. Requests to redraw go through
 * bQueueRedrawAll and bQueueRedrawMenu, which PaintState latches at the start of every frame.
 */
namespace DDR
{
    // Imports
	using System;
	using System.Drawing;
	using System.Threading;
	using System.Windows.Forms;

    public partial class GameEngine : StateEngine
    {
        // Owner form and invoker
        public static DDR theDDR;
        /// <summary>
        /// Run sends its screen refresh and its exit call through this invoker instead of calling
        /// theDDR directly; the timer path calls the form directly.
        /// </summary>
        public ControlInvoker invoker;

        // Game loop thread and timer
        private ThreadStart runGame;
        /// <summary>
        /// Set only by StartGame; the thread executes Run until bIsRunning turns false.
        /// </summary>
        private Thread gameThread;
        /// <summary>
        /// Set only by StartGameTimer, as the alternative to the thread-driven loop.
        /// </summary>
        public System.Windows.Forms.Timer gameTimer;

        // Confirmation dialog variables
        public int nConfirmState;
        /// <summary>
        /// Either 0 or 1. The up/down keys in RunState toggle it, and DrawConfirmDialog highlights
        /// the matching one of its two lines.
        /// </summary>
        public int nDialogSelectionIndex;
        /// <summary>
        /// While true, the splash and menu states send keys to the dialog instead of the menu, and
        /// InitState for states 6, 8 and 14 opens the dialog again instead of only setting the
        /// menu.
        /// </summary>
        public bool bIsDialogActive;

        // Menu layout variables
        private bool bScrollMenu;
        public int nMenuDX;
        public int nMenuDY;
        public int nMenuWidth;
        public int nMenuHeight;
        /// <summary>
        /// Vertical step from one menu item to the next. SetMenuParams picks it per menu type: the
        /// box height plus 3, three font heights, or one font height.
        /// </summary>
        public int nMenuScrollDistance;
        /// <summary>
        /// Height available for items. SetMenuParams takes 20 off it when the menu scrolls, to
        /// leave room for the arrows.
        /// </summary>
        public int nMenuWindowArea;
        /// <summary>
        /// Height all items would need together, minus the trailing gap after the last item.
        /// </summary>
        public int nMenuAbsoluteArea;
        public int nMenuType;
        /// <summary>
        /// Index in nMenu of the first visible item.
        /// </summary>
        public int nMenuScrollStartIndex;
        /// <summary>
        /// Offset of the last visible item from nMenuScrollStartIndex, so the number of visible
        /// items is this value plus one.
        /// </summary>
        public int nMenuScrollLength;
        /// <summary>
        /// Recorded by DrawMenu for the most recently drawn bottom-box item: its left x and its
        /// width.
        /// </summary>
        public int nStartx;
        public int nWidthMenuItem;
        /// <summary>
        /// First item y and the y just past the last item, recorded on each DrawMenu call.
        /// </summary>
        public int nSStartY;
        public int nSEndY;
        /// <summary>
        /// Top-left of the first dialog option, recorded by DrawConfirmDialog.
        /// </summary>
        public int nStartXConfirmation;
        public int nStartYConfirmation;
        /// <summary>
        /// Guards the credits start position. Re-entering state 30 keeps nCreditsScrollY until
        /// state 29 clears this flag just before switching to the credits.
        /// </summary>
        private bool bCreditsInitialised;
        /// <summary>
        /// Entry time of the timed states (19–21, 23–25, and the end of 28). CheckTime measures
        /// elapsed time from it, and the transition painters in states 19 and 23 use it as their
        /// animation origin.
        /// </summary>
        private long nCurrentTime;

        // Step data and timing variables
        private int asiRawDataPtr;
        /// <summary>
        /// Derived in StartMusic from delayTime and nPopnSpeed.
        /// </summary>
        private int asiSpd;
        /// <summary>
        /// Delay in milliseconds read from the step file: (byte 31 × 256 + byte 32) × 10. For
        /// example, bytes 1 and 44 give (256 + 44) × 10 = 3000.
        /// </summary>
        private int delayTime;
        private int deleteTime;
        private int nPopnSpeed;
        /// <summary>
        /// Clock value that song time counts from. StartMusic sets it after starting playback, and
        /// RunState moves it to the sound player's reported start time when one is available.
        /// </summary>
        private long startTime;
        /// <summary>
        /// Elapsed song time in ms, with nPopn_adjustTime subtracted. Play state 22 recomputes it
        /// every frame, and FindArrow compares step times against it.
        /// </summary>
        private int currentTime;
        /// <summary>
        /// In state 22, this value plus delayTime is compared against the clock to detect the end
        /// of the song.
        /// </summary>
        private long endTime;
        /// <summary>
        /// Number of step records that apply to the chosen level, counted by StartMusic's scan of
        /// the step data.
        /// </summary>
        private int asiCount;
        private int currentIndex;
        /// <summary>
        /// Difficulty picked in the game menu. It is the item index (0–2) of entries 68, 69 and 70,
        /// so it sets the starting gauge and which step records count.
        /// </summary>
        private int gameLevel;
        /// <summary>
        /// Set to true when the music starts. Once it is false, state 22 uses endTime to decide
        /// when the song has finished.
        /// </summary>
        private bool stepFlg;

        // Replay variables
        public bool bIsReplayingGame;
        /// <summary>
        /// -1 means nothing has been recorded. RecordedPlayIn increments it for each stored
        /// judgement.
        /// </summary>
        private int nCurRecordedEntry;
        private int nCurPlaybackEntry;
        private bool bIsChecked;
        /// <summary>
        /// Total number of entries to replay. DrawRestartGame shows how many remain by subtracting
        /// nCurPlaybackEntry.
        /// </summary>
        private int nFinishedPlaybackEntry;

        // Images
        private Bitmap bmpGameDownloadImage;
        /// <summary>
        /// Loaded on entry to state 1 for the logo screen and released on entry to state 2.
        /// </summary>
        private Bitmap bmpLogoImage;
        /// <summary>
        /// Entry time of state 1, used for its 1.5 s logo wait. It is a separate field from
        /// nCurrentTime.
        /// </summary>
        private long ncurrentTime;

        // Music and scroll text variables
        private int nMusicNameLen;
        /// <summary>
        /// Stored best score for the selected song, unpacked by LoadMusic from four big-endian
        /// bytes in resData.
        /// </summary>
        private int nMusicHighScore;
        /// <summary>
        /// Horizontal offset of the song title scrolling across the bottom of the game menu (state
        /// 9).
        /// </summary>
        private int nScrollDrawCounter;
        private int nScrollDY;

        // Game play variables
        private int nIdx;
        private int nStartY;
        private int nTmpTime;
        private int nDiffTime;
        private int nTargetArrow;
        private int nMinTime;
        private int nCurNagaoshi;
        private int nPop_resultChgFlg;
        private int nPop_resultChgFlg2;
        private int nPopn_cbCnt;
        private int nPopn_cbCntMax;
        private bool bPopn_cbChg;
        /// <summary>
        /// Running score. Popn_Add_Point caps it at 999999999, so it always fits the nine digits
        /// drawn on the results screen.
        /// </summary>
        private int ddr_point;
        /// <summary>
        /// Rank from 0 (best) to 6, set by CheckResult. The results screen draws image slot 22 +
        /// rank.
        /// </summary>
        private int ddr_scoreDispRank;
        /// <summary>
        /// Countdown for redrawing the score. Popn_Add_Point adds 15, each play frame subtracts
        /// one, and DrawScore repaints only while it is above zero.
        /// </summary>
        private int nPopn_ptChg;
        private int nPopn_pttm;
        private int nPopn_compFlag;
        private int nPowerGauge;
        private bool bPopn_mtChg;
        private int nPopn_chrCounter;
        private int nPopn_chrCounter2;
        private int tmpTime;
        private int diffTime;
        private int targetArrow;
        private int minTime;
        /// <summary>
        /// -1 before a result exists, 0 when the gauge ran out, 1 when the song ended, 3 when a
        /// finished song earned rank 0–2 outside cheat mode.
        /// </summary>
        private int nPopn_gameResult;
        private bool bTaskInit;
        private int nPopn_taskCounter;
        /// <summary>
        /// Choice on the results screen: true means retry (state 15), false means the top menu
        /// (state 4).
        /// </summary>
        private bool bRetrySelected;
        /// <summary>
        /// Frame counter that stands still in pause state 7. The results animations are timed by
        /// it, and it wraps to 0 once it passes 1000000.
        /// </summary>
        private int nFrameCount;
        /// <summary>
        /// Request flag. While the settings flag is 1, RunState turns vibration on, clears this
        /// flag and marks bIsVibrating.
        /// </summary>
        private bool bPopn_vibratorOn;
        private bool bIsVibrating;
        private int nPopn_vibratorTimer;
        /// <summary>
        /// Vibration stops once the clock is more than 70 ms past this value.
        /// </summary>
        private long nPopn_vibratorOnTime;
        private long nTransitionStartTime;
        private int nTransitionState;
        private long nWaitTime;
        /// <summary>
        /// Next free row of nDrawCache. CacheArea stops recording once it reaches 30.
        /// </summary>
        private int nDrawCachePosition;
        /// <summary>
        /// Upper and lower y limits for drawing arrows. State 22 reads them from ARROWAREA using
        /// the difficulty setting stored in resData.
        /// </summary>
        private int nArrowDrawAreaUP;
        private int nArrowDrawAreaDOWN;
        private int nScrollDir;
        private bool bIsScrolling;

        // Results and credits layout variables
        private int nCurResultsScreen;
        private int nResultBoxXPos;
        private int nMaxComboXPos;
        private int nResultBaseDY;
        /// <summary>
        /// y of the first credit line. The credits painter moves it up one pixel per frame.
        /// </summary>
        private int nCreditsScrollY;
        /// <summary>
        /// Set by the credits painter once the last line has scrolled above the picture, or by the
        /// back soft key. State 30 then returns to state 4.
        /// </summary>
        private bool bIsExitTime;
        private int nMaxTitleBoxWidth;
        private int nMaxTitleBoxHeight;
        private int nMaxDifficultyBoxWidth;
        private int nMaxDifficultyBoxHeight;
        private int nMaxResultBoxWidth;
        private int nMaxResultBoxHeight;
        /// <summary>
        /// Subtracted from the elapsed song time in state 22; reset to 0 on entry to state 0.
        /// </summary>
        private int nPopn_adjustTime;
        /// <summary>
        /// True from state 0 until the splash screen is entered. While it is true, the loading
        /// screens show the title text, state 5 leads to the splash rather than the main menu, and
        /// state 4 keeps the progress scale set in state 1.
        /// </summary>
        private bool bIsInitialising;
        private int nCurBitmapW;
        private int nCurBitmapH;
        private int nAsiRawDataPtr;
        /// <summary>
        /// Upper-case form of string 27, drawn as the score label on the results screen.
        /// </summary>
        private string szScoreUpper;

        // Specific music variables
        public int maxTitleBoxWidth;
        /// <summary>
        /// Bitmap font height plus 8, set in state 0; used as the height of each title box.
        /// </summary>
        public int maxTitleBoxHeight;
        private int nCurMusicIndex;
        /// <summary>
        /// Number of progress units that fill the loading bar; UpdateProgress counts toward it.
        /// </summary>
        private int nProgressScale;
        private int nCurProgress;
        /// <summary>
        /// Next entry to load from the current image list during the loading states.
        /// </summary>
        private int nCurImgIndex;
        /// <summary>
        /// Offsets that centre the nDbWidth × nDbHeight play box in the canvas; StartBufferWrite
        /// applies them as a translation.
        /// </summary>
        public int nDbOffX;
        public int nDbOffY;
        /// <summary>
        /// Play box size, at most 240 × 320 in portrait and 320 × 240 in landscape.
        /// </summary>
        public int nDbWidth;
        public int nDbHeight;
        private string scoreUpper;

        // Game background buffer
        public Image gameBackground;
        private GameGraphics bg;
        private Graphics tempG;

        // Set to true when parts image downloaded, false when they are not
        private bool updateFlag = false;

        // Menu item widths
        /** <summary>size of menu item array</summary> */
        public int[] nMenuItemWidths = new int[6];

        /** <summary>filled = true, array not filled = false</summary> */
        public bool bArrayFilled = false;

        /** <summary>left arrow dimensions</summary> */
        public int[] nLArrowDimension = new int[6];

        /** <summary>right arrow dimensions</summary> */
        public int[] nRArrowDimension = new int[6];

        /** <summary>holds widths separately for confirmation</summary> */
        public int[] nWidthConfirmation = new int[2];

        // Settings Buffer
        private byte[] resData = new byte[54];

        // Background name
        private string[] szBackgroundNames = new string[3];

        // Asset variables
        private BitmapFont TINY_FONT = new BitmapFont();
        private BitmapFont BOLD_FONT = new BitmapFont();
        private BitmapFont LARGE_FONT = new BitmapFont();
        public BitmapFont bitmapFont = new BitmapFont();

        // Asi variables
        private byte[] asiRawData = new byte[1024];

        // Data buffers
        private int[] nRecordedPlay = new int[200];
        private int[] ddr_resultBuffer = new int[2];
        /// <summary>
        /// Status triples for 4 lanes. InitialiseGameStart sets column 2 to 1. Popn_Add_Point
        /// doubles the combo factor when the bitwise AND of the four column-2 values is 0, which
        /// for 0/1 values means any lane is 0.
        /// </summary>
        private int[,] ddr_nagaoshiStatus = new int[4, 3];
        /// <summary>
        /// Seven judgement counters. The first five form CheckResult's total, and the results
        /// screen shows all seven next to labels 20–26.
        /// </summary>
        private int[] nPopn_rsCou = new int[7];
        /// <summary>
        /// [0] is the gauge width 0–48, [1] the gauge level 0–24, [2] the partial steps toward the
        /// next level (4 steps make one level).
        /// </summary>
        private int[] nPopn_mtVal = new int[3];

        /** <summary>parts image</summary> */
        private Bitmap[] nPopn_imParts = new Bitmap[33];

        // Step data buffer
        private int[,] asi = new int[200, 10];

        // Draw caching variables
        /** <summary>draw caching place</summary> */
        private int[,] nDrawCache = new int[30, 4];

        /** contains bitmap sizes for cached strings */
        private int[] nBitmapSizes = new int[2];

        // Sound state lists
        private string[] szSoundList = new string[13];
        private byte[] soundEncodingList = new byte[13];

        // List of asi file names
        private string[] asiList = new string[11];

        // Title string builder
        private System.Text.StringBuilder musicName = new System.Text.StringBuilder();

        // Temporary buffer
        private System.Text.StringBuilder tempBuffer = new System.Text.StringBuilder();

        // Background and activation variables for menus
        public GameGraphics backImage = null;
        public bool bDrawNagaoshi = false;
        /// <summary>
        /// reg holds the form graphics' clip at game start. regclip is the same area cut to the
        /// arrow height. Both are disposed by ClearGameVariables and Cleanup.
        /// </summary>
        public Region reg = null;
        public Region regclip = null;

        // Time of the current loop pass
        private long now = 0L;

        // Paused state signaller
        public bool bPaused = false;

        // Results background tile
        private Bitmap back = new Bitmap(GlobalConstants.APP_PATH + "/res/back.png");

        // Constructor
        public GameEngine() { }

        /// <summary>
        /// Links the engine to its form, fills the background names and the 11 step-file and sound
        /// names, adds two effect sounds, and then computes the layout metrics.
        /// </summary>
        public GameEngine(DDR ddr)
        {
            nScrollDir = 2;
            theDDR = ddr;
            invoker = new ControlInvoker(ddr);
            szBackgroundNames[0] = "breakdown";
            szBackgroundNames[1] = "candy";
            szBackgroundNames[2] = "ddr";
            int i = 0;
            for (; i < 11; i++)
            {
                asiList[i] = GlobalConstants.ASIFILEREFS[i];
                szSoundList[i] = GlobalConstants.SOUNDFILEREFS[i];
                soundEncodingList[i] = 0x00;
            }
            // After the loop i is 11. Entries 11 and 12 receive the two effect files, with the i++
            // inside each index moving between them, so both arrays end up with exactly 13
            // entries.
            soundEncodingList[i] = 0x00;
            szSoundList[i++] = "se_1.mp3";
            soundEncodingList[i] = 0x00;
            szSoundList[i++] = "se_2.mp3";
            // Runs last because the play box offsets depend on the canvas size and on softKeyFont.
            InitRendererMetrics();
        }

        /**
         * <summary>
         * GameEngine.StartGame()
         * This method creates an individual thread for the Run() method.</summary>
         */
        public void StartGame()
        {
            // Run loops on this new thread until bIsRunning is false, then asks the form to exit.
            runGame = new ThreadStart(Run);
            gameThread = new Thread(runGame);
            gameThread.Start();
        }

        /**
         * <summary>
         * GameEngine.StartGameTimer()
         * Alternate to Run()</summary>
         */
        public void StartGameTimer()
        {
            // Ticks every 50 ms; each tick performs one pass of the same cycle Run repeats, and
            // also handles the first-time initialisation.
            gameTimer = new System.Windows.Forms.Timer();
            gameTimer.Tick += new EventHandler(gameTimer_Tick);
            gameTimer.Interval = 50;
            gameTimer.Enabled = true;
        }


        private void gameTimer_Tick(Object sender, EventArgs e)
        {
            gameTimer.Enabled = false;

            // State initialiser
            if (bIsInitialised == false)
            {
                FileManager.LoadLang(0);
                ChangeState(0, true);

                long timeNow = CurrentTimeMillis();
                // bHasCheatCodeTimedOut is set when the clock reads at or before a fixed
                // millisecond value, or more than a fixed span after it.
                if (timeNow <= 1174491705000L || (timeNow - 1174491705000L) > 5184000000L)
                {
                    bHasCheatCodeTimedOut = true;
                }

                // Both frame times start equal, so the first SyncFps measures from this moment.
                nStartFrameTime = nEndFrameTime = CurrentTimeMillis();

                bIsInitialised = true;
            }
            HandleSoftKeyCommand();
            // A queued state is applied between the soft-key handling and RunState. TerminateState
            // sees the old nCurrentState and InitState sees the new one, and nNextState goes back
            // to -1 so the switch happens once.
            if (nNextState != -1)
            {
                TerminateState();

                nPreviousState = nCurrentState;
                nCurrentState = nNextState;
                nNextState = -1;

                InitState();

                nStateTime = 0;

                // Every state switch forces a full repaint and drops any menu-only redraw.
                bQueueRedrawAll = true;
                bQueueRedrawMenu = false;
            }

            RunState();

            // When the form signals it was hidden, the music stops and the game pauses. Unlike
            // Run, this path does not block in WaitForNotification.
            if (bHideNotifySignalled)
            {
                SoundPlayer.S_SystemStopMusic();
                bIsWaiting = true;
                Pause();
                bQueueRedrawAll = true;
                bHideNotifySignalled = false;
            }
            
            PaintState(DDR.ddrGraphics);

            theDDR.Refresh();

            // Update sound
            SoundPlayer.S_UpdateSound();

            // FPS syncer
            SyncFps();

            // Sets state time accordingly
            nStateTime += 100;
            if (!bIsRunning) theDDR.SysExt(null);
        }
        /**
		 * <summary>GameEngine.Run()
		 * GameEngine run loop method that checks if it is running, intialised,
         * and whether it is not busy. The method determines game states and
         * requests frame syncings until <c>StateEngine</c> is no longer running.
		 * </summary>
		 */
		public void Run()
        {
            // Same first-time setup as the timer path, done once before the loop starts.
            if (bIsInitialised == false)
            {
                FileManager.LoadLang(0);
                ChangeState(0, true);

                long timeNow = CurrentTimeMillis();
                if (timeNow <= 1174491705000L || (timeNow - 1174491705000L) > 5184000000L)
                {
                    bHasCheatCodeTimedOut = true;
                }

                nStartFrameTime = nEndFrameTime = CurrentTimeMillis();

                bIsInitialised = true;
            }

			while (bIsRunning == true)
			{
				HandleSoftKeyCommand();

                now = CurrentTimeMillis();

                // Pauses after KEY_DELAY_TIME ms without a key press. Pause itself does nothing
                // when the game is already paused or about to be.
                if (now - theDDR.lastPressedTime >= GlobalConstants.KEY_DELAY_TIME)
                {
                    Pause();
                }

				if (nNextState != -1)
				{
					TerminateState();

					nPreviousState = nCurrentState;
					nCurrentState = nNextState;
					nNextState = -1;

					InitState();

					nStateTime = 0;

					bQueueRedrawAll = true;
					bQueueRedrawMenu = false;
				}

				RunState();

                if (bHideNotifySignalled)
                {
                    SoundPlayer.S_SystemStopMusic();
                    bIsWaiting = true;
                    // Blocks this thread in 300 ms sleeps until bIsWaiting turns false; after that
                    // the game is paused and fully redrawn.
                    WaitForNotification();
                    Pause();
                    bQueueRedrawAll = true;
                    bHideNotifySignalled = false;
                }

                PaintState(DDR.ddrGraphics);
                // The screen refresh goes through invoker because this loop runs on gameThread;
                // the timer path calls theDDR.Refresh directly instead.
                invoker.Invoke(new MethodCallInvoker(theDDR.rfscrn.Invoke), null);
                // Update sound
                SoundPlayer.S_UpdateSound();
                // FPS syncer
                SyncFps();

                // Sets state time accordingly
                nStateTime += 100;
            }
            if (!bIsRunning) invoker.Invoke(new MethodCallInvoker(theDDR.sExt.Invoke), null);
        }

        // Uses a while-loop blocking call
        public void WaitForNotification()
        {
            // Polls bIsWaiting every 300 ms; any exception from the sleep ends the wait silently.
            try
            {
                while (bIsWaiting) Thread.Sleep(300);
            }
            catch (System.Exception) { }
        }

        /**
         * <summary>InitRendererMetrics()</summary>
         *
         * Initialises Renderer Metrics
         */
        public void InitRendererMetrics()
        {
            // The canvas excludes the soft-key row at the bottom when softKeyFont is already
            // loaded.
            nCanvasWidth = GetWidth();
            if(softKeyFont != null) nCanvasHeight = GetHeight() - softKeyFont.GetHeight(); else nCanvasHeight = GetHeight();
            nDBOrgX = 0;
            nDBOrgY = 0;
            nDBWidth = nCanvasWidth;
            nDBHeight = nCanvasHeight;
            // The play box is capped at 240 × 320 in portrait and 320 × 240 in landscape, and is
            // never larger than the screen constants.
            if(DDR.bPotrait) { 
                nDbWidth = Math.Min(GlobalConstants.SCREEN_WIDTH, 240); 
                nDbHeight = Math.Min(GlobalConstants.SCREEN_HEIGHT, 320); 
            } else { 
                nDbWidth = Math.Min(GlobalConstants.SCREEN_WIDTH, 320); 
                nDbHeight = Math.Min(GlobalConstants.SCREEN_HEIGHT, 240); 
            } 
            
            // Centring offsets. For example, a 320-wide canvas with a 240-wide box gives nDbOffX =
            // 40; equal sizes give 0.
            nDbOffX = (nCanvasWidth - nDbWidth) / 2;
            nDbOffY = (nCanvasHeight - nDbHeight) / 2;
            bQueueRedrawAll = true;
        }

        /**
		 * <summary>RendererMetrics.CheckTime()</summary>
		 *
		 * Checks if the current frame time has passed a millisecond marker w.
		 */
		private bool CheckTime(long timeRef, int w)
		{
			// Strictly greater: with w = 1500, the result turns true only once more than 1500 ms
			// have passed since timeRef.
			if (CurrentTimeMillis() - timeRef > w) return true;
			return false;
		}

		/**
		 * <summary>StateEngine.InitState()</summary>
		 *
		 * Initialises the state indicated by <code>nCurrentState</code>. If the method
		 * called is the base <code>StateEngine.InitState()</code> method, false is
		 * returned. If the method called is a derived <code>InitState()</code> method,
		 * the method must return true and never false.
		 *
		 * Do not call this method yourself - this method is called
		 * internally whenever <code>nCurrentState</code> is changed.
		 */
		public bool InitState()
		{
			// The switch runs only when the base StateEngine did not handle the state itself.
			if (!base.InitState())
			{
				switch (nCurrentState)
				{
					// State 0 has no run phase of its own. It loads strings and fonts, resets the
					// dialog, and queues state 1 directly from its init.
					case 0:
                        // Adjust time for loading block set to 0 initially
                        nPopn_adjustTime = 0;

                        // Determines if inside init function is running
                        bIsInitialising = true;

                        // Stores capitalised NEW in string variable for score upper string
                        szScoreUpper = FileManager.szString[27].ToUpper();

                        // Initialise fonts
                        TINY_FONT.LoadFontData("", 8f, FontStyle.Regular);
                        LARGE_FONT.LoadFontData("", 13f, FontStyle.Regular);

                        BOLD_FONT.LoadFontData("", 10f, FontStyle.Bold);

                        bitmapFont.bforceLowerCase = true;
                        bitmapFont.LoadFontImage(LoadImage("font.png"));
                        bitmapFont.LoadFontData("font.dat");

                        // Title box height is the font height plus 6 for padding plus 2; for
                        // example, a 12 px font gives 20.
                        maxTitleBoxHeight = bitmapFont.GetHeight() + 6 + 2;

                        // Deactivates or activates confirmation dialog status switch
                        bIsDialogActive = false;

						// Change to state 1...
						ChangeState(1, true);
						break;
					case 1: // copyright message state stuff
						// Start of the 1.5 s logo wait checked in RunState state 1.
						ncurrentTime = CurrentTimeMillis();
                        bmpLogoImage = LoadImage("k_logo.png");
						break;
					case 2: // Copyright State
                        bmpLogoImage = null;
						break;
					case 3: // LoadSettings
						break;
					case 4: // Top level menu initialize
                        // States 4 and 5 reload the menu images and song on every return to the
                        // top. During the first load, state 1 already set a scale of 5 (one step
                        // each in states 2, 3 and 5, two in state 4). Later visits set 3 (two
                        // steps in state 4, one in state 5).
                        SetMenu((int)MenuStates.MENU_ALL, (int)MenuStates.MENU_ALL);
                        if (!bIsInitialising) SetProgressScale(3);
                        DeleteAllPartsImage();
                        nCurImgIndex = 0;
						break;
					case 6: // Splash with confirmation state
                        // Splash state. If a dialog was open it is shown again with STATE_EXIT as
                        // its target. Entering the splash ends the initialising phase.
                        if (bIsDialogActive) DisplayConfirmDialog(STATE_EXIT); else SetMenu((int)CurrentMenuState.MENUSTATE_SPLASHSCREEN, (int)MenuStates.MENU_ALL);
                        bIsInitialising = false;
						break;
					case 8: // Main menu initialize
                    case 14: // Pause menu initialize
                        // States 8 (main menu) and 14 (pause menu) share this setup. Sound is
                        // reset and the item list is rebuilt from scratch.
                        if (bIsDialogActive) DisplayConfirmDialog(6); else SetMenu((int)CurrentMenuState.MENUSTATE_MAINMENU, (int)MenuStates.MENU_ALL);
                        SoundPlayer.S_ResetSound();
                        nCurrentMenuLength = 0; nCurrentMenuItem = 0;
                        // The pause menu gets item 44 and ends with 45; the main menu gets 38 and
                        // 39 and ends with 42 and 43. Both have 40 and 41 in the middle, giving 4
                        // and 6 items.
                        if (nCurrentState == 14) nMenu[nCurrentMenuLength++] = 44;
                        else { nMenu[nCurrentMenuLength++] = 38; nMenu[nCurrentMenuLength++] = 39; }
                        nMenu[nCurrentMenuLength++] = 40;
                        nMenu[nCurrentMenuLength++] = 41;
                        if (nCurrentState == 14) nMenu[nCurrentMenuLength++] = 45;
                        else { nMenu[nCurrentMenuLength++] = 42; nMenu[nCurrentMenuLength++] = 43; }
                        // Has to run after nMenu is filled, because it scans the first
                        // nCurrentMenuLength entries to find the widest label.
                        CalculateBoxWidth();
                        int dx, dy, dh; // declared locally because they are needed just for the main menu
                        // The pause menu is a 120 px high area centred in the play box (for a 320
                        // high box, dy = 160 − 60 = 100). The main menu fills the canvas below the
                        // two title lines.
                        if (nCurrentState == 14)
                        {
                            dx = nDbWidth;
                            dh = 120;
                            dy = nDbHeight / 2 - dh / 2;
                        }
                        else
                        {
                            dx = nCanvasWidth;
                            dh = nCanvasHeight - (12 + bitmapFont.GetHeight() * 2) - 1;
                            dy = 12 + bitmapFont.GetHeight() * 2 + 1;
                        }
                        // Each box is the widest label plus 36, leaving room for the 16 px
                        // selection arrows on both sides. For example, maxTitleBoxWidth 80 gives
                        // 116, centred at dx / 2 − 58.
                        int width = maxTitleBoxWidth + 32 + 4;
                        SetMenuParams(dx / 2 - width / 2, dy, maxTitleBoxWidth + 32 + 4, dh, (int)CurrentMenuScrollState.MENUSCROLLSTATE_SCROLLBOXES);
                        break;
                    case 13: // about menu initialize
                        SetMenu((int)CurrentMenuState.MENUSTATE_CONFIG, (int)MenuStates.MENU_ALL);
                        // sb is shared, so it is emptied before the about text is built.
                        sb = sb.Remove(0, sb.Length);
						sb.Append(GlobalConstants.ABOUTSTRING);
						// The text area is the canvas minus the header (font height + 24), the
						// status bar (font height + 2), the 25 px footer and 2 more pixels.
						TInit(sb.ToString(), bitmapFont, nCanvasWidth, nCanvasHeight - (bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 + (bitmapFont.GetHeight() + 2) + 25) - 2);
						nArrowColor = Color.White;
						break;
					case 12: // key config menu initialize
                        SetMenu((int)CurrentMenuState.MENUSTATE_CONFIG, (int)MenuStates.MENU_ALL);
						sb = sb.Remove(0, sb.Length);
                        sb.Append(FileManager.szString[75]);
                        sb.Append(FileManager.szString[76]);
                        // The key list pairs each label string with the digit key that performs
                        // it.
                        sb.Append(FileManager.szString[77]).Append('2');
                        sb.Append(FileManager.szString[78]).Append('4');
                        sb.Append(FileManager.szString[79]).Append('6');
                        sb.Append(FileManager.szString[80]).Append('8');
						TInit(sb.ToString(), bitmapFont, nCanvasWidth, nCanvasHeight - (bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 + (bitmapFont.GetHeight() + 2) + 25) - 2);
						nArrowColor = Color.White;
						break;
					case 11: // settings menu initialize
                        SetMenu((int)CurrentMenuState.MENUSTATE_MAINMENU, (int)MenuStates.MENU_ALL);
                        nCurrentMenuLength = 0; nCurrentMenuItem = 0;
                        // Settings items 48, 50 and 49 are value rows that change with left/right;
                        // 46 is BACK.
                        nMenu[nCurrentMenuLength++] = 48;
                        nMenu[nCurrentMenuLength++] = 50;
                        nMenu[nCurrentMenuLength++] = 49;
                        nMenu[nCurrentMenuLength++] = 46;
                        // The menu area starts below the header (font height + 24) and ends above
                        // the status bar and the 25 px footer.
                        SetMenuParams(1, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4, nCanvasWidth - 2, nCanvasHeight - (bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4) - 25 - (bitmapFont.GetHeight() + 2), (int)CurrentMenuScrollState.MENUSCROLLSTATE_RESULTSBOXES);
						break;
					case 10: // score ranking menu initialize
                        SetMenu((int)CurrentMenuState.MENUSTATE_MAINMENU, (int)MenuStates.MENU_ALL);
                        nCurrentMenuLength = 0; nCurrentMenuItem = 0;
                        // Ranking items are 65 (song, with its high score) and 66 (background),
                        // followed by 46 (BACK).
                        nMenu[nCurrentMenuLength++] = 65;
                        nMenu[nCurrentMenuLength++] = 66;
                        nMenu[nCurrentMenuLength++] = 46;
                        SetMenuParams(1, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4, nCanvasWidth - 2, nCanvasHeight - (bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4) - 25 - (bitmapFont.GetHeight() + 2), (int)CurrentMenuScrollState.MENUSCROLLSTATE_RESULTSBOXES);
                        break;
					case 9: // game menu items menu initialize
                        SetMenu((int)CurrentMenuState.MENUSTATE_MAINMENU, (int)MenuStates.MENU_ALL);
                        nCurrentMenuLength = 0; nCurrentMenuItem = 0;
                        // Items 68, 69 and 70 pick a difficulty; ActivateMenu stores the item
                        // index 0–2 as gameLevel.
                        nMenu[nCurrentMenuLength++] = 68;
                        nMenu[nCurrentMenuLength++] = 69;
                        nMenu[nCurrentMenuLength++] = 70;
                        nMenu[nCurrentMenuLength++] = 46;
                        SetMenuParams(0, bitmapFont.GetHeight() + 140, nCanvasWidth, nCanvasHeight - (bitmapFont.GetHeight() + 140 + bitmapFont.GetHeight()), (int)CurrentMenuScrollState.MENUSCROLLSTATE_BOTTOMBOXES);
                        // The song title scrolls on the last text row. It starts centred and then
                        // DrawScrollText moves it left.
                        nScrollDY = nCanvasHeight - bitmapFont.GetHeight();
                        nScrollDrawCounter = nCanvasWidth / 2 - bitmapFont.StringWidth(musicName.ToString()) / 2;
						break;
					case 15: // BG download progress state
                        SetMenu((int)MenuStates.MENU_ALL, (int)MenuStates.MENU_ALL);
                        // 26 steps: one each in states 15, 16 and 18, plus 23 image loads in state
                        // 17.
                        SetProgressScale(26);
                        nCurImgIndex = 0;
						break;
					case 19: // game restart notify1 state
                    case 20: // game restart notify2 state
                    case 21: // game restart notify3 state
                        // Starts the countdown timers that RunState checks: 2.5 s, 2 s and 2 s.
                        nCurrentTime = CurrentTimeMillis();
                        break;
                    case 22: // game play
                        // The arrow drawing limits depend on the stored difficulty setting
                        // (FILE_SETTINGS_DIFF), not on gameLevel.
                        nArrowDrawAreaUP = GlobalConstants.ARROWAREA[resData[(int)SaveBufferOffsets.FILE_SETTINGS_DIFF], 0];
                        nArrowDrawAreaDOWN = GlobalConstants.ARROWAREA[resData[(int)SaveBufferOffsets.FILE_SETTINGS_DIFF], 1];
                        SetMenu((int)CurrentMenuState.MENUSTATE_INGAMEMENU, (int)MenuStates.MENU_ALL);
                        
                        bPopn_vibratorOn = false;
                        bIsVibrating = false;
                        // StartMusic counts the steps, resets the step slots and starts playback.
                        // startTime is taken after the song has started.
                        StartMusic();
						break;
					case 23: // result check & music play stop
                        SoundPlayer.S_ResetSound();
                        SetMenu((int)MenuStates.MENU_ALL, (int)MenuStates.MENU_ALL);
                        nCurrentTime = CurrentTimeMillis();
                        // Runs after the sound reset, so the rank and nPopn_gameResult are final
                        // before notice states 24/25 and results state 29 read them.
                        CheckResult();
						break;
					case 24: // Game Over notify state
                    case 25: // Game Clear notify state
                        nCurrentTime = CurrentTimeMillis();
                        break;
                    case 29: // results1 view
                        nMaxResultBoxHeight = bitmapFont.GetHeight() + 6;
                        // The result box width only grows: it becomes the widest of labels 20–26
                        // plus 4 and is never reset, so a wider value from an earlier visit stays.
                        for (int j = 0; j < 7; j++) if (nMaxResultBoxWidth < (bitmapFont.StringWidth(FileManager.szString[20 + j]) + 4)) nMaxResultBoxWidth = bitmapFont.StringWidth(FileManager.szString[20 + j]) + 4;
                    
                        nResultBoxXPos = nCanvasWidth / 2 - nMaxResultBoxWidth / 2 - 15;
                        nMaxComboXPos = nCanvasWidth / 2 - bitmapFont.FontStringWidth(FileManager.szString[28]) / 2 - 25 - 2;
                        // Base y of the rank picture: font height + 24 + 8, plus the larger of
                        // (font height + 2) and 24, plus 5. For example, a 12 px font gives 12 +
                        // 32 + 24 + 5 = 73.
                        nResultBaseDY = bitmapFont.GetFontHeight() + 24 + 8 + (bitmapFont.GetFontHeight() + 2 > 24 ? bitmapFont.GetFontHeight() + 2 : 24) + 5;
						break;
					case 30: // credit screen state
                        // The first entry after results places the first line at ((height − 186) /
                        // 2) + 186, for example 67 + 186 = 253 for a 320 high canvas.
                        if (!bCreditsInitialised) { bCreditsInitialised = true; nCreditsScrollY = ((nCanvasHeight - 186) / 2) + 186; }
                        // STATE_CREDITSCREEN Entry Routine
                        bIsExitTime = false;
                        // Credit colours are set here; TerminateState puts the font back to its
                        // menu look when the credits end.
                        bitmapFont.SetFontShadowColor(Color.White);
                        bitmapFont.SetFontShadowOffset(1, 1);
                        bitmapFont.SetFontTextColor(Color.FromArgb(156, 194, 25));
                        SoundPlayer.S_PlayMusic(resData[(int)SaveBufferOffsets.FILE_SETTINGS_MUSIC], true);
                        SetMenu((int)CurrentMenuState.MENUSTATE_CONFIG, (int)MenuStates.MENU_ALL);
						break;
					case 7: // Pause state
                        // Pause stops the music. nFrameCount also stands still while in this
                        // state.
                        SetMenu((int)CurrentMenuState.MENUSTATE_CONFIG, (int)MenuStates.MENU_ALL);
                        SoundPlayer.S_StopMusic();
						break;
                    default:
                        break;
				}
			}
			return true;
		}

        /**
         * <summary>GameEngine.RunState()</summary>
		 *
		 * Executes the active state's code. If the method called is the base
		 * <code>StateEngine.RunState()</code> method, false is returned. If the
		 * method called is a derived <code>RunState()</code> method, the method
		 * must return true and never false.
		 *
		 * Do not call this method yourself - this method is called
		 * internally whenever <code>nCurrentState</code> needs to be run.
		 */
		public bool RunState()
        {
            if (!base.RunState())
            {
                // Every state except pause advances the animation frame counter.
                if (nCurrentState != 7) nFrameCount++;
                // During play with volume above 0, song time is re-anchored to the moment the
                // sound player reports that playback started. The report is then cleared so it
                // applies only once.
                if (nCurrentState == 22 && resData[(int)SaveBufferOffsets.FILE_SETTINGS_VOLUME] > 0)
                {
                    long nMusicStartTime = SoundPlayer.S_nPlayEventTime;
                    if (nMusicStartTime > 0)
                    {
                        startTime = nMusicStartTime;
                        currentTime = 0;
                    }
                    SoundPlayer.S_nPlayEventTime = 0;
                }

                switch (nCurrentState)
                {
					case 1: // copyright return1 state
                        // Waits for more than 1.5 s on the logo, then starts the 5-step loading
                        // progress.
                        if (CheckTime(ncurrentTime, 1500)) // check for 1.5 seconds only
						{
                            SetProgressScale(5);
							ChangeState(2, true);
						}
						break;
                    case 2: // copyright return2 state
                        // Defaults are set first: the flag at FILE_SETTINGS_CONFIRM becomes 1 and
                        // volume 8. ReadSettings receives the buffer by ref and may overwrite
                        // them.
                        resData[(int)SaveBufferOffsets.FILE_SETTINGS_CONFIRM] = 1;
                        resData[(int)SaveBufferOffsets.FILE_SETTINGS_VOLUME] = 8;

                        FileManager.ReadSettings(ref resData);

                        UpdateProgress();
                        ChangeState(3, true);
                        break;
                    case 3: // sound initialise state (note: sound buffer never freed once initied)
                        SoundPlayer.S_SystemInit(szSoundList, soundEncodingList);
                        // Volume level 0–8 becomes a percentage: 8 gives 100, 4 gives 50, and 3
                        // gives 37 through integer division.
                        SoundPlayer.S_SetVolumeLevel((resData[(int)SaveBufferOffsets.FILE_SETTINGS_VOLUME] * 100) / 8);
                        UpdateProgress();
                        ChangeState(4, true);
                        break;
                    case 4: // main menu loadplarts state   
                        // Loads one menu image per frame; after two loads, state 5 follows.
                        LoadPartsImage(GlobalConstants.MENUIMAGEFILEREFS[nCurImgIndex]);
                        UpdateProgress();
                        nCurImgIndex++;
                        if (nCurImgIndex == 2) ChangeState(5, true);
                        break;
                    case 5: // main menu music data loading state
                        LoadMusic();
                        UpdateProgress();
                        // The first load leads to the splash; later returns to the top menu go
                        // straight to the main menu.
                        if (bIsInitialising) ChangeState(6, true); else ChangeState(8, true);
                        break;
                    case 6: // Splash screen with confirmation dialog state
                        if (bIsDialogActive)
                        {
                            if (ProcessKey((int)KeyList.UP) || ProcessKey((int)KeyList.DOWN) || ProcessKey((int)KeyList.NUMERAL2) || ProcessKey((int)KeyList.NUMERAL8))
                            {
                                // With two options, any vertical key switches between them.
                                if (nDialogSelectionIndex == 0) nDialogSelectionIndex = 1; else nDialogSelectionIndex = 0; 
                                bQueueRedrawMenu = true;
                            }
                            if (ProcessKey((int)KeyList.ENTER) || ProcessKey((int)KeyList.SELECT))
                            {
                                // Marks that the dialog was answered from the splash screen, so
                                // ActivateConfirmDialog restores the splash menu on "no".
                                bExitFromSplash = true;
                                ActivateConfirmDialog();
                            }
                        }
                        else
                        {
                            if (ProcessKey((int)KeyList.SELECT) || ProcessKey((int)KeyList.ENTER))
                            {
                                // Remembers the key that left the splash and clears isKeyPressed,
                                // so the same press is not also taken as a main-menu action.
                                prevKey = lastKey; ChangeState(8, true);
                                isKeyPressed = false;
                            }
                        }
						break;
					case 8:
                    case 9:
                    case 10:
					case 11:
                    case 14:
                        // menus
                        if (bIsDialogActive)
                        {
                            if (ProcessKey((int)KeyList.UP) || ProcessKey((int)KeyList.DOWN) || ProcessKey((int)KeyList.NUMERAL2) || ProcessKey((int)KeyList.NUMERAL8))
                            {
                                if (nDialogSelectionIndex == 0) nDialogSelectionIndex = 1; else nDialogSelectionIndex = 0;
                                bQueueRedrawMenu = true;
                            }

                            if (ProcessKey((int)KeyList.ENTER) || ProcessKey((int)KeyList.SELECT)) ActivateConfirmDialog();
                        }
                        else
                        {
                            // U_UpdateMenuControl is called every frame, before the key checks
                            // below.
                            U_UpdateMenuControl((int)KeyList.UP, (int)KeyList.DOWN);
                            // Vertical keys adjust the visible window. Left, right, enter, 4, 6
                            // and select go to ActivateMenu, which decides per item whether
                            // horizontal keys count.
                            if (ProcessKey((int)KeyList.UP) || ProcessKey((int)KeyList.DOWN) || ProcessKey((int)KeyList.NUMERAL2) || ProcessKey((int)KeyList.NUMERAL8)) ScrollMenu(); 
                            else if (ProcessKey((int)KeyList.LEFT) || ProcessKey((int)KeyList.RIGHT) || ProcessKey((int)KeyList.ENTER) || ProcessKey((int)KeyList.NUMERAL4) || ProcessKey((int)KeyList.NUMERAL6) || ProcessKey((int)KeyList.SELECT)) ActivateMenu();
                        }
						break;
					case 12:
                    case 13:
                        // configs and credits menus
                        if (ProcessKey((int)KeyList.UP) || ProcessKey((int)KeyList.NUMERAL2)) ScrollUp(); 
                        else if (ProcessKey((int)KeyList.DOWN) || ProcessKey((int)KeyList.NUMERAL8)) ScrollDown();
                        break;
					case 15: // BG download start state
                        // Menu images are dropped before the 23 game images are loaded.
                        DeleteAllPartsImage();
                        UpdateProgress();
                        ChangeState(16, true);
						break;
					case 16: // BG download state and resetup state
                        CreateGameDownloadImage();
                        UpdateProgress();
                        ChangeState(17, true);
						break;
					case 17: // play screen parts image download
                        // Loads one game image per frame; after 23 loads, state 18 follows.
                        LoadPartsImage(GlobalConstants.GAMEIMAGEFILEREFS[nCurImgIndex]);
                        UpdateProgress();
                        nCurImgIndex++;
                        if (nCurImgIndex == 23) ChangeState(18, true);
						break;
					case 18: // game graph by buffer initialize state
                        SoundPlayer.S_ResetSound();
                        // Resets the score, gauge, step slots and background buffer before the
                        // countdown.
                        InitialiseGameStart();
                        nDrawCachePosition = 0;
                        for (int j = 0; j < 30; j++)
                        {
                            for (int k = 0; k < 4; k++)
                            {
                                // -100 marks a draw-cache cell as unused.
                                nDrawCache[j, k] = -100;
                            }
                        }
                        // A fresh game starts with no recorded entries, so BACK TO PLAYING has
                        // nothing to replay until RecordedPlayIn stores some.
                        RecordedPlayInit();
                        UpdateProgress();
                        ChangeState(19, true);
						break;
					case 19: // restart notify
                        // Countdown chain: more than 2.5 s in state 19, then more than 2 s each in
                        // states 20 and 21, then play.
                        if (CheckTime(nCurrentTime, 2500)) ChangeState(20, true);
						break;
					case 20: // restart notify
                        if (CheckTime(nCurrentTime, 2000)) ChangeState(21, true);
						break;
					case 21:
                        if (CheckTime(nCurrentTime, 2000)) ChangeState(22, true); // restart notify
						break;
					case 22: // game play state
                        // Counts down the score-redraw window that Popn_Add_Point extends.
                        if (nPopn_ptChg > 0) nPopn_ptChg--;
                        // Song time in ms. The int cast is safe as long as one song stays under
                        // about 24 days.
                        currentTime = (int)(CurrentTimeMillis() - startTime);
                        currentTime -= nPopn_adjustTime;

                        // Steps are placed for the current song time before the keys are judged in
                        // the same frame.
                        StepdataProc();

                        KeyCheck();
                        
                        // Song finished
                        if (stepFlg == false && (endTime + delayTime) < CurrentTimeMillis()) nPopn_gameResult = 1;
                        // Gauge empty
                        if (nPopn_mtVal[1] == 0)
						{
                            SoundPlayer.S_ResetSound();
                            nPopn_gameResult = 0;
                            ChangeState(23, true);
						}
                        // 3secs after the end of the steps
                        if (stepFlg == false && (endTime + delayTime + 3000) < CurrentTimeMillis())
                        {
                            ChangeState(23, true);
                            SoundPlayer.S_ResetSound();
                        }
						break;
					case 23: // game result visible(ok,ng) state
                        if (CheckTime(nCurrentTime, 2000))
						{
                            // After 2 s the play buffers are freed and state 25 always follows.
                            // From there, a failed game goes on to 24 and then the top menu;
                            // anything else goes to 26 and the results.
                            ClearGameVariables();
                            System.GC.Collect();
                            ChangeState(25, true);
						}
						break;
					case 24: // game over notify state
                    case 25: // game clear notify state
                        if (CheckTime(nCurrentTime, 2000)) 
						{
                            if (nCurrentState == 24) ChangeState(4, true); else if (nPopn_gameResult == 0) ChangeState(24, true); else ChangeState(26, true);
						}
						break;
					case 26: // game result image free(graph free) state
                        DeleteAllPartsImage();
                        // A new best is stored outside cheat mode as four big-endian bytes at
                        // FILE_SETTINGS_SCORE + song × 4 and saved at once. For example, 1000000
                        // (0x000F4240) is stored as 00 0F 42 40.
                        if (ddr_point > nMusicHighScore && !StateEngine.bCheatModeActive)
                        {
                            nMusicHighScore = ddr_point;
                            resData[(int)SaveBufferOffsets.FILE_SETTINGS_SCORE + (resData[(int)SaveBufferOffsets.FILE_SETTINGS_MUSIC] * 4)] = (byte)(0xff & nMusicHighScore >> 24);
                            resData[(int)SaveBufferOffsets.FILE_SETTINGS_SCORE + (resData[(int)SaveBufferOffsets.FILE_SETTINGS_MUSIC] * 4) + 1] = (byte)(0xff & nMusicHighScore >> 16);
                            resData[(int)SaveBufferOffsets.FILE_SETTINGS_SCORE + (resData[(int)SaveBufferOffsets.FILE_SETTINGS_MUSIC] * 4) + 2] = (byte)(0xff & nMusicHighScore >> 8);
                            resData[(int)SaveBufferOffsets.FILE_SETTINGS_SCORE + (resData[(int)SaveBufferOffsets.FILE_SETTINGS_MUSIC] * 4) + 3] = (byte)(0xff & nMusicHighScore);
                            FileManager.SaveSettings(resData);
                            
                        }
                        // 12 steps: one in state 27 and eleven image loads in state 28.
                        SetProgressScale(12);
                        nCurImgIndex = 0;
                        ChangeState(27, true);
						break;
					case 27: // load results images state
                        CreateGameDownloadImage();
                        UpdateProgress();
                        ChangeState(28, true);
						break;
					case 28: // loading images (results) state
                        LoadPartsImage(GlobalConstants.RESULTSIMAGEFILEREFS[nCurImgIndex]);
                        UpdateProgress();
                        nCurImgIndex++;
                        // After the 11th results image, the results screen starts at frame 0 with
                        // retry pre-selected, the first screen showing, and the results jingle
                        // playing.
                        if (nCurImgIndex == 11)
						{
                            nCurrentTime = CurrentTimeMillis();
                            bRetrySelected = true;
                            nFrameCount = 0;
                            nCurResultsScreen = 0;
                            SoundPlayer.S_PlayMusic((int)MusicList.RESULTS_JINGLE, false);
                            ChangeState(29, true);
						}
						break;
					case 29: // results1 view state
                        // Input is accepted only after frame 84, once the prompt has been drawn. A
                        // result of 3 shows no prompt and accepts no choice, because it leads to
                        // the credits.
                        if (nFrameCount > 84 && nPopn_gameResult != 3)
                        {
                            if (ProcessKey((int)KeyList.LEFT) || ProcessKey((int)KeyList.RIGHT) || ProcessKey((int)KeyList.NUMERAL4) || ProcessKey((int)KeyList.NUMERAL6))
                            {
                                bRetrySelected = !bRetrySelected;
                                bQueueRedrawMenu = true;
                            }
                            else if (ProcessKey((int)KeyList.ENTER) || ProcessKey((int)KeyList.SELECT))
                            {
                                if (bRetrySelected) ChangeState(15, true); else ChangeState(4, true);
                            }
                        }
                        // A result of 3 moves to the credits at frame 130 while the second screen
                        // is showing, after the credit strings are pre-drawn.
                        if (nFrameCount >= 130 && nCurResultsScreen > 0 && nPopn_gameResult == 3)
                        {
                            // This state resets the variable it was meant to
                            bCreditsInitialised = false;
                            CacheCreditText(StateEngine.nDbGraphics);
                            ChangeState(30, true);
                        }
                        // The screen flips at frames 42, 84, 126 and so on: 0 becomes 1 through
                        // the pre-increment, and 1 becomes 0. Frame 130 therefore falls on screen
                        // 1.
                        if (nFrameCount % 42 == 0) // Change screens
                        {
                            nCurResultsScreen = nCurResultsScreen == 0 ? ++nCurResultsScreen : 0;
                            bQueueRedrawAll = true;
                        }
						break;
					case 30: // Credit screen state
                        // STATE_CREDITSCREEN Loop Check
                        if (bIsExitTime)
						{
                            SoundPlayer.S_ResetSound();
                            ChangeState(4, true);
						}
						break;
                    default:
                        // Do nothing
                        break;
                }

                // Vibrator control
                if (resData[(int)SaveBufferOffsets.FILE_SETTINGS_CONFIRM] == 1)
                {
                    if (bPopn_vibratorOn)
                    {
                        VibrateOn();
                        bPopn_vibratorOn = false;
                        bIsVibrating = true;
                    }
                    if (bIsVibrating && nPopn_vibratorOnTime < (CurrentTimeMillis() - 70))
                    {
                        VibrateOff();
                        bIsVibrating = false;
                    }
                }
                // Wraps the counter well before int overflow.
                if (nFrameCount > 1000000) nFrameCount = 0;
            }
            return true;
        }

        /**
         * <summary>Helper function to free the game play buffers</summary>
         */
        public void ClearGameVariables()
        {
            // Expects InitialiseGameStart to have built the buffer, because tempG is disposed
            // without a null check.
            if (gameBackground != null)
            {
                gameBackground.Dispose();
                gameBackground = null;
            }
            if (reg != null) { reg.Dispose(); reg = null; }
            if (regclip != null) { regclip.Dispose(); regclip = null; }
            tempG.Dispose();
            bg = null; tempG = null;
        }

		/**
		 * <summary>StateEngine.TerminateState()</summary>
		 *
		 * Terminates the state indicated by <code>nCurrentState</code>. If the method
		 * called is the base <code>StateEngine.TerminateState()</code> method, false is
		 * returned. If the method called is a derived <code>TerminateState()</code> method,
		 * the method must return true and never false.
		 *
		 * Do not call this method yourself - this method is called
		 * internally whenever <code>nCurrentState</code> is changed.
		 */
		public bool TerminateState()
		{
			// Leaving the key-config or about screen frees its text layout. Leaving the credits
			// restores the shadow colour, zero shadow offset and text colour used by the menus.
			switch (nCurrentState)
			{
				case 12:
				case 13:
					Free();
					break;
				case 30:
                    bitmapFont.SetFontShadowColor(Color.FromArgb(255, 255, 254));
                    bitmapFont.SetFontShadowOffset(0, 0);
                    bitmapFont.SetFontTextColor(Color.FromArgb(156, 194, 25));
					break;
			}
			return true;
		}

		/**
		 * <summary>GameEngine.PaintState(System.Drawing.Graphics g)</summary>
		 *
		 * Renders the state indicated by <code>nCurrentState</code>.
		 * If the method is the base <code>GameEngine.PaintState()</code>
		 * method, false is returned. If the method is a derived
		 * <code>PaintState()</code> method, the method must return
		 * true and never false. If the state needs to render its
		 * graphics twice (ie. double buffered rendering), use
		 * sg and dg to perform buffered rendering. Otherwise, use g
         *
         * <param name="g">image buffer to paint to</param>
		 */
		public bool PaintState(Graphics g)
		{
			// The queued flags are latched and cleared before drawing, so anything queued during
			// this paint (such as after a flash) applies to the next frame.
			bRedrawAll = bQueueRedrawAll;
			bQueueRedrawAll = false;

			bRedrawMenu = bQueueRedrawMenu;
			bQueueRedrawMenu = false;

			if (g == null) return false;
				
			// sGraphics covers the whole canvas; nDbGraphics covers the display area, including
			// its origin translation.
			if (sGraphics == null) sGraphics = new GameGraphics();
			sGraphics.SetGraphics(g, 0, 0, nCanvasWidth, nCanvasHeight);

            // Set up Display Buffered rendering
            if (nDbGraphics == null) nDbGraphics = new GameGraphics();
            nDbGraphics.SetGraphics(g, 0, 0, nDBWidth, nDBHeight);
            nDbGraphics.Translate(nDBOrgX, nDBOrgY);

			nDbGraphics.Translate(nDBOrgX, nDBOrgY);				

			if (!base.PaintState(sGraphics))
            {
                // A full redraw starts from black.
                if (bRedrawAll)
                {
                    nDbGraphics.SetColor(Color.Black);
                    nDbGraphics.FillRect(0, 0, nCanvasWidth, nCanvasHeight);
                }

				switch (nCurrentState)
				{
					case 1: // copyright message1 state
						// The logo is drawn centred on a white canvas.
						if (bRedrawAll)
						{
                            nDbGraphics.SetColor(255, 255, 255);
                            nDbGraphics.FillRect(0, 0, nCanvasWidth, nCanvasHeight);

                            if (bmpLogoImage != null)
                            {
                                nDbGraphics.DrawImage(bmpLogoImage, nCanvasWidth / 2 - bmpLogoImage.Width / 2, nCanvasHeight / 2 - bmpLogoImage.Height / 2);
                                updateFlag = true;
                            }
						}
						break;
					case 2: // copyright message2/skipstate state
                    case 3:
                    case 4:
					case 5: // init load1
                    case 26: // result image get
                    case 27:
					case 28: // results download notification
                        // All loading states share the progress bar; DrawProgress itself checks
                        // the redraw flags.
                        DrawProgress(nDbGraphics);
                        updateFlag = true;
						break;
					case 6: // Display Splash screen
						if (bRedrawAll)
						{
                            DrawTitle(nDbGraphics);
                            bitmapFont.SetTextColor(Color.FromArgb(255, 255, 255));
                            int textY = 132;
							sb = sb.Remove(0, sb.Length);
							sb.Append(FileManager.szString[37]);
                            // The "~" placeholder in string 37 is replaced with the key hint
                            // before drawing.
                            sb.Replace("~", "5 or ok");
                            bitmapFont.DrawString(nDbGraphics, sb, nCanvasWidth / 2, textY, GlobalConstants.TOP | GlobalConstants.HCENTER, false);
                            textY += bitmapFont.GetHeight();
                            textY += (((nCanvasHeight - textY) / 2) - bitmapFont.GetHeight());
                            bitmapFont.DrawString(nDbGraphics, "©\u200B 1998 2008", nCanvasWidth / 2, textY, GlobalConstants.TOP | GlobalConstants.HCENTER, false);
                            bitmapFont.DrawString(nDbGraphics, "garvetra", nCanvasWidth / 2, textY + bitmapFont.GetHeight(), GlobalConstants.TOP | GlobalConstants.HCENTER, false);
						}
                        // The dialog is redrawn over the splash on full and menu-only redraws.
                        if (bRedrawAll || bRedrawMenu) if (bIsDialogActive) DrawConfirmDialog(nDbGraphics);
                        updateFlag = true;
						break;
					case 8: // menu screen
                    case 14: // pause screen
                        if (nCurrentState == 14)
                        {
                            // The pause menu is drawn inside the offset play box. A full redraw
                            // paints the game frame under a black box with a green border, centred
                            // in that box.
                            if(bRedrawAll || bRedrawMenu) StartBufferWrite(nDbGraphics);
                            if (bRedrawAll)
                            {
                                MyDrawGame(nDbGraphics);
                                nDbGraphics.SetColor(Color.Black);
                                nDbGraphics.FillRect(nDbWidth / 2 - nMenuWidth / 2, nDbHeight / 2 - nMenuHeight / 2 - 1, nMenuWidth, nMenuHeight + 1);
                                nDbGraphics.SetColor(Color.FromArgb(156, 194, 25));
                                nDbGraphics.DrawRect(nDbWidth / 2 - nMenuWidth / 2, nDbHeight / 2 - nMenuHeight / 2 - 1, nMenuWidth, nMenuHeight + 1);
                            }
                        }
                        else if (bRedrawAll)
                        {
                            // The main menu shows the two-line title at the top of the full
                            // canvas.
                            bitmapFont.SetTextColor(Color.FromArgb(156, 194, 25));
                            bitmapFont.DrawString(nDbGraphics, "dance dance", nCanvasWidth / 2, 12, GlobalConstants.TOP | GlobalConstants.HCENTER, false);
                            bitmapFont.DrawString(nDbGraphics, "revolution", nCanvasWidth / 2, 12 + bitmapFont.GetHeight(), GlobalConstants.TOP | GlobalConstants.HCENTER, false);
                        }
                        if (bRedrawAll || bRedrawMenu)
                        {
                            DrawMenu(nDbGraphics);
                            // The translation is undone before the dialog, which uses canvas
                            // coordinates.
                            if (nCurrentState == 14) EndBufferWrite(nDbGraphics);
                            if (bIsDialogActive) DrawConfirmDialog(nDbGraphics);
                        }
						break;
					case 10: // game ranking menu
                    case 11: // settings menu
                        if (bRedrawAll || bRedrawMenu)
						{
							if (bRedrawAll)
							{
								DrawResultsBackground(nDbGraphics, 0, 0, nCanvasWidth, nCanvasHeight);
								if (nCurrentState == 11) bitmapFont.DrawStringBitmap(nDbGraphics, FileManager.szString[47], 34, (bitmapFont.GetFontHeight() + 6), Color.FromArgb(97, 146, 22), Color.FromArgb(97, 146, 22), Color.FromArgb(203, 202, 45), 1, GlobalConstants.TOP | GlobalConstants.LEFT); else bitmapFont.DrawStringBitmap(nDbGraphics, FileManager.szString[64], 34, (bitmapFont.GetFontHeight() + 6), Color.FromArgb(97, 146, 22), Color.FromArgb(97, 146, 22), Color.FromArgb(203, 202, 45), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
							}
                            DrawMenu(nDbGraphics);
							sb = sb.Remove(0, sb.Length);
                            int localTemp = nMenu[nCurrentMenuItem];
                            // The status bar explains the selected item. Difficulty uses string 57
                            // + setting, and item 65 shows a lower-cased label followed by the
                            // 9-digit high score.
                            if (localTemp == 48) sb.Append(FileManager.szString[57 + resData[((int)SaveBufferOffsets.FILE_SETTINGS_DIFF)]]);
                            else if (localTemp == 49) sb.Append(FileManager.szString[61]);
                            else if (localTemp == 50) sb.Append(FileManager.szString[62]);
                            else if (localTemp == 65) { sb.Append(FileManager.szString[27].ToLower()).Append(" "); AppendNumberString(sb, nMusicHighScore, 9); }
                            else if (localTemp == 46) sb.Append(FileManager.szString[63]);
                            // Only items with a description get the status bar repainted.
                            if (sb.Length > 0)
							{
                                nDbGraphics.SetColor(Color.FromArgb(37, 59, 1));
                                nDbGraphics.FillRect(0, nCanvasHeight - 25 - (bitmapFont.GetHeight() + 2), nCanvasWidth, bitmapFont.GetHeight() + 2);
                                bitmapFont.SetTextColor(Color.FromArgb(156, 194, 25));
                                bitmapFont.DrawString(nDbGraphics, sb.ToString(), nCanvasWidth / 2, (nCanvasHeight - 25 - (bitmapFont.GetHeight())), GlobalConstants.TOP | GlobalConstants.HCENTER, false);
							}
						}
						break;
					case 12: // key config menu
                    case 13: // about menu
                        if (bRedrawAll)
						{
							DrawResultsBackground(nDbGraphics, 0, 0, nCanvasWidth, nCanvasHeight);
							if (nCurrentState == 13) bitmapFont.DrawStringBitmap(nDbGraphics, FileManager.szString[71], 34, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 - 2 - 2 - 2 - (bitmapFont.GetFontHeight() + 2) / 2 - bitmapFont.GetFontHeight() / 2 - 1, Color.FromArgb(12, 145, 45), Color.FromArgb(12, 145, 45), Color.FromArgb(203, 202, 45), 1, GlobalConstants.TOP | GlobalConstants.LEFT); else bitmapFont.DrawStringBitmap(nDbGraphics, FileManager.szString[74], 34, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 - 2 - 2 - 2 - (bitmapFont.GetFontHeight() + 2) / 2 - bitmapFont.GetFontHeight() / 2 - 1, Color.FromArgb(12, 145, 45), Color.FromArgb(12, 145, 45), Color.FromArgb(203, 202, 45), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
						}
						// bRedraw comes from the base text layout; a text-only update repaints
						// just the text area before Render.
						if (bRedrawAll || bRedraw)
						{
							if (!bRedrawAll) DrawResultsBackground(nDbGraphics, 0, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 + 1, nCanvasWidth, nCanvasHeight - (bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 + (bitmapFont.GetHeight() + 2) + 25) - 2);
                            Render(nDbGraphics, 0, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 + 1);
						}
						break;
					case 9: // game menu
                        if (bRedrawAll)
						{
                            DrawTitle(nDbGraphics);
                            bitmapFont.DrawString(nDbGraphics, FileManager.szString[67], nCanvasWidth / 2, 136, GlobalConstants.TOP | GlobalConstants.HCENTER, false);
						}
						if (bRedrawAll || bRedrawMenu)
						{
							DrawMenu(nDbGraphics);
						}
						// The scrolling title is repainted every frame: its row is cleared and it
						// is drawn one step further left.
						bitmapFont.SetTextColor(Color.FromArgb(156, 194, 25));
                        nDbGraphics.SetColor(Color.Black);
                        nDbGraphics.FillRect(0, nScrollDY, nCanvasWidth, bitmapFont.GetHeight());
                        DrawScrollText(nDbGraphics, musicName.ToString(), nCanvasWidth, 0, nScrollDY);
						break;
					case 15: // BG image download start state
                    case 16: // BG image download state
                    case 17: // play screen parts image download
                    case 18: // game graph by buffer initialize state
                        // In state 18 the play-screen strings are drawn once at y −100,
                        // off-screen, with the same strings and colours the play screen draws
                        // later.
                        if (nCurrentState == 18) CacheTextBitmaps(nDbGraphics);
                        if (bRedrawAll) DrawTitle(nDbGraphics);
						DrawProgress(nDbGraphics);
						break;
					case 19: // restart notify1
                        StartBufferWrite(nDbGraphics);
                        bRedrawAll = true;
                        MyDrawGame(nDbGraphics);
                        // One row more than fits, so a partial last row is covered; DrawTransition
                        // clips its height.
                        int numBlocks = nDbHeight / GlobalConstants.T_IMAGEW + 1;
                        int transitionWidth = nDbWidth / 2 + nDbWidth;
                        for (int i = 0; i < numBlocks; i++)
                        {
                            if (i % 2 == 0)
                            {
                                // Even rows slide in from the left. Their edge moves from 0 to
                                // transitionWidth + T_XSCALE over 2000 ms, pulled back per row by
                                // TransitionBaseX mode 0.
                                int dx = (int)(((transitionWidth + GlobalConstants.T_XSCALE) * (nFrameTime - nCurrentTime)) / 2000L) - TransitionBaseX(i * GlobalConstants.T_IMAGEW, i, 0);
                                DrawTransition(nDbGraphics, dx, i * GlobalConstants.T_IMAGEW, 0, 0);
                            }
                            else
                            {
                                // Odd rows move the opposite way, from transitionWidth toward 0
                                // over the same 2000 ms, with the black fill on the other side.
                                int dx = transitionWidth - (int)(transitionWidth * (nFrameTime - nCurrentTime) / 2000L) + TransitionBaseX(i * GlobalConstants.T_IMAGEW, i, 0) - nDbWidth / 2;
                                DrawTransition(nDbGraphics, dx, i * GlobalConstants.T_IMAGEW, 1, 0);
                            }
                        }
                        EndBufferWrite(nDbGraphics);
						break;
					case 20: // restart notify2
                        StartBufferWrite(nDbGraphics);
                        MyDrawGame(nDbGraphics);
                        LARGE_FONT.DrawStringBitmap(nDbGraphics, FileManager.szString[1], nDbWidth / 2 - LARGE_FONT.StringWidth(FileManager.szString[1]) / 2, nDbHeight / 2, Color.FromArgb(201, 252, 176), Color.FromArgb(40, 252, 218), Color.FromArgb(103, 80, 153), 2, GlobalConstants.TOP | GlobalConstants.LEFT);
                        EndBufferWrite(nDbGraphics);
						break;
					case 21: // restart notify3
                        StartBufferWrite(nDbGraphics);
                        // On the frame that leads into play, a full redraw wipes the countdown
                        // text.
                        if (nNextState == 22) bRedrawAll = true;
                        MyDrawGame(nDbGraphics);
                        if (nNextState != 22) LARGE_FONT.DrawStringBitmap(nDbGraphics, FileManager.szString[2], nDbWidth / 2 - LARGE_FONT.StringWidth(FileManager.szString[2]) / 2, nDbHeight / 2, Color.FromArgb(252, 61, 173), Color.FromArgb(250, 115, 137), Color.FromArgb(68, 34, 145), 2, GlobalConstants.TOP | GlobalConstants.LEFT);
                        EndBufferWrite(nDbGraphics);
						break;
					case 22: // game play step rendering state
                        // Force garbage collection before graph rendering starts
                        GC.Collect();
                        GC.WaitForPendingFinalizers();

                        StartBufferWrite(nDbGraphics);

                        MyDrawGame(nDbGraphics);

                        EndBufferWrite(nDbGraphics);
						break;
					case 23: // result check & music play stop
                        StartBufferWrite(nDbGraphics);
                        if (bRedrawAll) MyDrawGame(nDbGraphics);
                        nDbGraphics.SetColor(Color.Black);
                        int p1;
                        int p2;
                        // A game over uses offset mode 2 and strip column 1; a cleared song uses
                        // mode 1 and column 0.
                        if (nPopn_gameResult == 0) // Game Over
						{
							p1 = 2;
							p2 = 1;
						}
						else // Song Clear
						{
							p1 = 1;
							p2 = 0;
						}
                        // Here only the whole rows are drawn, without the extra partial row used
                        // in state 19.
                        int numBlocks1 = nDbHeight / GlobalConstants.T_IMAGEW;
                        for (int i = 0; i < numBlocks1; i++)
                        {
                            if (i % 2 == 0)
                            {
                                int dx = (int)(((nDbWidth + GlobalConstants.T_XSCALE) * (nFrameTime - nCurrentTime)) / 2000L) - TransitionBaseX(i * GlobalConstants.T_IMAGEW, i, p1);
                                DrawTransition(nDbGraphics, dx, i * GlobalConstants.T_IMAGEW, 1, p2);
                            }
                            else
                            {
                                int x = nDbWidth + GlobalConstants.T_XSCALE;
                                int s = (int)(nFrameTime - nCurrentTime);
                                int r = TransitionBaseX(i * GlobalConstants.T_IMAGEW, i, p1) - nDbWidth / 2;

                                // x − x·s/2000 + r: the edge moves from x + r toward r as s runs
                                // from 0 to 2000 ms.
                                int dx = x - x * s / 2000 + r;
                                DrawTransition(nDbGraphics, dx, i * GlobalConstants.T_IMAGEW, 0, p2);
                            }
                        }
                        EndBufferWrite(nDbGraphics);
						break;
					case 24: // game over notify sceen render state
                        if (bRedrawAll)
                        {
                            nDbGraphics.SetClip(0, 0, nCanvasWidth, nCanvasHeight);
                            LARGE_FONT.DrawStringBitmap(nDbGraphics, FileManager.szString[5], nCanvasWidth / 2, nCanvasHeight / 2 - LARGE_FONT.GetHeight() / 2, Color.FromArgb(231, 173, 245), Color.FromArgb(65, 31, 102), Color.FromArgb(51, 51, 102), 1, GlobalConstants.TOP | GlobalConstants.HCENTER);
                            nDbGraphics.PopClip();
                        }
						break;
					case 25: // game clear notify screen render state
						if (bRedrawAll)
						{
                            nDbGraphics.SetClip(0, 0, nCanvasWidth, nCanvasHeight);
                            // State 25 is also reached after a failed game, so it shows string 3
                            // for a result of 0 and string 4 otherwise.
                            if (nPopn_gameResult == 0)
                                LARGE_FONT.DrawStringBitmap(nDbGraphics, FileManager.szString[3], nCanvasWidth / 2, nCanvasHeight / 2 - LARGE_FONT.GetHeight() / 2, Color.FromArgb(190, 249, 206), Color.FromArgb(41, 115, 229), Color.FromArgb(102, 51, 153), 1, GlobalConstants.TOP | GlobalConstants.HCENTER);
                            else
                                LARGE_FONT.DrawStringBitmap(nDbGraphics, FileManager.szString[4], nCanvasWidth / 2, nCanvasHeight / 2 - LARGE_FONT.GetHeight() / 2, Color.FromArgb(190, 249, 206), Color.FromArgb(41, 115, 229), Color.FromArgb(102, 51, 51), 1, GlobalConstants.TOP | GlobalConstants.HCENTER);
                            nDbGraphics.PopClip();
						}
						break;
                    case 29: // results view state
                        if (bRedrawAll)
						{
                            DrawResultsBackground(nDbGraphics, 0, 0, nCanvasWidth, nCanvasHeight);
                            bitmapFont.DrawStringBitmap(nDbGraphics, FileManager.szString[29], 34, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 - 2 - 2 - 2 - (bitmapFont.GetFontHeight() + 2) / 2 - bitmapFont.GetFontHeight() / 2 - 1, Color.FromArgb(5, 134, 108), Color.FromArgb(5, 134, 108), Color.FromArgb(149, 199, 47), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
                        }

                        if (nCurResultsScreen == 0)
						{
							if (bRedrawAll)
							{
								for (int i = 0; i < 7; i++)
								{
									int dx = nResultBoxXPos;
                                    // Row i sits below the header (font height + 24) plus one,
                                    // stepped by the box height plus 3.
                                    int dy = 1 + (bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4) + i * (nMaxResultBoxHeight + 3);
                                    nDbGraphics.SetColor(Color.White);
                                    nDbGraphics.FillRect(dx, dy, nMaxResultBoxWidth, nMaxResultBoxHeight);
                                    bitmapFont.SetTextColor(Color.FromArgb(156, 194, 25));
                                    bitmapFont.DrawString(nDbGraphics, FileManager.szString[20 + i], nResultBoxXPos + nMaxResultBoxWidth / 2, 1 + (bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4) + 3 + 1 + i * (nMaxResultBoxHeight + 3), GlobalConstants.TOP | GlobalConstants.HCENTER, true);
								}
							}
							if (nFrameCount >= 0)
							{
                                int j = 0;
                                for (int i = 0; i < 7; i++)
                                {
                                    // Row i's count appears at frame 4 × i (frames 0, 4, … 24). On
                                    // a full redraw, every row already due is drawn again.
                                    int k = 4 * i;
                                    if (k > nFrameCount)
                                    {
                                        break;
                                    }
                                    j = nPopn_rsCou[i];
                                    if ((k == nFrameCount) || (bRedrawAll && nFrameCount > k))
                                    {
                                        // Three digits are drawn right to left. Digit cell 10 is
                                        // used wherever the remaining value is 0: 7 draws 10, 10,
                                        // 7; 0 draws three 10s; 105 draws 1, 0, 5.
                                        for (int l = 2; l >= 0; l--)
                                        {
                                            int i1 = j % 10;
                                            if (j == 0)
                                            {
                                                i1 = 10;
                                            }
                                            DrawSubImage(nDbGraphics, nPopn_imParts[31], nResultBoxXPos + nMaxResultBoxWidth + 2 + l * 10, 1 + (bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4) + i * (nMaxResultBoxHeight + 3), GlobalConstants.IM_RESULT_NUM_SRC[0, i1, 2], GlobalConstants.IM_RESULT_NUM_SRC[0, i1, 3], GlobalConstants.IM_RESULT_NUM_SRC[0, i1, 4], GlobalConstants.IM_RESULT_NUM_SRC[0, i1, 5], true);
                                            j /= 10;
                                        }
                                    }
                                }
                            }
						}
						else
						{
							if (bRedrawAll)
							{
								bitmapFont.DrawStringBitmap(nDbGraphics, FileManager.szString[28], nMaxComboXPos, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 + 8, Color.FromArgb(14, 14, 14), Color.FromArgb(14, 14, 14), Color.FromArgb(119, 174, 10), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
                                DrawSubImage(nDbGraphics, nPopn_imParts[30], nCanvasWidth / 2 - 43, nResultBaseDY, 0, 0, 87, 69, true);
                                BOLD_FONT.DrawStringBitmap(nDbGraphics, szScoreUpper, nCanvasWidth / 2 - BOLD_FONT.FontStringWidth(FileManager.szString[27]) / 2 - 58 - 2, nResultBaseDY + 69 + 4, Color.FromArgb(14, 14, 14), Color.FromArgb(14, 14, 14), Color.FromArgb(119, 174, 10), 2, GlobalConstants.TOP | GlobalConstants.LEFT);
							}
							if ((nFrameCount == 50) || (bRedrawAll && nFrameCount > 50))
							{
                                // The max combo appears at frame 50, drawn like the counts but 17
                                // px per digit, from image slot 29.
                                int i = nPopn_cbCntMax;
                                for (int j = 2; j >= 0; j--)
                                {
                                    int k = i % 10;
                                    if (i == 0)
                                    {
                                        k = 10;
                                    }
                                    DrawSubImage(nDbGraphics, nPopn_imParts[29], nMaxComboXPos + bitmapFont.FontStringWidth(FileManager.szString[28]) + 2 + 1 + 17 * j, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 + 8, GlobalConstants.IM_RESULT_NUM_SRC[1, k, 2], GlobalConstants.IM_RESULT_NUM_SRC[1, k, 3], GlobalConstants.IM_RESULT_NUM_SRC[1, k, 4], GlobalConstants.IM_RESULT_NUM_SRC[1, k, 5], true);
                                    i /= 10;
                                }
                            }
							if ((nFrameCount == 60) || (bRedrawAll && nFrameCount > 60))
							{
                                // The rank picture appears at frame 60: image slot 22 + rank,
                                // shifted by IM_RESULT_LEVEL_DX.
                                int i = ddr_scoreDispRank;
                                DrawSubImage(nDbGraphics, nPopn_imParts[22 + i], nCanvasWidth / 2 - 43 + GlobalConstants.IM_RESULT_LEVEL_DX[i], nResultBaseDY + 6, GlobalConstants.IM_RESULT_LEVEL_SRC[i, 2], GlobalConstants.IM_RESULT_LEVEL_SRC[i, 3], GlobalConstants.IM_RESULT_LEVEL_SRC[i, 4], GlobalConstants.IM_RESULT_LEVEL_SRC[i, 5], true);
                            }
                            if ((nFrameCount > 70 && bRedrawAll) || (nFrameCount == 70))
							{
                                // The nine-digit score appears at frame 70, 13 px per digit,
                                // beside the score label.
                                int score = ddr_point;
                                int dy = nResultBaseDY + 69 + 4 + 2 + BOLD_FONT.GetHeight() / 2 - GlobalConstants.IM_RESULT_NUM_SRC[2, 0, 5] / 2;
                                int dx = nCanvasWidth / 2 - BOLD_FONT.FontStringWidth(FileManager.szString[27]) / 2 - 58 - 2 + 2 + BOLD_FONT.FontStringWidth(szScoreUpper) + 4;
                                for (int i = 8; i >= 0; i--) // Draw Score
								{
                                    int s = score % 10;
                                    if (score == 0) s = 10; // To process the case when 0 is displayed on the left-hand side
                                    DrawSubImage(nDbGraphics, nPopn_imParts[32], dx + i * 13, dy, GlobalConstants.IM_RESULT_NUM_SRC[2, s, 2], GlobalConstants.IM_RESULT_NUM_SRC[2, s, 3], GlobalConstants.IM_RESULT_NUM_SRC[2, s, 4], GlobalConstants.IM_RESULT_NUM_SRC[2, s, 5], true);
                                    score /= 10;
                                }
							}
						}
						// From frame 84 the two-part retry/menu prompt is drawn centred at the
						// footer, except for result 3.
						if ((nFrameCount == 84) || ((bRedrawAll || bRedrawMenu) && nFrameCount > 84))
                            if (nPopn_gameResult != 3)
							{
                                int xScale = bitmapFont.FontStringWidth(FileManager.szString[30]) + 2;
                                int xTScale = bitmapFont.FontStringWidth(FileManager.szString[31]) + 2;
                                int dx = nCanvasWidth / 2 - (xScale + xTScale) / 2;
                                bitmapFont.DrawStringBitmap(nDbGraphics, FileManager.szString[30], dx, nCanvasHeight - 25 + 2, Color.FromArgb(255, 255, 255), Color.FromArgb(255, 255, 255), Color.FromArgb(90, 137, 0), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
								bitmapFont.DrawStringBitmap(nDbGraphics, FileManager.szString[31], dx + xScale, nCanvasHeight - 25 + 2, Color.FromArgb(14, 14, 14), Color.FromArgb(14, 14, 14), Color.FromArgb(90, 137, 0), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
                                // The selected half is drawn again in white: the first option
                                // right after string 31, or string 33 placed after the width of
                                // "string 32/".
                                if (bRetrySelected) bitmapFont.DrawStringBitmap(nDbGraphics, FileManager.szString[32], dx + xScale, nCanvasHeight - 25 + 2, Color.FromArgb(255, 255, 255), Color.FromArgb(255, 255, 255), Color.FromArgb(90, 137, 0), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
                                else
                                {
                                    sb = sb.Remove(0, sb.Length);
                                    sb.Append(FileManager.szString[32]).Append("/");
                                    bitmapFont.DrawStringBitmap(nDbGraphics, FileManager.szString[33], dx + xScale + bitmapFont.FontStringWidth(sb.ToString()), nCanvasHeight - 25 + 2, Color.FromArgb(255, 255, 255), Color.FromArgb(255, 255, 255), Color.FromArgb(90, 137, 0), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
                                }
                                SetMenu((int)CurrentMenuState.MENUSTATE_MAINMENU, (int)MenuStates.MENU_ALL);
                            }
						break;
					case 30: // credit screen state
                        // All credit drawing is clipped to the background picture, which is
                        // centred in the canvas.
                        nDbGraphics.SetClip((nCanvasWidth - GlobalConstants.BGIMAGEWIDTH) / 2, (nCanvasHeight - GlobalConstants.BGIMAGEHEIGHT) / 2 + 1, GlobalConstants.BGIMAGEWIDTH, GlobalConstants.BGIMAGEHEIGHT - 1);

                        if (bRedrawAll) DrawSubImage(nDbGraphics, bmpGameDownloadImage, (nCanvasWidth - GlobalConstants.BGIMAGEWIDTH) / 2, (nCanvasHeight - GlobalConstants.BGIMAGEHEIGHT) / 2, 0, 0, GlobalConstants.BGIMAGEWIDTH, GlobalConstants.BGIMAGEHEIGHT, false);
                        // The credits move up one pixel per frame.
                        nCreditsScrollY--;
                        int dx2 = (nCanvasWidth - GlobalConstants.BGIMAGEWIDTH) / 2 + 1;
                        if (dx2 < 0) dx2 = 0;
                        // 48 lines of strings 90–137, 20 px apart. Only lines within the picture,
                        // or just above it, are drawn.
                        for (int lw = 0; lw < 48; lw++)
						{
                            int dy = nCreditsScrollY + lw * 20;
                            if (dy > ((nCanvasHeight - GlobalConstants.BGIMAGEHEIGHT) / 2) - bitmapFont.GetFontHeight() - 1 - 1 && dy < ((nCanvasHeight - GlobalConstants.BGIMAGEHEIGHT) / 2) + GlobalConstants.BGIMAGEHEIGHT)
							{
                                // On partial frames, the patch of picture behind each line is
                                // restored before the line is drawn one pixel higher.
                                if (!bRedrawAll) DrawSubImage(nDbGraphics, bmpGameDownloadImage, dx2, dy + 1, dx2 - (nCanvasWidth - GlobalConstants.BGIMAGEWIDTH) / 2, dy - (nCanvasHeight - GlobalConstants.BGIMAGEHEIGHT) / 2 + 1, bitmapFont.FontStringWidth(FileManager.szString[90 + lw]) + 2, bitmapFont.GetFontHeight() + 2, false);
                                bitmapFont.DrawStringBitmap(nDbGraphics, FileManager.szString[90 + lw], dx2, dy, Color.FromArgb(156, 194, 25), Color.FromArgb(156, 194, 25), Color.FromArgb(10, 10, 10), 1, 0);
							}
                            // Exit is requested once the last line has scrolled completely above
                            // the picture.
                            if (lw == 47 && (dy + bitmapFont.GetHeight()) < ((nCanvasHeight - GlobalConstants.BGIMAGEHEIGHT) / 2)) bIsExitTime = true;
						}
                        nDbGraphics.PopClip();
						break;
					case 7: // pause state
						if (bRedrawAll)
						{
                            LARGE_FONT.SetTextColor(Color.FromArgb(156, 194, 25));
                            LARGE_FONT.DrawString(nDbGraphics, FileManager.szString[34], nCanvasWidth / 2, nCanvasHeight / 2 - LARGE_FONT.GetHeight() / 2, GlobalConstants.TOP | GlobalConstants.HCENTER, false);
						}
                        break;
                    default:
                        // Do nothing
                        break;
                }
            }

            // The soft keys are drawn in untranslated canvas coordinates.
            sGraphics.Translate(-sGraphics.GetTranslateX(), -sGraphics.GetTranslateY());
            // Draw softkeys
            if (bRedrawAll || bRedrawSoftKeys)
            {
                sGraphics.SetClip(0, 0, GetWidth(), GetHeight());
                sGraphics.SetColor(0, 17, 34);
                // The soft-key bar fills the strip below nCanvasHeight: the left label at x 2, the
                // right label right-aligned 2 px from the edge.
                sGraphics.FillRect(0, nCanvasHeight, GetWidth(), GetHeight() - nCanvasHeight);
                if (drawSoftKeys[0] != null)
                {
                    softKeyFont.DrawString(sGraphics, drawSoftKeys[0], 2, nCanvasHeight, GlobalConstants.TOP | GlobalConstants.LEFT, false);
                }
                if (drawSoftKeys[1] != null)
                {
                    int w2 = softKeyFont.StringWidth(drawSoftKeys[1]);
                    softKeyFont.DrawString(sGraphics, drawSoftKeys[1], GetWidth() - w2 - 2, nCanvasHeight, GlobalConstants.TOP | GlobalConstants.LEFT, false);
                }
                sGraphics.PopClip();
                
                bRedrawSoftKeys = false;
            }

            bRedrawAll = false;
            bRedrawMenu = false;

            // Flash the screen (used when exiting/entering game)
            if (bFlashScreen)
            {
                sGraphics.SetColor(255, 255, 255);
                sGraphics.FillRect(0, 0, GetWidth(), GetHeight());
                bFlashScreen = false;
                bQueueRedrawAll = true;
                bQueueRedrawMenu = false;
            }
			return true;
		}
		
		public void SyncFps()
		{
			nEndFrameTime = CurrentTimeMillis();

			long delta = nEndFrameTime - nStartFrameTime;
			long target = 100; // 100 ms -> 10 FPS
			
			long sleepTime = 0;
			// Aims at 100 ms per frame. Under 80 ms of work it sleeps the rest, otherwise a
			// minimum of 20 ms. For example, delta 30 sleeps 70 and delta 90 sleeps 20.
			if (delta + 20L < target)
            {
                sleepTime = target - delta;
            }
            else
            {
                sleepTime = 20L;
            }
            if (sleepTime > 0L)
            {
                try
                {
                    Thread.Sleep(Convert.ToInt32(sleepTime));
                }
                catch (Exception ex)
                {
                }
            }			
		}

        /**
         * <summary>WrapperDB.StartBufferWrite(Graphics g)</summary>
         *
         * Translates image to original place in double buffer.
         */
        private void StartBufferWrite(GameGraphics g)
        {
            // A relative translation into the play box.
            g.Translate(nDbOffX, nDbOffY);
        }

        /**
         * <summary>WrapperDB.EndBufferWrite(Graphics g)</summary>
         *
         * Inverse translates image to original place in double buffer.
         */
        private void EndBufferWrite(GameGraphics g)
        {
            // Resets the translation to zero rather than undoing only the last StartBufferWrite,
            // so any earlier translation on g is removed too.
            g.Translate(-g.GetTranslateX(), -g.GetTranslateY());
        }

		/**
		 * <summary>StateEngine.HandleSoftKeyCommand()</summary>
		 *
		 * Handles what action to take when a user selects a soft key command.
		 * If the base method does not process <code>szCacheCommand</code>,
		 * the command is processed here according to the current state and
		 * <code>szCacheCommand</code> is then set to null.
		 * Do not attempt to render or draw by any means whatsoever from within
		 * this method.
		 *
		 */
		public bool HandleSoftKeyCommand()
        {
            // The switch runs only when the base class did not process szCacheCommand.
            if (!base.HandleSoftKeyCommand())
            {
                switch(nCurrentState)
                {
                    case 6: // splash screen
                        // On the splash, label 0 answers an open dialog and label 2 opens the exit
                        // dialog.
                        if (szCacheCommand.Equals(GlobalConstants.SOFTKEYLABELS[0])) ActivateConfirmDialog();
                        if (szCacheCommand.Equals(GlobalConstants.SOFTKEYLABELS[2])) DisplayConfirmDialog(STATE_EXIT);
                        break;
                    case 8: // menus
                    case 9:
                    case 10:
                    case 11:
                    case 14:
                        // In menus, label 0 answers the dialog if one is open, otherwise it
                        // activates the selected item.
                        if (szCacheCommand.Equals(GlobalConstants.SOFTKEYLABELS[0])) if (bIsDialogActive) ActivateConfirmDialog(); else ActivateMenu();
                        break;
                    case 12: // key config and about
                    case 13:
                        if (szCacheCommand.Equals(GlobalConstants.SOFTKEYLABELS[1])) PopState();
                        break;
                    case 22: // game play
                        // During play, label 5 opens the pause menu (state 14).
                        if (szCacheCommand.Equals(GlobalConstants.SOFTKEYLABELS[5])) ChangeState(14, true);
                        break;
                    case 29: // results view
                        if (szCacheCommand.Equals(GlobalConstants.SOFTKEYLABELS[0]))
                        {
                            // On the results screen, label 0 confirms the current retry/menu
                            // choice at once, without the 84-frame wait that applies to keys.
                            if (bRetrySelected) ChangeState(15, true); else ChangeState(4, true);
                        }
                        break;
                    case 7: // pause
                        if (szCacheCommand.Equals(GlobalConstants.SOFTKEYLABELS[1]))
                        {
                            // Leaving pause state 7 restores the menu flags before going back to
                            // the previous state.
                            SetMenu((int)MenuStates.MENU_ALL, (int)MenuStates.MENU_ALL);
                            PopState();
                        }
                        break;
                    case 30: // credits
                        if (szCacheCommand.Equals(GlobalConstants.SOFTKEYLABELS[1])) bIsExitTime = true;
                        break;

                    // Deal with all non handlers gracefully
                    case 15:
                    case 16:
                    case 17:
                    case 18:
                    case 19:
                    case 20:
                    case 21:
                        break;
                }
                // Cleared whenever this method processes the command, so it is never handled
                // twice.
                szCacheCommand = null;
            }
            return true;
        }

        /**
         * <summary>GameEngine.Pause()</summary>
         *
         * This function pauses the game mid-play.
         */
        public void Pause()
        {
            // Skips states -2, 7 and 14, and also skips when 7 or 14 is already queued, so
            // repeated idle or hide events pause only once.
            if (nCurrentState != -2 && nCurrentState != 14 && nCurrentState != 7
                && nNextState != 7 && nNextState != 14)
            {
                SoundPlayer.S_StopMusic();
                // Play goes to the pause menu; any other state goes to the plain pause screen 7.
                if (nCurrentState == 22) ChangeState(14, true); else ChangeState(7);
            }
        }

        /**
         * <summary>GameEngine.Cleanup()</summary>
         *
         * Called internally when the application exits.
         */
        public void Cleanup()
        {
            // Releases the text layout, the font image, the parts images, the pictures, the sound
            // manager reference and the regions. Any error during release is swallowed.
            try
            {
                Free();

                // Free bitmap font loaded image
                bitmapFont.BitmapFontCleanup();
                bitmapFont = null;

                // Free all our parts image
                for (int ix = 0; ix < 33; ix++) nPopn_imParts[ix] = null;

                // Frees the background image
                if(bmpGameDownloadImage != null)
				{
					bmpGameDownloadImage.Dispose();
					bmpGameDownloadImage = null;
				}
				if (bmpLogoImage != null)
				{
					bmpLogoImage.Dispose();
					bmpLogoImage = null;
				}
				if (gameBackground != null)
				{
					gameBackground.Dispose();
					gameBackground = null;
				}
                if (SoundPlayer.sndManager != null) SoundPlayer.sndManager = null;
                if (reg != null)
                {
                    reg.Dispose();
                    reg = null;
                }
                if (regclip != null)
                {
                    regclip.Dispose();
                    regclip = null;
                }
            }
            catch (Exception) { /* ignore any error that might happen when freeing resources */ }
        }

		/**
		 * <summary>StateEngine.SetProgressScale(int totalProgress)</summary>
		 *
		 * Defines the scale/unit of measurement used to indicate how far a
		 * task is from being completed.
		 */
		private void SetProgressScale(int totalProgress)
		{
			// Sets the total number of steps, empties the bar and queues its redraw.
			nProgressScale = totalProgress;
			nCurProgress = 0;
            bQueueRedrawMenu = true;
		}

		/**
		 * <summary>StateEngine.UpdateProgress()</summary>
		 *
		 * Updates the progress by one unit of measurement.
		 */
		private void UpdateProgress()
		{
			nCurProgress++;
			bQueueRedrawMenu = true;
		}

		/**
		 * <summary>StateEngine.DrawProgress(Graphics g)</summary>
		 *
		 * Renders the current progress.
		 */
		private void DrawProgress(GameGraphics g)
        {
            try
            {
                if (bRedrawAll || bRedrawMenu)
                {
                    if (bRedrawAll)
                    {
                        if (bIsInitialising)
                        {
                            bitmapFont.SetTextColor(Color.White);
                            bitmapFont.DrawString(g, "dance dance", nCanvasWidth / 2, 12, GlobalConstants.TOP | GlobalConstants.HCENTER, false);
                            bitmapFont.DrawString(g, "revolution", nCanvasWidth / 2, 12 + bitmapFont.GetHeight(), GlobalConstants.TOP | GlobalConstants.HCENTER, false);
                            bitmapFont.DrawString(g, "©\u200B 1998 2008", nCanvasWidth / 2, 12 + (bitmapFont.GetHeight() * 3), GlobalConstants.TOP | GlobalConstants.HCENTER, false);
                            bitmapFont.DrawString(g, "garvetra", nCanvasWidth / 2, 12 + (bitmapFont.GetHeight() * 4), GlobalConstants.TOP | GlobalConstants.HCENTER, false);
                            bitmapFont.SetTextColor(Color.White);
                            bitmapFont.DrawString(g, FileManager.szString[35], nCanvasWidth / 2, nCanvasHeight - 20 - (bitmapFont.GetHeight() + bitmapFont.GetHeight() / 3), GlobalConstants.TOP | GlobalConstants.HCENTER, false);
                        }
                        else
                        {
                            DrawTitle(g);
                            bitmapFont.SetTextColor(Color.White);
                            bitmapFont.DrawString(g, FileManager.szString[36], nCanvasWidth / 2, nCanvasHeight - 20 - (bitmapFont.GetHeight() + bitmapFont.GetHeight() / 3), GlobalConstants.TOP | GlobalConstants.HCENTER, false);
                        }
                    }
                    // Percent done, e.g. 3 of 5 gives 60, then a bar of (width − 20) × 60 / 100 −
                    // 1 px, which is 131 for a 240 px canvas. A scale of 0 throws
                    // DivideByZeroException; the empty catch swallows it, so nothing after that
                    // point is drawn.
                    int hp = nCurProgress * 100 / nProgressScale;
                    int px = 10;
                    g.SetColor(Color.White);
                    g.DrawRect(px - 1, nCanvasHeight - 20, nCanvasWidth - px * 2, 10);
                    g.SetColor(Color.FromArgb(156, 198, 24));
                    g.FillRect(px, nCanvasHeight - 20 + 1, (nCanvasWidth - px * 2) * hp / 100 - 1, 9);
                }
            }
            catch (System.Exception ex)
            {
            }
		}

		/*
		 * 	override ActivateMenu()
		 */
		public void ActivateMenu()
        {
            // Main Menu Mode Select
            int tempMenuState = nMenu[nCurrentMenuItem];
            // Items that open a screen react only to non-horizontal keys, so left/right on them
            // does nothing. Value items (48, 49, 50, 65, 66) cycle instead.
            if (tempMenuState == 38) // GAME MENU
            {
                if (lastProcessedKey != (int)KeyList.LEFT && lastProcessedKey != (int)KeyList.NUMERAL4 && lastProcessedKey != (int)KeyList.RIGHT && lastProcessedKey != (int)KeyList.NUMERAL6) ChangeState(9);
            }
            else if (tempMenuState == 39) // SCORE RANKING
            {
                if (lastProcessedKey != (int)KeyList.LEFT && lastProcessedKey != (int)KeyList.NUMERAL4 && lastProcessedKey != (int)KeyList.RIGHT && lastProcessedKey != (int)KeyList.NUMERAL6) ChangeState(10);
            }
            else if (tempMenuState == 68 || tempMenuState == 69 || tempMenuState == 70) // SELECT DIFFICULTY
            {
                if (lastProcessedKey != (int)KeyList.LEFT && lastProcessedKey != (int)KeyList.NUMERAL4 && lastProcessedKey != (int)KeyList.RIGHT && lastProcessedKey != (int)KeyList.NUMERAL6)
                {
                    // Picking a difficulty starts the background music and loads the game through
                    // states 15–18.
                    SoundPlayer.S_PlayMusic((int)MusicList.BACKGROUND_MUSIC, false);
                    gameLevel = nCurrentMenuItem;
                    ChangeState(15);
                }
            }
            else if (tempMenuState == 40) // SETTINGS
            {
                if (lastProcessedKey != (int)KeyList.LEFT && lastProcessedKey != (int)KeyList.NUMERAL4 && lastProcessedKey != (int)KeyList.RIGHT && lastProcessedKey != (int)KeyList.NUMERAL6) ChangeState(11);
            }
            else if (tempMenuState == 41) // KEY CONFIG
            {
                if (lastProcessedKey != (int)KeyList.LEFT && lastProcessedKey != (int)KeyList.NUMERAL4 && lastProcessedKey != (int)KeyList.RIGHT && lastProcessedKey != (int)KeyList.NUMERAL6) ChangeState(12);
            }
            else if (tempMenuState == 42) // ABOUT
            {
                if (lastProcessedKey != (int)KeyList.LEFT && lastProcessedKey != (int)KeyList.NUMERAL4 && lastProcessedKey != (int)KeyList.RIGHT && lastProcessedKey != (int)KeyList.NUMERAL6) ChangeState(13);
            }
            else if (tempMenuState == 44) // BACK TO PLAYING
            {
                if (lastProcessedKey != (int)KeyList.LEFT && lastProcessedKey != (int)KeyList.NUMERAL4 && lastProcessedKey != (int)KeyList.RIGHT && lastProcessedKey != (int)KeyList.NUMERAL6)
                {
                    // Returning from the pause menu replays from the recorded entries when there
                    // are any, then goes straight back to play.
                    SetReplayingGame();
                    ChangeState(22, true);
                }
            }
            else if (tempMenuState == 45) // EXIT TO TOP MENU
            {
                // Leaving to the top menu and exiting both ask for confirmation first, with states
                // 4 and STATE_EXIT as the targets.
                if (lastProcessedKey != (int)KeyList.LEFT && lastProcessedKey != (int)KeyList.NUMERAL4 && lastProcessedKey != (int)KeyList.RIGHT && lastProcessedKey != (int)KeyList.NUMERAL6) DisplayConfirmDialog(4);
            }
            else if (tempMenuState == 43) // EXIT
            {
                if (lastProcessedKey != (int)KeyList.LEFT && lastProcessedKey != (int)KeyList.NUMERAL4 && lastProcessedKey != (int)KeyList.RIGHT && lastProcessedKey != (int)KeyList.NUMERAL6) DisplayConfirmDialog(STATE_EXIT);
            }
            // Misc selectables
            else if (tempMenuState == 48)
            {
                // Difficulty cycles through 0–3. Left or 4 steps back using (4 + d − 1) % 4 so
                // that 0 wraps to 3; any other key steps forward, 3 to 0.
                if (lastProcessedKey == (int)KeyList.LEFT || lastProcessedKey == (int)KeyList.NUMERAL4) resData[(int)SaveBufferOffsets.FILE_SETTINGS_DIFF] = (byte)((4 + resData[(int)SaveBufferOffsets.FILE_SETTINGS_DIFF] - 1) % 4);
                else resData[(int)SaveBufferOffsets.FILE_SETTINGS_DIFF] = (byte)((resData[(int)SaveBufferOffsets.FILE_SETTINGS_DIFF] + 1) % 4);
                bQueueRedrawMenu = true;
            }
            else if (tempMenuState == 65)
            {
                // Song cycles through 0–10 the same way, and LoadMusic then reloads the title and
                // that song's high score.
                if (lastProcessedKey == (int)KeyList.LEFT || lastProcessedKey == (int)KeyList.NUMERAL4) resData[(int)SaveBufferOffsets.FILE_SETTINGS_MUSIC] = (byte)((11 + resData[(int)SaveBufferOffsets.FILE_SETTINGS_MUSIC] - 1) % 11);
                else resData[(int)SaveBufferOffsets.FILE_SETTINGS_MUSIC] = (byte)((resData[(int)SaveBufferOffsets.FILE_SETTINGS_MUSIC] + 1) % 11);
                LoadMusic();
                bQueueRedrawMenu = true;
            }
            else if (tempMenuState == 66)
			{
                // Background cycles through 0–2. The picture is dropped so the next
                // CreateGameDownloadImage loads the new choice.
                if (lastProcessedKey == (int)KeyList.LEFT || lastProcessedKey == (int)KeyList.NUMERAL4) resData[(int)SaveBufferOffsets.FILE_SETTINGS_BG] = (byte)((3 + resData[(int)SaveBufferOffsets.FILE_SETTINGS_BG] - 1) % 3);
                else resData[(int)SaveBufferOffsets.FILE_SETTINGS_BG] = (byte)((resData[(int)SaveBufferOffsets.FILE_SETTINGS_BG] + 1) % 3);
                bmpGameDownloadImage = null;
                bQueueRedrawMenu = true;
			}
            else if (tempMenuState == 49)
			{
                // The 0/1 flag flips with any key.
                resData[(int)SaveBufferOffsets.FILE_SETTINGS_CONFIRM] = (byte)((resData[(int)SaveBufferOffsets.FILE_SETTINGS_CONFIRM] + 1) % 2);
                bQueueRedrawMenu = true;
			}
            else if (tempMenuState == 50)
			{
                // Volume cycles through 0–8, with left from 0 wrapping to 8, and is applied to the
                // sound player as a percentage.
                if (lastProcessedKey == (int)KeyList.LEFT || lastProcessedKey == (int)KeyList.NUMERAL4) resData[(int)SaveBufferOffsets.FILE_SETTINGS_VOLUME] = (byte)((9 + resData[(int)SaveBufferOffsets.FILE_SETTINGS_VOLUME] - 1) % 9);
                else resData[(int)SaveBufferOffsets.FILE_SETTINGS_VOLUME] = (byte)((resData[(int)SaveBufferOffsets.FILE_SETTINGS_VOLUME] + 1) % 9);
                SoundPlayer.S_SetVolumeLevel((resData[(int)SaveBufferOffsets.FILE_SETTINGS_VOLUME] * 100) / 8);
                bQueueRedrawMenu = true;
            }
            else if (tempMenuState == 46) // BACK
			{
                if (lastProcessedKey != (int)KeyList.LEFT && lastProcessedKey != (int)KeyList.NUMERAL4 && lastProcessedKey != (int)KeyList.RIGHT && lastProcessedKey != (int)KeyList.NUMERAL6) PopState();
            }
            // Settings buffer flush
			if(bQueueRedrawMenu) FileManager.SaveSettings(resData);
		}

        /**
         * <summary>GameEngine.LoadImage(String szFileName)</summary>
         * Helper menu to reduce coding errors.
         * <param name="szFileName">the name of the image file in res/</param>
         * <returns>Helper function that loads an image as a Bitmap</returns>
         */
        private Bitmap LoadImage(string szFileName)
		{
            // Returns null when the file cannot be loaded, so callers check for null before
            // drawing.
            Bitmap bmp = null;
            try
			{
                bmp = new Bitmap(GlobalConstants.APP_PATH + "/res/" + szFileName);
            }
            catch (System.Exception ex)
			{
			}
			return bmp;
        }

		/**
		 * <summary>StateEngine.CreateGameDownloadImage()</summary>
		 *
		 * Checks if the Game Download Image has not been loaded and if not, loads the
		 * default game download image.
		 */
		private void CreateGameDownloadImage()
		{
			// Loads only when no picture is held, so the same background stays across retries
			// until the setting changes.
			if (bmpGameDownloadImage == null)
			{
				try
				{
					bmpGameDownloadImage = LoadImage(GlobalConstants.BACKGROUNDIMAGEFILEREFS[resData[(int)SaveBufferOffsets.FILE_SETTINGS_BG]]);
				}
				catch(Exception ex)
				{
				}
			}
		}

		/**
		 * <summary>StateEngine.LoadPartsImage(String szFileName)</summary>
		 *
		 * Loads a parts image into an existing image buffer.
		 */
		private void LoadPartsImage(String szFileName) 
        {
            // Finds the slot by the file's position in ALLIMAGEFILEREFS (C# == compares string
            // values). An already filled slot is kept. A name not in the list leaves ix at 33,
            // which is outside nPopn_imParts and throws.
            int ix = 0;
            for (; ix < 33; ix++ )
				if(szFileName == GlobalConstants.ALLIMAGEFILEREFS[ix]) break;
            if (nPopn_imParts[ix] == null) nPopn_imParts[ix] = LoadImage(szFileName);
        }

		/**
		 * <summary>StateEngine.DeleteAllPartsImage()</summary>
		 *
		 * Removes all parts images
		 */
		private void DeleteAllPartsImage()
		{
			for (int i = 0; i < 33; i++)
			{
				DeletePartsImage(i);
			}
		}

		/**
		 * <summary>StateEngine.DeletePartsImage(int nIdx)</summary>
		 *
		 * Removes a parts image.
		 */
		private void DeletePartsImage(int nIdx)
		{
            // Only drops the reference; the bitmap is not disposed here.
            nPopn_imParts[nIdx] = null;
		}

        /**
         * <summary>GameEngine.AppendNumberString(StringBuilder sb, int number, int numberLength)</summary>
         *
         * Appends a number padded with leading zeros to a fixed number of digits
         *
         * <param name="sb"><code>StringBuilder</code> to append the output to</param>
         * <param name="number">the number to convert to a string and append</param>
         * <param name="numberLength">expected number of digits in the output <code>StringBuilder</code></param> 
         */
        private void AppendNumberString(System.Text.StringBuilder sb, int number, int numberLength)
		{
            int insertionPoint = sb.Length;
            // Each new digit is inserted at the same point, so digits end up in order and the
            // result is zero-padded. For example, 1234 with length 9 gives 000001234, and 12345
            // with length 3 keeps only 345.
            for (int i = numberLength - 1; i >= 0; i--) { sb.Insert(insertionPoint, Convert.ToString(number % 10)); number /= 10; }
		}

		/*
		 * 	nextPlayInit()
		 */
		private void RecordedPlayInit()
		{
			bIsReplayingGame = false;
			// Only arrows 0–6 are reset, and -1 marks an empty recording.
			for (int i = 0; i < 7; i++) nRecordedPlay[i] = -1;
			nCurRecordedEntry = -1;
		}

		/*
		 * 	nextPlayIn()
		 */
		private void RecordedPlayIn(int resultArrow, int resultType)
		{
			// Stores the mapped result type per arrow, overwriting any earlier entry for that
			// arrow.
			nRecordedPlay[resultArrow] = GlobalConstants.RESULT_TYPES[resultType];
			nCurRecordedEntry++;
		}

		/*
		 * 	nextPlayCheck()
		 */
		private bool RecordedPlayCheck(int resultArrow, int resultType)
		{
			// A playback entry counts only when the new result has the same type as the recorded
			// one.
			if (nRecordedPlay[resultArrow] == GlobalConstants.RESULT_TYPES[resultType])
			{
				nCurPlaybackEntry++;
				return true;
			}
			else return false;
		}

		/*
		 * 	nextPlay
		 */
		private void SetReplayingGame()
		{
            // Replay is possible only when at least one entry was recorded. The replay length is
            // the count of entries (index + 1), and the game state is reset before it.
            if (nCurRecordedEntry >= 0)
			{
				bIsReplayingGame = true;
				nCurPlaybackEntry = 0;
				nFinishedPlaybackEntry = nCurRecordedEntry + 1;
				InitialiseGameStart();
			}
			else bIsReplayingGame = false;
		}

		/*
		 * 	Inits the songs
		 */
		private void LoadMusic()
		{
            // The song index comes from the saved setting. If reading the file fails, asiRawData
            // and the title keep their previous values.
            nCurMusicIndex = resData[(int)SaveBufferOffsets.FILE_SETTINGS_MUSIC];
			try
			{
                this.asiRawData = FileManager.ReadMusicFile(this.asiList[nCurMusicIndex]);
                this.musicName.Remove(0, this.musicName.Length);
				// The title is bytes 1–30 of the step file, taken as chars, then trimmed and
				// lower-cased.
				for (int i = 1; i < 31; i++) this.musicName.Append((char)asiRawData[i]);
                string temp1 = this.musicName.ToString().Trim().ToLower();
                this.musicName.Remove(0, this.musicName.Length);
                this.musicName.Append(temp1);
			}
			catch (System.Exception ex)
			{
			}
            nMusicNameLen = bitmapFont.StringWidth(this.musicName.ToString());
            // The high score is unpacked as big-endian bytes from FILE_SETTINGS_SCORE + song × 4.
            // For example, 00 0F 42 40 gives 1000000.
            nMusicHighScore = ((resData[((int)SaveBufferOffsets.FILE_SETTINGS_SCORE + (nCurMusicIndex * 4))] & 0xff) << 24) | ((resData[((int)SaveBufferOffsets.FILE_SETTINGS_SCORE + (nCurMusicIndex * 4) + 1)] & 0xff) << 16) | ((resData[((int)SaveBufferOffsets.FILE_SETTINGS_SCORE + (nCurMusicIndex * 4) + 2)] & 0xff) << 8) | (resData[((int)SaveBufferOffsets.FILE_SETTINGS_SCORE + (nCurMusicIndex * 4) + 3)] & 0xff);
        }

		/*
		 * 	Draw Caching Area
		 */
		private void CacheArea(GameGraphics g, int dx, int dy, int w, int h)
		{
			// Rectangles beyond the 30th are silently dropped.
			if (nDrawCachePosition < 30)
			{
				nDrawCache[nDrawCachePosition, 0] = dx;
				nDrawCache[nDrawCachePosition, 1] = dy;
				nDrawCache[nDrawCachePosition, 2] = w;
				nDrawCache[nDrawCachePosition++, 3] = h;
			}
		}

		/*
		 *  This is the main logic function executed on initialise
		 */
		private void InitialiseGameStart()
		{
			try
			{
				/* Result var reset */
                int i;
				// Resets the seven counts, combo, score, gauge and result before each start or
				// replay.
				for(i = 0; i < 7; i++) nPopn_rsCou[i] = 0;
				nPopn_cbCnt = 0;
				nPopn_cbCntMax = 0;
				bPopn_cbChg = true;
				ddr_point = 0;
				nPopn_ptChg = 1;
				nPopn_pttm = 1;
				nPopn_compFlag = 1;
				nPopn_mtVal[2] = 0;
				// The starting gauge level depends on the difficulty: 13, 11 or 9 for levels 0, 1
				// and 2, out of a maximum of 24.
				nPopn_mtVal[1] = 13 - gameLevel * 2;
				bPopn_mtChg = true;
				nPopn_chrCounter = 0;
				nPopn_chrCounter2 = -1;
                nPopn_gameResult = -1;
				ddr_resultBuffer[1] = -1;
				for (i = 0; i < 4; i++)
				{
					ddr_nagaoshiStatus[i,1] = -1;
					ddr_nagaoshiStatus[i,2] = 1;
				}
                for (i = 0; i < 200; i++)
				{
					asi[i,0] = -1;
					asi[i,1] = -1;
					asi[i,2] = 8;
				}
				/* Result var reset */

				if (gameBackground != null) ClearGameVariables();
				bg = new GameGraphics();
				gameBackground = new Bitmap(GetWidth(), GetHeight());
				tempG = Graphics.FromImage(gameBackground);
				bg.SetGraphics(tempG, 0, 0, gameBackground.Width, gameBackground.Height);
				bg.SetColor(Color.FromArgb(0, 0, 0));
				bg.FillRect(0, 0, gameBackground.Width, gameBackground.Height);
				// The static background is drawn into this buffer once per game, not every frame.
				LoadGameBackground();

                // Port-land support
                int nArrowHeight;
                // Writes the shared arrow offset: −35 from the play width in landscape, +5 from
                // the play height in portrait. For example, a 320 wide box gives 285.
                if (!DDR.bPotrait)
                {
                    GlobalConstants.ARROW_START_OFFSET = -35;
                    nArrowHeight = nDbWidth + GlobalConstants.ARROW_START_OFFSET;
                }
                else { 
                    GlobalConstants.ARROW_START_OFFSET = 5;
                    nArrowHeight = nDbHeight + GlobalConstants.ARROW_START_OFFSET;
                }
                reg = DDR.ddrGraphics.Clip;
                // regclip keeps the form's clip origin and width but limits its height to the
                // arrow area.
                regclip = new Region(new Rectangle(Convert.ToInt32(DDR.ddrGraphics.ClipBounds.X), Convert.ToInt32(DDR.ddrGraphics.ClipBounds.Y), Convert.ToInt32(DDR.ddrGraphics.ClipBounds.Width), nArrowHeight));
            } catch (System.Exception) {
                // Any failure while building the game buffer is reported as a system error.
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errSystemError);
            }
		}

		/*
		 *  GetAnimCounter()
         *  
         *  Returns the animation frame of the arrow holder.
		 */
        private int GetAnimCounter()
		{
            // Cycles through 0–3, changing every 3 frames: frames 0–2 give 0 and frames 9–11 give
            // 3.
            return (nFrameCount / 3) % 4;
		}

		/*
		 *  StartMusic()
		 */
		private void StartMusic()
		{
            stepFlg = true;
            SoundPlayer.S_isPlaying = true;
            // For example, bytes 1 and 44 give (256 + 44) × 10 = 3000 ms.
            delayTime = (asiRawData[31] * 0x100 + (asiRawData[32] & 0xff)) * 10;

            // Both values use the delay reduced by a fifth per nPopnSpeed step. With delay 3000
            // and speed 0, deleteTime is 99000 / 184 = 538 and asiSpd is 12058624 / 3000 = 4019;
            // speed 1 uses 2400 and gives 430 and 5024.
            deleteTime = (33 * (delayTime - (delayTime / 5) * nPopnSpeed)) / 184;
            asiSpd = 12058624 / (delayTime - (delayTime / 5) * nPopnSpeed);

            // Step records start 99 bytes in, plus the offset stored in byte 98.
            nAsiRawDataPtr = asiRawData[98] & 0xff;
            nAsiRawDataPtr += 99;

            int nidx = nAsiRawDataPtr;
            asiCount = 0;
            // Each record is 4 bytes: 2 skipped bytes, a marker byte (1 ends the scan), then a
            // data byte. A record counts when its low 4 bits are 1–4 and bits 4–5 are at most
            // gameLevel; for example, 0x13 counts for levels 1 and 2.
            while (true) {
                nidx += 2;
                if ((asiRawData[nidx++] & 0xff) == 1) break;
                int d = (asiRawData[nidx++] & 0xff);
                int am1 = d & 15;
                int am2 = d >> 4;
                am2 &= 3;
                if (am1 > 0 && am1 <= 4 && am2 <= gameLevel) asiCount++;
            }

            for (int ix = 0; ix < 200; ix++)
            {
                asi[ix,0] = -1;
                asi[ix,1] = -1;
                asi[ix,2] = 8;
            }
            currentIndex = 0;
            currentTime = 0;
            // Places the steps due at time 0 before the music and the clock start.
            StepdataProc();
            SoundPlayer.S_PlayMusic(resData[(int)SaveBufferOffsets.FILE_SETTINGS_MUSIC], true);
            // The start time is taken after playback begins; RunState later re-anchors it to the
            // sound player's start time when that is reported.
            startTime = CurrentTimeMillis();
        }
		

		/*
		 *  FindArrow()
		 */
		private void FindArrow(int arrowDir)
		{
			// Finds the step of this direction closest to currentTime within ±400 ms. targetArrow
			// stays -1 when none qualifies. diffTime is the step time minus currentTime: positive
			// means the press came early. Equal distances go to the later slot.
			diffTime = 65535;
			minTime = 65535;
			targetArrow = -1;
			for (int i = 0; i < 200; i++)
			{
				if (asi[i,2] != arrowDir) continue;
				tmpTime = asi[i, 1] - currentTime;
				if (minTime < Math.Abs(tmpTime)) continue;
				if (tmpTime > -400 && tmpTime < 400)
                {
                    diffTime = tmpTime;
                    minTime = Math.Abs(tmpTime);
                    targetArrow = i;
                }
			}
		}

		/*
		 *	Popn Add Point
		 */
		private void Popn_Add_Point(int hyouka, int combo)
		{
			// Nagaoshi Status Check
			int nagaoshiStat = 1;
			// With every lane's status at 1 the AND stays 1; any lane at 0 doubles the combo
			// factor.
			for (int i = 0; i < 4; i++) nagaoshiStat &= ddr_nagaoshiStatus[i,2];
            if (nagaoshiStat == 0) combo *= 2;
			ddr_point += GlobalConstants.DDR_POINTLIST[hyouka] * combo;
			// The cap keeps the score within the nine digits drawn on the results screen.
			if (ddr_point > 999999999) ddr_point = 999999999;
			nPopn_ptChg += 15;
		}

		/*
		 *	Popn Pwr Increase
		 */
		private void Popn_IncMeter(int count)
		{
			// Four increments raise the gauge by one level, up to 24. The pixel width [0] is
			// updated only while the level stays below the cap.
			nPopn_mtVal[2] += count;
			if(nPopn_mtVal[2] >= 4)
			{
				nPopn_mtVal[2] -= 4;
				nPopn_mtVal[1]++;
				if (nPopn_mtVal[1] > 24) nPopn_mtVal[1] = 24;
                else nPopn_mtVal[0] = 48 * nPopn_mtVal[1] / 24;
            }
			bPopn_mtChg = true;
		}

        /*
         *	Popn Power Decrease
         */
        private void Popn_DecMeter(int count)
        {
            // Any decrease throws away the partial increments. The width is 2 px per level, e.g.
            // level 13 gives 26.
            nPopn_mtVal[2] = 0;
            nPopn_mtVal[1] -= count;
            if (nPopn_mtVal[1] < 0) nPopn_mtVal[1] = 0;
            nPopn_mtVal[0] = 48 * nPopn_mtVal[1] / 24;
            bPopn_mtChg = true;
        }
        
		/*
		 *	Popn_CheckResult
		 */
		private void CheckResult()
		{
			// Nothing is ranked after a failed game, or when the first five counts are all 0, so
			// ddr_scoreDispRank keeps its earlier value then.
			if (nPopn_gameResult == 0) return;
			int rsCou = 0;
            for (int i = 0; i < 5; i++) rsCou += nPopn_rsCou[i];
			if (rsCou == 0) return;
			// Ranks 0 and 1 need 95% and 90% of the first count. Ranks 2–5 use the first two
			// counts together at 85, 80, 65 and 50%. For example, 86 + 6 of 100 with 90 as first
			// count gives rank 1.
			if ((nPopn_rsCou[0] * 100) / rsCou >= 95) ddr_scoreDispRank = 0;
			else if ((nPopn_rsCou[0] * 100) / rsCou >= 90) ddr_scoreDispRank = 1;
			else if ((nPopn_rsCou[0] + nPopn_rsCou[1]) * 100 / rsCou >= 85) ddr_scoreDispRank = 2;
			else if ((nPopn_rsCou[0] + nPopn_rsCou[1]) * 100 / rsCou >= 80) ddr_scoreDispRank = 3;
			else if ((nPopn_rsCou[0] + nPopn_rsCou[1]) * 100 / rsCou >= 65) ddr_scoreDispRank = 4;
			else if ((nPopn_rsCou[0] + nPopn_rsCou[1]) * 100 / rsCou >= 50) ddr_scoreDispRank = 5;
			else ddr_scoreDispRank = 6;
			if (nPopn_gameResult == 1 && !StateEngine.bCheatModeActive)
			{
                // A cleared song with rank 0–2 outside cheat mode becomes result 3, which leads
                // from the results to the credits.
                if (ddr_scoreDispRank == 0 || ddr_scoreDispRank == 1 || ddr_scoreDispRank == 2) nPopn_gameResult = 3;
			}
        }

		private void DrawSubImage(GameGraphics g, Bitmap img, int dx, int dy, int sx, int sy, int w, int h, bool Transparency)
		{
            // The flag selects the transparent draw overload or the one called with false.
            if (Transparency) g.DrawImage(img, dx, dy, sx, sy, w, h);
            else g.DrawImage(img, dx, dy, sx, sy, w, h, false);
        }

		private void DrawTitle(GameGraphics g)
		{
            // The title image is drawn top-centred, only when it has been loaded.
            if (nPopn_imParts[0] != null)
                DrawSubImage(g, nPopn_imParts[0], nCanvasWidth / 2 - nPopn_imParts[0].Width / 2, 0, 0, 0, nPopn_imParts[0].Width, nPopn_imParts[0].Height, false);
        }

		private void DrawResultsBackground(GameGraphics g, int cx, int cy, int cw, int ch)
		{
			g.SetClip(cx, cy, cw, ch);
            // Tiles are restricted to the middle band between the header (font height + 24) and
            // the status bar above the 25 px footer.
            g.ClipRect(0, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4, nCanvasWidth, nCanvasHeight - (bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4) - 25 - (bitmapFont.GetHeight() + 2));
            g.SetColor(61, 102, 1);
            for (int x = 0, termX = nCanvasHeight - (bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4) - 25 - (bitmapFont.GetHeight() + 2); x < termX; x += back.Height)
                g.GetGraphics().DrawImage(back, new Rectangle(0, x + (bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4), nCanvasWidth, back.Height));
			g.PopClip();

            g.SetColor(37, 59, 1);
            // The status bar is always repainted; the header and footer decoration only on a full
            // redraw.
            g.FillRect(0, nCanvasHeight - 25 - (bitmapFont.GetHeight() + 2), nCanvasWidth, bitmapFont.GetHeight() + 2);
            if (bRedrawAll)
            {
                g.SetColor(244, 251, 147);
                g.FillRect(0, 0, nCanvasWidth, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4);
                g.SetColor(244, 251, 147);
                g.FillRect(0, nCanvasHeight - 25, nCanvasWidth, 25);
                g.SetColor(149, 199, 47);
                // Stripes 36 px wide every 37 px along both the header and the footer.
                for (int i = 0; i < nCanvasWidth; i += 37)
				{
                    g.FillRect(i, 2, 36, 7);
                    g.FillRect(i, nCanvasHeight - 25 + 25 - 2 - 7, 36, 7);
				}
                g.SetColor(149, 199, 47);
                g.FillRect(0, 11, nCanvasWidth, 3);
                g.FillRect(0, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 - 2 - 2, nCanvasWidth, 2);
                g.SetColor(149, 199, 47);
                g.FillRect(0, nCanvasHeight - 25 + 1, nCanvasWidth, 9);
                g.FillRect(0, nCanvasHeight - 25 + 9 + 2, nCanvasWidth, 3);
                g.SetColor(149, 199, 47);
                for (int ix = 0; ix < 4; ix++)
                {
                    g.DrawLine(10 + ix, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 - 2 - 2 - 2, 10 + ix + 4, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 - 2 - 2 - 2 - (bitmapFont.GetFontHeight() + 2));
                    g.DrawLine(18 + ix, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 - 2 - 2 - 2, 18 + ix + 4, bitmapFont.GetFontHeight() + 2 + 7 + 6 + 3 + 2 + 4 - 2 - 2 - 2 - (bitmapFont.GetFontHeight() + 2));
                }
            }
            g.PopClip();
		}

        // Draws a string in the highlighted or normal menu colour
        private void DrawHighlightedString(GameGraphics g, string str, int dx, int dy, int anchor, bool isHighlighted)
        {
            if (isHighlighted) bitmapFont.SetTextColor(Color.FromArgb(156, 194, 25)); else bitmapFont.SetTextColor(Color.FromArgb(37, 59, 1));
            bitmapFont.DrawString(g, str, dx, dy, anchor, false);
        }

        // Decreases the draw counter in drawScrollText until the next text looping begins
        private void DrawScrollText(GameGraphics g, string str, int scrollWidth, int xPos, int yPos)
        {
            // When the text has moved entirely left of xPos, it restarts just past the right edge;
            // it moves 2 px per call.
            if (nScrollDrawCounter + bitmapFont.StringWidth(str) < xPos) nScrollDrawCounter = scrollWidth + 2; // Loops displaying the text again
            // Decrease status counter as much as scroll text dy is needed
            nScrollDrawCounter -= 2;
            g.SetClip(xPos, yPos, scrollWidth, bitmapFont.GetHeight());
            bitmapFont.DrawString(g, str, xPos + nScrollDrawCounter, yPos, GlobalConstants.TOP | GlobalConstants.LEFT, false);
            g.PopClip();
        }

        // Draws one slice of the screen transition
        private void DrawTransition(GameGraphics g, int x, int y, int blackSide, int startIdx)
        {
            Rectangle origClip = Rectangle.Empty;
            // In landscape, drawing is limited to a centred area |width − height| narrower and
            // TRANSITION_OFFSET shorter, and the original clip is restored at the end.
            int tRate = Math.Abs(GetWidth() - GetHeight());
            int patchW = GlobalConstants.TRANSITION_OFFSET;
            if (!DDR.bPotrait)
            {
                origClip = new Rectangle(Convert.ToInt32(DDR.ddrGraphics.ClipBounds.X), Convert.ToInt32(DDR.ddrGraphics.ClipBounds.Y), Convert.ToInt32(DDR.ddrGraphics.ClipBounds.Width), Convert.ToInt32(DDR.ddrGraphics.ClipBounds.Height));
                DDR.ddrGraphics.SetClip(new Rectangle(origClip.X + tRate / 2, origClip.Y, origClip.Width - tRate, origClip.Height - patchW));
            }
            int realH = GlobalConstants.T_IMAGEW;
            // The last row is cut to the play box height.
            if (y + GlobalConstants.T_IMAGEW > nDbHeight) realH = nDbHeight - y;
            switch (blackSide)
			{
				case 0: // leftside black
					g.SetColor(Color.Black);
					// Black covers from the strip's left edge to the right of the play box, and
					// the edge strip is drawn over it from column startIdx of image slot 15.
					if (x < nDbWidth) g.FillRect(x - GlobalConstants.T_XSCALE, y, nDbWidth - (x - GlobalConstants.T_XSCALE), realH);
					DrawSubImage(g, nPopn_imParts[15], x - GlobalConstants.T_XSCALE, y, GlobalConstants.T_XSCALE * startIdx, 0, GlobalConstants.T_XSCALE, realH, true);
					break;
				case 1: // rightside black
					g.SetColor(Color.Black);
					// The edge strip is drawn at x, with black from the left edge up to x.
					DrawSubImage(g, nPopn_imParts[15], x, y, GlobalConstants.T_XSCALE * startIdx, 0, GlobalConstants.T_XSCALE, realH, true);
					if (x > 0) g.FillRect(0, y, x, realH);
					break;
			}
            if (!DDR.bPotrait) DDR.ddrGraphics.SetClip(origClip);
        }

        // Returns the beginning x coordinate of a transition depending on the index and current state
        private int TransitionBaseX(int y, int i, int mode)
		{
			switch(mode)
			{
				case 0:
					// Mode 0 staggers the rows. For example, with a 320 high box, row 0 at y 0
					// returns 80 and row 1 at y 20 returns 150.
					if (i % 2 == 0) return (y / 2 + 80);
					return (nDbHeight - y) / 2;
				case 1:
					int drxOffset = 0;
					if ((i % 2) == 1) drxOffset = 80;
					// Mode 1 uses the distance from the vertical centre, plus 80 on odd rows, so
					// the rows form a V.
					if (y < nDbHeight / 2) return nDbHeight / 2 - y + drxOffset;
					return y - nDbHeight / 2 + drxOffset;
				case 2:
					if (i % 2 == 0) return 80;
					return nDbWidth / 2;
				default:
					return 0;
			}
		}


		public void LoadGameBackground()
        {
            // Needs image slots 10–14 and 19 and the background picture to be loaded, since their
            // sizes and pixels are used directly.
            int xBookMark1 = nPopn_imParts[14].Width;
			int yBookMark1 = nPopn_imParts[14].Height;
            int barDY = yBookMark1;
            int xBookMark2 = 0;

			// Draw_BackGround Start processing, Draw environment
            for (int i = 0; i < nDbWidth; i += xBookMark1)
                DrawSubImage(bg, nPopn_imParts[14], i, 0, 0, 0, 24, 17, true);
            DrawSubImage(bg, nPopn_imParts[13], 166, 17, 0, 0, 75, 22, true);
            
            // Port-land support
            if (!DDR.bPotrait)
            {
                GlobalConstants.BOTTOM_BORDER_OFFSET = 10;
                // In landscape the bottom border offset is |width − height| − 10, e.g. 320 × 240
                // gives 70; portrait uses 10.
                GlobalConstants.BOTTOM_BORDER_OFFSET = Math.Abs(StateEngine.nDBWidth - StateEngine.nDBHeight) - GlobalConstants.BOTTOM_BORDER_OFFSET;
            }
            else GlobalConstants.BOTTOM_BORDER_OFFSET = 10;

            for (int i = 0; i < nDbWidth; i += 40)
                DrawSubImage(bg, nPopn_imParts[19], i, StateEngine.nDBWidth - yBookMark1 - GlobalConstants.BOTTOM_BORDER_OFFSET, 0, 0, 40, 18, true);

            // Draw game area region
            DrawGameArea(bg, 0, 40, 0, 0, 240, 176, false);

			// Power bar joint
			yBookMark1 = nPopn_imParts[11].Height;
            xBookMark2 = xBookMark1 = nPopn_imParts[11].Width;
            DrawSubImage(bg, nPopn_imParts[11], 0, barDY, 0, 0, xBookMark1, yBookMark1, true);

			// Power bar base
			yBookMark1 = nPopn_imParts[10].Height;
            xBookMark1 = nPopn_imParts[10].Width;
			for (int i = 0; i < 5; i++)
				DrawSubImage(bg, nPopn_imParts[10], xBookMark2 + xBookMark1 * i, barDY, 0, 0, xBookMark1, yBookMark1, true);

			// Power bar limit
			DrawSubImage(bg, nPopn_imParts[12], 151, 17, 0, 0, 19, 22, true);
			
			// Difficulty Status numbers!!!
			nMaxDifficultyBoxHeight = bitmapFont.GetHeight() + 2;
			// The difficulty box and label are chosen per level: strings 6, 7 and 8, each with its
			// own text colour.
			if (gameLevel == 0)
			{
				nMaxDifficultyBoxWidth = bitmapFont.StringWidth(FileManager.szString[6]) + 4;
				DrawDifficultyBox(bg, nDbWidth - nMaxDifficultyBoxWidth, nDbHeight - (bitmapFont.GetHeight() + 2) - 5 - GlobalConstants.DIFF_BOX_OFFSET);
                bitmapFont.SetTextColor(Color.FromArgb(234, 214, 1));
                bitmapFont.DrawString(bg, FileManager.szString[6], nDbWidth - bitmapFont.StringWidth(FileManager.szString[6]) - 2, nDbHeight - (bitmapFont.GetHeight() + 2) - 5 - GlobalConstants.DIFF_BOX_OFFSET + 4, GlobalConstants.TOP | GlobalConstants.LEFT, false);
			}
			else if (gameLevel == 1)
			{
				nMaxDifficultyBoxWidth = bitmapFont.StringWidth(FileManager.szString[7]) + 4;
				DrawDifficultyBox(bg, nDbWidth - nMaxDifficultyBoxWidth, nDbHeight - (bitmapFont.GetHeight() + 2) - 5 - GlobalConstants.DIFF_BOX_OFFSET);
                bitmapFont.SetTextColor(Color.FromArgb(255, 102, 204));
                bitmapFont.DrawString(bg, FileManager.szString[7], nDbWidth - bitmapFont.StringWidth(FileManager.szString[7]), nDbHeight - (bitmapFont.GetHeight() + 2) - 5 - GlobalConstants.DIFF_BOX_OFFSET + 4, GlobalConstants.TOP | GlobalConstants.LEFT, false);
			}
			else
			{
				nMaxDifficultyBoxWidth = bitmapFont.StringWidth(FileManager.szString[8]) + 4;
				DrawDifficultyBox(bg, nDbWidth - nMaxDifficultyBoxWidth, nDbHeight - (bitmapFont.GetHeight() + 2) - 5 - GlobalConstants.DIFF_BOX_OFFSET);
                bitmapFont.SetTextColor(Color.FromArgb(0, 204, 0));
                bitmapFont.DrawString(bg, FileManager.szString[8], nDbWidth - bitmapFont.StringWidth(FileManager.szString[8]), nDbHeight - (bitmapFont.GetHeight() + 2) - 5 - GlobalConstants.DIFF_BOX_OFFSET + 4, GlobalConstants.TOP | GlobalConstants.LEFT, false);
			}
		}

		private void DrawArowHolderAnimations(GameGraphics g)
		{
			int animCounter = 0;
            // Image 8 is shown on animation frame 3 and image 7 otherwise, i.e. 3 frames out of
            // every 12.
            if (GetAnimCounter() == 3) animCounter = 1;
            DrawSubImage(g, (animCounter == 1 ? nPopn_imParts[8] : nPopn_imParts[7]), 10 + GlobalConstants.ARROWXPOS, 43, 0, 0, 163, 39, true);
		}

		/*
		 *	Popn_DrawComboText()
		 */
		private void DrawComboText(GameGraphics g)
		{
			int local = 0;
			// The combo is drawn only from 4 up, as three 13 px digits (values over 999 show their
			// last three), and each area is recorded for the draw cache.
			if (nPopn_cbCnt >= 4)
			{
                TINY_FONT.GetCachedStringDimensions(FileManager.szString[9], nBitmapSizes);
                nCurBitmapW = nBitmapSizes[0];
                nCurBitmapH = nBitmapSizes[1];
                CacheArea(g, nDbWidth - nCurBitmapW, 120 - nCurBitmapH, nCurBitmapW, nCurBitmapH);
                TINY_FONT.DrawStringBitmap(g, FileManager.szString[9], nDbWidth - nCurBitmapW, 120 - nCurBitmapH, Color.FromArgb(102, 255, 102), Color.FromArgb(102, 255, 102), Color.FromArgb(0, 158, 0), 1, GlobalConstants.TOP | GlobalConstants.LEFT);


                local = nPopn_cbCnt;
                CacheArea(g, 198, 120, 78, 20);
				for (int i = 2; i >= 0; i--)
				{
                    DrawSubImage(g, nPopn_imParts[21], 198 + 13 * i, 120, (local % 10) * 13, 0, 13, 20, true);
					local /= 10;
				}
				bPopn_cbChg = false;
			}
		}

		/*
		 *	Popn_DrawScore
		 */
		private void DrawScore(GameGraphics g)
		{
			// Landscape moves the score 80 px left.
			if (DDR.bPotrait) GlobalConstants.SB_X_OFFSET = 0; else GlobalConstants.SB_X_OFFSET = 80;
			int local = 0;
			if (nPopn_ptChg > 0)
			{
				local = ddr_point;
				g.SetColor(Color.Black);
				g.FillRect(GlobalConstants.SCREEN_WIDTH - 100 - 1 - GlobalConstants.SB_X_OFFSET, nDbHeight - (bitmapFont.GetHeight() + 2) - 5 - GlobalConstants.SB_Y_OFFSET, 102, 15);
                // Ten digits right to left, 10 px apart, redrawn only while nPopn_ptChg is above
                // zero.
                for (int i = 9; i >= 0; i--)
                {
                    DrawSubImage(g, nPopn_imParts[20], GlobalConstants.SCREEN_WIDTH - 100 + i * 10 - GlobalConstants.SB_X_OFFSET, nDbHeight - (bitmapFont.GetHeight() + 2) - 5 - GlobalConstants.SB_Y_OFFSET, GlobalConstants.IM_POINT_SRC[local % 10, 2], GlobalConstants.IM_POINT_SRC[local % 10, 3], GlobalConstants.IM_POINT_SRC[local % 10, 4], GlobalConstants.IM_POINT_SRC[local % 10, 5], true);
                    local /= 10;
                }
            }
		}

		/*
		 *	Draw Power Bar
		 */
        private void MyDrawPowerBar(GameGraphics g, int cGauge)
		{
			try
			{
				int uf = 0; // Number of units filled
                int dyOffset = 0;
                if (nPopn_mtVal[1] >= 24) dyOffset = -GlobalConstants.PB_Y_OFFSET;
                int fineTune = GlobalConstants.PB_MUL_FACTOR;
                // cap cycles with nFrameCount; estimate is 9 × cap, the pixel shift of the
                // animated fill pattern.
                int cap = nFrameCount % (GlobalConstants.PB_MUL_FACTOR / 9);
                int estimate = 9 * cap;
				// Whole units are drawn from 0 when the gauge did not grow past nPowerGauge,
				// otherwise starting from unit nPowerGauge.
				if (cGauge <= nPowerGauge)
				{
					uf = 0;
					for (; uf < cGauge / GlobalConstants.PB_MUL_FACTOR; uf++ )
					{
                        if (cap == 0) DrawSubImage(g, nPopn_imParts[9], GlobalConstants.PB_ADD_FACTOR + uf * GlobalConstants.PB_MUL_FACTOR, GlobalConstants.PB_DY_OFFSET, GlobalConstants.SRSX, GlobalConstants.PB_Y_OFFSET + dyOffset, GlobalConstants.PB_MUL_FACTOR, GlobalConstants.PB_IMG_DIFF_FACTOR, true);
                        else { // nibble seperation routine start...
                            fineTune = GlobalConstants.PB_MUL_FACTOR - estimate;
                            DrawSubImage(g, nPopn_imParts[9], GlobalConstants.PB_ADD_FACTOR + uf * GlobalConstants.PB_MUL_FACTOR, GlobalConstants.PB_DY_OFFSET, GlobalConstants.SRSX + estimate, GlobalConstants.PB_Y_OFFSET + dyOffset, fineTune, GlobalConstants.PB_IMG_DIFF_FACTOR, true);
                            DrawSubImage(g, nPopn_imParts[9], GlobalConstants.PB_ADD_FACTOR + uf * GlobalConstants.PB_MUL_FACTOR + fineTune, GlobalConstants.PB_DY_OFFSET, GlobalConstants.SRSX, GlobalConstants.PB_Y_OFFSET + dyOffset, estimate, GlobalConstants.PB_IMG_DIFF_FACTOR, true);
                        }
					}
				}
				else
				{
					uf = nPowerGauge;
					for (; uf < cGauge / GlobalConstants.PB_MUL_FACTOR; uf += 1)
					{
					    // Normal mode
					    if(cap == 0) DrawSubImage(g, nPopn_imParts[9], GlobalConstants.PB_ADD_FACTOR + uf * GlobalConstants.PB_MUL_FACTOR, GlobalConstants.PB_DY_OFFSET, GlobalConstants.SRSX, GlobalConstants.PB_Y_OFFSET + dyOffset, GlobalConstants.PB_MUL_FACTOR, GlobalConstants.PB_IMG_DIFF_FACTOR, true);
					    else
						{
                            // nibble seperation routine...
							fineTune = GlobalConstants.PB_MUL_FACTOR - estimate;
							DrawSubImage(g, nPopn_imParts[9], GlobalConstants.PB_ADD_FACTOR + uf * GlobalConstants.PB_MUL_FACTOR, GlobalConstants.PB_DY_OFFSET, GlobalConstants.SRSX + estimate, GlobalConstants.PB_Y_OFFSET + dyOffset, fineTune, GlobalConstants.PB_IMG_DIFF_FACTOR, true);
							DrawSubImage(g, nPopn_imParts[9], GlobalConstants.PB_ADD_FACTOR + uf * GlobalConstants.PB_MUL_FACTOR + fineTune, GlobalConstants.PB_DY_OFFSET, GlobalConstants.SRSX, GlobalConstants.PB_Y_OFFSET + dyOffset, estimate, GlobalConstants.PB_IMG_DIFF_FACTOR, true);
						}
                    }
				}

                // After the loop uf is a unit count, turned here into pixels; a remainder is drawn
                // as a partial piece.
                uf = GlobalConstants.PB_MUL_FACTOR * uf;
                if (uf == cGauge) return;

                fineTune = cGauge - uf;
                if (cap == 0) DrawSubImage(g, nPopn_imParts[9], GlobalConstants.PB_ADD_FACTOR + uf, GlobalConstants.PB_DY_OFFSET, GlobalConstants.SRSX, GlobalConstants.PB_Y_OFFSET + dyOffset, fineTune, GlobalConstants.PB_IMG_DIFF_FACTOR, true);
                else {
                    if (uf + (GlobalConstants.PB_MUL_FACTOR - estimate) >= cGauge) DrawSubImage(g, nPopn_imParts[9], GlobalConstants.PB_ADD_FACTOR + uf, GlobalConstants.PB_DY_OFFSET, GlobalConstants.SRSX + estimate, GlobalConstants.PB_Y_OFFSET + dyOffset, fineTune, GlobalConstants.PB_IMG_DIFF_FACTOR, true);
                    else {
                        fineTune = GlobalConstants.PB_MUL_FACTOR - estimate;
                        DrawSubImage(g, nPopn_imParts[9], GlobalConstants.PB_ADD_FACTOR + uf, GlobalConstants.PB_DY_OFFSET, GlobalConstants.SRSX + estimate, GlobalConstants.PB_Y_OFFSET + dyOffset, fineTune, GlobalConstants.PB_IMG_DIFF_FACTOR, true);
                        if (cGauge - (uf + fineTune) > 0)
                            DrawSubImage(g, nPopn_imParts[9], GlobalConstants.PB_ADD_FACTOR + uf + fineTune, GlobalConstants.PB_DY_OFFSET, GlobalConstants.SRSX, GlobalConstants.PB_Y_OFFSET + dyOffset, cGauge - (uf + fineTune), GlobalConstants.PB_IMG_DIFF_FACTOR, true);
                    }
                }

                } catch (System.Exception) {
				// Any drawing failure reports an error, processes pending messages and exits the
				// application.
				ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errInstanceNotCreated);
				Application.DoEvents();
				Application.Exit();
			}
		}

        /*
         *	Draw Power Bar
         */
        private void NEW_MyDrawPowerBar(GameGraphics g, int cGauge)
        {
        }

        /*
		 *	Draw Power Bar
		 */
        private void DrawPowerBar(GameGraphics g, int cGauge)
		{
			// Rebuilds the whole bar on black: joint, five 27 px base pieces and the end cap.
			g.SetColor(Color.Black);
			g.FillRect(13, 22, 147, 11);
			// Powerbar Joint
			DrawSubImage(g, nPopn_imParts[11], 0, 17, 0, 0, 20, 22, true);
			int i = 0;
			for (; i < 5; i++)
				DrawSubImage(g, nPopn_imParts[10], 16 + 27 * i, 17, 0, 0, 27, 22, true);
			DrawSubImage(g, nPopn_imParts[12], 151, 17, 0, 0, 19, 22, true);
			int dyOffset = 0;
			// A full gauge (24) uses a row 12 px higher in image slot 9.
			if (nPopn_mtVal[1] >= 24) dyOffset = -12;
			int ex = 36;
			int pidx = nFrameCount % 4;
			// The fill pattern shifts 9 px per frame and wraps every 4 frames: rem is 0, 9, 18 or
			// 27.
			int rem = 9 * pidx;

			// draw bar start
			if (cGauge > 0) DrawSubImage(g, nPopn_imParts[9], 13, 22, 0, 12 + dyOffset, 3, 11, true);
			// Each 36 px segment is drawn as two pieces, from source x 3 + rem for 36 − rem px,
			// then from source x 3 for rem px.
			for (i = 0; i < cGauge / 36; i++)
			{
				if (pidx == 0) DrawSubImage(g, nPopn_imParts[9], 16 + i * 36, 22, 3, 12 + dyOffset, 36, 11, true);
				else
				{
					ex = 36 - rem;
                    DrawSubImage(g, nPopn_imParts[9], 16 + i * 36, 22, 3 + rem, 12 + dyOffset, ex, 11, true);
					DrawSubImage(g, nPopn_imParts[9], 16 + i * 36 + ex, 22, 3, 12 + dyOffset, rem, 11, true);
				}
			}
			i = 36 * i;
			if (i == cGauge) return;
			// For example, cGauge 100 with rem 9: two segments cover 72, 72 + 27 = 99 < 100, so 27
			// px are drawn and then 1 px.
			ex = cGauge - i;
			if (pidx == 0) DrawSubImage(g, nPopn_imParts[9], 16 + i, 22, 3, 12 + dyOffset, ex, 11, true);
			else if (i + (36 - rem) >= cGauge)
                DrawSubImage(g, nPopn_imParts[9], 16 + i, 22, 3 + rem, 12 + dyOffset, ex, 11, true);
			else
			{
				ex = 36 - rem;
                DrawSubImage(g, nPopn_imParts[9], 16 + i, 22, 3 + rem, 12 + dyOffset, ex, 11, true);
                if (cGauge - (i + ex) > 0) DrawSubImage(g, nPopn_imParts[9], 16 + i + ex, 22, 3, 12 + dyOffset, cGauge - (i + ex), 11, true);
			}
        }

		/*
		 *	Draw_GameArea
		 */
        private void DrawGameArea(GameGraphics g, int dx, int dy, int sx, int sy, int w, int h, bool transparency)
        {
            DrawSubImage(g, bmpGameDownloadImage, dx, dy, sx, sy, w, h, transparency);
        }

		/*
		 *	DrawDifficultyBox
		 */
		private void DrawDifficultyBox(GameGraphics g, int x, int y)
		{
			// Fill box
			if (gameLevel == 0) g.SetColor(125, 70, 32);
			else if (gameLevel == 1) g.SetColor(139, 24, 129);
			else g.SetColor(0, 114, 0);
			// A filled box with a triangular left end, then highlight and shadow lines in
			// level-specific colours.
			g.FillRect(x, y + 2, nMaxDifficultyBoxWidth, nMaxDifficultyBoxHeight);
			g.DrawLine(x - nMaxDifficultyBoxHeight - 1, y + 2 + nMaxDifficultyBoxHeight + 1, x + nMaxDifficultyBoxWidth, y + 2 + nMaxDifficultyBoxHeight + 1);
			g.FillTriangle(x - nMaxDifficultyBoxHeight + 1, y + 2 + nMaxDifficultyBoxHeight, x, y + 2, x, y + 2 + nMaxDifficultyBoxHeight);
			
			// Top and left border
			if (gameLevel == 0) g.SetColor(60, 199, 122);
			else if (gameLevel == 1) g.SetColor(237, 160, 218);
			else g.SetColor(144, 237, 137);
			g.DrawLine(x - nMaxDifficultyBoxHeight - 1, y + 2 + nMaxDifficultyBoxHeight, x, y);
			g.DrawLine(x, y, x + nMaxDifficultyBoxWidth, y);
			
			// Right and bottom border
			if (gameLevel == 0) g.SetColor(239, 168, 15);
			else if (gameLevel == 1) g.SetColor(239, 51, 192);
			else g.SetColor(7, 237, 12);
			g.DrawLine(x - nMaxDifficultyBoxHeight, y + 2 + nMaxDifficultyBoxHeight, x, y + 1);
			g.DrawLine(x - nMaxDifficultyBoxHeight + 1, y + 2 + nMaxDifficultyBoxHeight, x + nMaxDifficultyBoxWidth, y + 2 + nMaxDifficultyBoxHeight);
			g.DrawLine(x, y + 1, x + nMaxDifficultyBoxWidth, y + 1);
		}
		
		/*
		 *	DrawResultBox
		 */
		private void DrawResultBox(GameGraphics g, int x, int y)
		{
			g.SetColor(Color.White);
			g.FillRect(x, y, nMaxResultBoxWidth, nMaxResultBoxHeight);
		}

		/*
		 *	Draw_RestartGame
		 */
		private void DrawRestartGame(GameGraphics g)
        {
            BOLD_FONT.GetCachedStringDimensions(FileManager.szString[10], nBitmapSizes);
            nCurBitmapW = nBitmapSizes[0];
            nCurBitmapH = nBitmapSizes[1];
            // Centres the label plus room for a three-digit count, and records that area in the
            // draw cache.
            int dx = nDbWidth / 2 - (nCurBitmapW + BOLD_FONT.StringWidth("000")) / 2;
            CacheArea(g, dx, nDbHeight / 2 - nCurBitmapH, nCurBitmapW + BOLD_FONT.StringWidth("000"), nCurBitmapH);
            BOLD_FONT.DrawStringBitmap(g, FileManager.szString[10] + " " + (nFinishedPlaybackEntry - nCurPlaybackEntry), dx, nDbHeight / 2 - nCurBitmapH, Color.FromArgb(68, 68, 68), Color.FromArgb(68, 68, 68), Color.FromArgb(170, 0, 0), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
            dx += nCurBitmapW + BOLD_FONT.StringWidth("000") * 2;
			BOLD_FONT.SetTextColor(Color.FromArgb(170, 0, 0));
			sb = sb.Remove(0, sb.Length);
			sb.Append(nFinishedPlaybackEntry - nCurPlaybackEntry);			
			// One remaining entry shows string 12 in the large font. A remainder below 6 other
			// than 1 shows string 11.
			if (nFinishedPlaybackEntry - nCurPlaybackEntry == 1)
			{
				LARGE_FONT.GetCachedStringDimensions(FileManager.szString[12], nBitmapSizes);
                nCurBitmapW = nBitmapSizes[0];
                nCurBitmapH = nBitmapSizes[1];CacheArea(g, nDbWidth / 2 - nCurBitmapW / 2, nDbHeight / 2 + 2, nCurBitmapW, nCurBitmapH);
                LARGE_FONT.DrawStringBitmap(g, FileManager.szString[12], nDbWidth / 2 - nCurBitmapW / 2, nDbHeight / 2 + 2, Color.FromArgb(252, 61, 173), Color.FromArgb(245, 82, 150), Color.FromArgb(170, 0, 0), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
			}
			else if (nFinishedPlaybackEntry - nCurPlaybackEntry < 6)
			{
				BOLD_FONT.GetCachedStringDimensions(FileManager.szString[11], nBitmapSizes);
                nCurBitmapW = nBitmapSizes[0];
                nCurBitmapH = nBitmapSizes[1];
                CacheArea(g, nDbWidth / 2 - nCurBitmapW / 2, nDbHeight / 2 + 2, nCurBitmapW, nCurBitmapH);
                BOLD_FONT.DrawStringBitmap(g, FileManager.szString[11], nDbWidth / 2 - nCurBitmapW / 2, nDbHeight / 2 + 2, Color.FromArgb(201, 252, 176), Color.FromArgb(40, 252, 218), Color.FromArgb(170, 0, 0), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
			}
        }
		
        /*
         *	Popn_CacheTextBitmaps()
         */
        private void CacheTextBitmaps(GameGraphics g)
        {
            // Each play-screen string is drawn once at y −100, off-screen, with the colours used
            // during play.
            TINY_FONT.DrawStringBitmap(g, FileManager.szString[9], 0, -100, Color.FromArgb(102, 255, 102), Color.FromArgb(102, 255, 102), Color.FromArgb(0, 153, 0), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
            for (int i = 0; i < 7; i++) bitmapFont.DrawStringBitmap(g, FileManager.szString[13 + i], 0, -100, Color.FromArgb(GlobalConstants.IM_HITRESULT[i, 2], GlobalConstants.IM_HITRESULT[i, 3], GlobalConstants.IM_HITRESULT[i, 4]), Color.FromArgb(GlobalConstants.IM_HITRESULT[i, 2], GlobalConstants.IM_HITRESULT[i, 3], GlobalConstants.IM_HITRESULT[i, 4]), Color.FromArgb(GlobalConstants.IM_HITRESULT[i, 5], GlobalConstants.IM_HITRESULT[i, 6], GlobalConstants.IM_HITRESULT[i, 7]), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
            BOLD_FONT.DrawStringBitmap(g, FileManager.szString[10], 0, -100, Color.FromArgb(0, 0, 0), Color.FromArgb(68, 68, 68), Color.FromArgb(170, 0, 0), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
            LARGE_FONT.DrawStringBitmap(g, FileManager.szString[12], 0, -100, Color.FromArgb(252, 61, 173), Color.FromArgb(245, 82, 150), Color.FromArgb(170, 0, 0), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
            BOLD_FONT.DrawStringBitmap(g, FileManager.szString[11], 0, -100, Color.FromArgb(201, 252, 176), Color.FromArgb(40, 252, 218), Color.FromArgb(170, 0, 0), 1, GlobalConstants.TOP | GlobalConstants.LEFT);
		}

        public void CacheCreditText(GameGraphics g)
		{
			// Draws the 48 credit strings off-screen with their credit colours before state 30
			// scrolls them.
			for (int i = 0; i < 48; i++)
				bitmapFont.DrawStringBitmap(g, FileManager.szString[90 + i], 0, -100, Color.FromArgb(156, 194, 25), Color.FromArgb(156, 194, 25), Color.FromArgb(10, 10, 10), 1, 0);
		}

        /*
         *	DDR_DrawArrow()
         */
        private void DDR_DrawArrow(GameGraphics g, int dir, int y, int pattern)
        {
            // IM_POP_SRC columns are used as: 0 x offset, 1 y offset, 2 source x, 3 source y, 4
            // width, 5 height, 6 image slot.
            if (y < 0) return;

            y += GlobalConstants.IM_POP_SRC[dir, pattern, 1];
            int s = GlobalConstants.IM_POP_SRC[dir, pattern, 0];
            int cy = y;
            int ay = GlobalConstants.IM_POP_SRC[dir, pattern, 3];
            int sh = GlobalConstants.IM_POP_SRC[dir, pattern, 5];
            // Above the draw area the source start moves down and the height shrinks. For example,
            // area top 40, y 30 and height 24 draw 14 px from source y + 10 at y 40.
            if (y < nArrowDrawAreaUP) // clip at the upper draw area
			{
				if (nArrowDrawAreaUP - y > GlobalConstants.IM_POP_SRC[dir, pattern, 5]) return;
                ay += nArrowDrawAreaUP - y;
                sh -= nArrowDrawAreaUP - y;
                cy = nArrowDrawAreaUP;
            }
            else if (nArrowDrawAreaDOWN - y < GlobalConstants.IM_POP_SRC[dir, pattern, 5])
            {
                // Below the draw area the height is cut to what fits, and nothing is drawn once
                // the arrow starts past the limit.
                if (nArrowDrawAreaDOWN - y < 0) return;
                sh = nArrowDrawAreaDOWN - y;
            }
            DrawSubImage(g, nPopn_imParts[GlobalConstants.IM_POP_SRC[dir, pattern, 6]], s + GlobalConstants.ARROWXPOS, cy, GlobalConstants.IM_POP_SRC[dir, pattern, 2], ay, GlobalConstants.IM_POP_SRC[dir, pattern, 4], sh, true);
        }

		/*
		 *	DDR_DrawN_Arrow()
		 */
		private void DDR_DrawNagaoshiArrow(GameGraphics g, int dir, int y1, int y2, int status)
		{
            // The body runs from half the head height below y1 down to y2, clipped to the draw
            // area; nothing is drawn when y1 ≥ y2.
            int s = y1 + GlobalConstants.IM_POP_SRC[dir, 2, 5] / 2;
            int y = s;
            int ay = y2;
            if (y1 >= y2) return;
            if (y < nArrowDrawAreaDOWN && ay > nArrowDrawAreaUP)
            {
                if (y < nArrowDrawAreaUP) y = nArrowDrawAreaUP;
                int sh;
                int srcH = 216;
                if (y2 > nArrowDrawAreaDOWN)
                {
                    ay = nArrowDrawAreaDOWN;
                    // When the tail passes the lower limit, the source height shrinks by the
                    // overhang up to 19 px; beyond that it becomes 197 − y2 mod 12.
                    if (y2 - nArrowDrawAreaDOWN <= 19) srcH = 216 - (y2 - nArrowDrawAreaDOWN);
                    else srcH = 197 - y2 % 12;
                }
                sh = srcH - (ay - y);
                if (ay - y > 0) DrawSubImage(g, nPopn_imParts[GlobalConstants.IM_NAGAOSHI_IMG[dir, status, 3]], GlobalConstants.IM_POP_SRC[dir, 2, 0] + GlobalConstants.IM_NAGAOSHI_IMG[dir, status, 0] + GlobalConstants.ARROWXPOS, y, GlobalConstants.IM_NAGAOSHI_IMG[dir, status, 2], sh, 39, ay - y, true);
            }
            // The head is drawn after the body. Status 0, 1 and 2 select patterns 1, 2 and 4.
            switch (status)
			{
				case 0:
					DDR_DrawArrow(g, dir, y1, 1);
					break;
				case 1:
					DDR_DrawArrow(g, dir, y1, 2);
					break;
				case 2:
					DDR_DrawArrow(g, dir, y1, 4);
					break;
			}
		}

		
		private void SetMenuParams(int menuX, int menuY, int menuWidth, int menuHeight, int menuType)
		{
			nMenuDX = menuX;
			nMenuDY = menuY;
			nMenuWidth = menuWidth;
			nMenuHeight = menuHeight;
            // The item spacing depends on the type: title boxes use box height + 3, results boxes
            // three font heights, other menus one font height.
            if (menuType == (int) CurrentMenuScrollState.MENUSCROLLSTATE_SCROLLBOXES) nMenuScrollDistance = maxTitleBoxHeight + 3; else if (menuType == (int)CurrentMenuScrollState.MENUSCROLLSTATE_RESULTSBOXES) nMenuScrollDistance = bitmapFont.GetHeight() * 2 + bitmapFont.GetHeight(); else nMenuScrollDistance = bitmapFont.GetHeight();
			nMenuType = menuType;
			nMenuWindowArea = menuHeight;
			nMenuAbsoluteArea = nMenuScrollDistance * nCurrentMenuLength;
            if (nMenuType == (int)CurrentMenuScrollState.MENUSCROLLSTATE_SCROLLBOXES) nMenuAbsoluteArea -= 3; else if (nMenuType == (int)CurrentMenuScrollState.MENUSCROLLSTATE_RESULTSBOXES) nMenuAbsoluteArea -= bitmapFont.GetHeight();
			// When everything fits, all items are shown and centred. Otherwise the window loses 20
			// px for the arrows and the number of visible items is counted.
			if (nMenuAbsoluteArea <= nMenuWindowArea)
			{
				// Menu only needs to be center aligned
				bScrollMenu = false;
                nMenuScrollStartIndex = 0;
                nMenuScrollLength = nCurrentMenuLength - 1;
			}
			else
			{
				// Create scroll window and align top
				bScrollMenu = true;
				// Calculate maximum spillover for first item
                int spillover = nMenuScrollDistance;
                nMenuWindowArea -= 20; // Save some space for menu arrows
                // For example, 6 items at spacing 23 in a 100 px window need 135 px, which does
                // not fit. The window becomes 80, and the total passes 80 at the fourth item, so
                // nMenuScrollLength is 2 (3 items visible).
                for (int i = 1; i < nCurrentMenuLength; i++)
				{
                    spillover += nMenuScrollDistance;
                    if (spillover > nMenuWindowArea)
                    {
                        nMenuScrollLength = i - 1;
                        nMenuScrollStartIndex = 0;
                        break;
                    }
                }
				// Initial run
				ScrollMenu();
			}
		}
		
		private void ScrollMenu()
		{
			// With one visible item, the window simply follows the selection.
			if (nMenuScrollLength == 0)
			{
                nMenuScrollStartIndex = nCurrentMenuItem;
				bQueueRedrawAll = true;
				bQueueRedrawMenu = false;
			}
			else if (nCurrentMenuItem <= nMenuScrollStartIndex)
			{
                // Moving up keeps one item visible above the selection, clamped at 0.
                nMenuScrollStartIndex = nCurrentMenuItem - 1;
                if (nMenuScrollStartIndex < 0) nMenuScrollStartIndex = 0;
				bQueueRedrawAll = true;
				bQueueRedrawMenu = false;
			}
			else if (nCurrentMenuItem >= nMenuScrollStartIndex + nMenuScrollLength)
			{
				// Moving down keeps the selection at the bottom, clamped so the window ends at the
				// last item. For example, 6 items with 3 visible and the selection at 2 give a
				// start of 1.
				nMenuScrollStartIndex = nCurrentMenuItem - nMenuScrollLength + 1;
                if (nMenuScrollStartIndex + nMenuScrollLength > nCurrentMenuLength - 1) nMenuScrollStartIndex = nCurrentMenuLength - 1 - nMenuScrollLength;
				bQueueRedrawAll = true;
				bQueueRedrawMenu = false;
			}
		}

		private void DrawMenu(GameGraphics g)
		{
			int itemCount = 0;
			g.SetClip(nMenuDX, nMenuDY, nMenuWidth, nMenuHeight);
			int initialDrawY = nMenuDY;
			if (bScrollMenu)
			{
                // Centres the visible slice. For example, dy 50, height 200 and 3 items of 23 give
                // 50 + 100 − 34 = 116.
                initialDrawY = nMenuDY + nMenuHeight / 2 - (nMenuScrollLength + 1) * nMenuScrollDistance / 2;
                nSStartY = initialDrawY;
            }
			else
			{
                initialDrawY = nMenuDY + (nMenuWindowArea - nMenuAbsoluteArea) / 2;
                nSStartY = initialDrawY;
            }
			for (int i = 0; i <= nMenuScrollLength; i++)
			{
				int j = i + nMenuScrollStartIndex;
				// A full redraw draws every visible item; a menu-only redraw repaints just the new
				// and the previously selected item.
				if (bRedrawAll || (bRedrawMenu && (j == nCurrentMenuItem || j == nOldMenuItem)))
                    if (nMenuType == (int)CurrentMenuScrollState.MENUSCROLLSTATE_SCROLLBOXES)
                    {
                        // Erases the previous selection's side arrows before the new ones are
                        // drawn.
                        if(bRedrawMenu && j == nOldMenuItem)
						{
							g.SetColor(Color.Black);
                            g.FillRect(nMenuDX + nMenuWidth / 2 - maxTitleBoxWidth / 2 - 16 - 1, initialDrawY + maxTitleBoxHeight / 2 - 8, 16, 16);
                            g.FillRect(nMenuDX + nMenuWidth / 2 + maxTitleBoxWidth / 2 + 1, initialDrawY + maxTitleBoxHeight / 2 - 8, 17, 16);
                        }
						if (j == nCurrentMenuItem)
						{
                            DrawSubImage(g, nPopn_imParts[1], nMenuDX + nMenuWidth / 2 - maxTitleBoxWidth / 2 - 16 - 1, initialDrawY + maxTitleBoxHeight / 2 - 8, 0, 0, 16, 16, true);
                            DrawSubImage(g, nPopn_imParts[1], nMenuDX + nMenuWidth / 2 + maxTitleBoxWidth / 2 + 2, initialDrawY + maxTitleBoxHeight / 2 - 8, 17, 0, 16, 16, true);
                        }
                        int x = nMenuDX + nMenuWidth / 2 - maxTitleBoxWidth / 2;
						int y = initialDrawY;
						g.SetColor(Color.White);
						// Draws a white box with bevelled corners, dark outer lines and light
						// inner lines, then the centred label.
						g.FillRect(x + 2, y + 1, maxTitleBoxWidth - 3, maxTitleBoxHeight - 1); // STD ANTI-ALIASED BOX
						g.SetColor(153, 204, 102);
						g.DrawLine(x + 1, y + 1, x + 1, y + maxTitleBoxHeight - 4);
						g.DrawLine(x + 1, y + maxTitleBoxHeight - 3, x + 3, y + maxTitleBoxHeight - 1);
						g.DrawLine(x + maxTitleBoxWidth - 3, y + 1, x + maxTitleBoxWidth - 1, y + 3);
						g.DrawLine(x + maxTitleBoxWidth - 1, y + 3, x + maxTitleBoxWidth - 1, y + maxTitleBoxHeight - 1);
						g.SetColor(51, 102, 0);
						g.DrawLine(x, y, x + maxTitleBoxWidth - 3, y);
						g.DrawLine(x, y, x, y + maxTitleBoxHeight - 3);
						g.DrawLine(x, y + maxTitleBoxHeight - 3, x + 3, y + maxTitleBoxHeight);
						g.DrawLine(x + 3, y + maxTitleBoxHeight, x + maxTitleBoxWidth, y + maxTitleBoxHeight);
						g.DrawLine(x + maxTitleBoxWidth - 3, y, x + maxTitleBoxWidth, y + 3);
						g.DrawLine(x + maxTitleBoxWidth, y + maxTitleBoxHeight, x + maxTitleBoxWidth, y + 3);
                        bitmapFont.SetTextColor(Color.FromArgb(156, 194, 25));
                        bitmapFont.DrawString(g, FileManager.szString[nMenu[j]], nMenuDX + nMenuWidth / 2, initialDrawY + maxTitleBoxHeight / 2 - bitmapFont.GetHeight() / 2, GlobalConstants.TOP | GlobalConstants.HCENTER, true);
					}
                    else if (nMenuType == (int)CurrentMenuScrollState.MENUSCROLLSTATE_BOTTOMBOXES)
                    {
                        if (bRedrawMenu)
						{
							g.SetColor(Color.Black);
							// Bottom-box menus clear their row on partial redraws and draw the
							// label centred, in the highlight colour when selected.
							g.FillRect(0, initialDrawY - 1, nCanvasWidth, bitmapFont.GetHeight() + 1);
						}
                        nStartx = nMenuDX + nMenuWidth / 2 - bitmapFont.StringWidth(FileManager.szString[nMenu[j]]) / 2;
                        nWidthMenuItem = bitmapFont.StringWidth(FileManager.szString[nMenu[j]]);
						DrawHighlightedString(g, FileManager.szString[nMenu[j]], nMenuDX + nMenuWidth / 2 - bitmapFont.StringWidth(FileManager.szString[nMenu[j]]) / 2, initialDrawY, GlobalConstants.TOP | GlobalConstants.LEFT, nCurrentMenuItem == j);
					}
					else
					{
						// Results-box rows repaint their strip of background, put the label at the
						// left and the current value on the next line right-aligned 9 px from the
						// edge.
						if (bRedrawMenu) DrawResultsBackground(g, nMenuDX, initialDrawY, nMenuWidth, nMenuScrollDistance);
						sb = sb.Remove(0, sb.Length);
                        int lIdx = nMenu[j];
						if (!bArrayFilled) nWidthMenuItem = nMenuItemWidths[itemCount++] = bitmapFont.StringWidth(FileManager.szString[lIdx]);
						DrawHighlightedString(g, FileManager.szString[lIdx], nMenuDX, initialDrawY, GlobalConstants.TOP | GlobalConstants.LEFT, nCurrentMenuItem == j);
                        if (lIdx == 48) sb.Append(FileManager.szString[51 + resData[((int)SaveBufferOffsets.FILE_SETTINGS_DIFF)]]);
						else if (lIdx == 49) sb.Append(FileManager.szString[resData[(int)SaveBufferOffsets.FILE_SETTINGS_CONFIRM] == 1 ? 55 : 56]);
						else if (lIdx == 50) { sb.Append((resData[(int)SaveBufferOffsets.FILE_SETTINGS_VOLUME] * 100) / 8); sb.Append("%"); }
						else if (lIdx == 65) sb.Append(musicName.ToString());
						else if (lIdx == 66) sb.Append(szBackgroundNames[resData[(int)SaveBufferOffsets.FILE_SETTINGS_BG]]);
                        if (sb.Length > 0)
						{
							int tmpX = nMenuDX + nMenuWidth - bitmapFont.StringWidth(sb.ToString()) - 9;
							if (nCurrentMenuItem == j)
							{
								// The selected row gets white arrows on both sides of its value;
								// their corner points are stored for other readers.
								nLArrowDimension[0] = tmpX - 9;
                                nLArrowDimension[1] = initialDrawY + bitmapFont.GetHeight() + 3;
                                nLArrowDimension[2] = tmpX;
                                nLArrowDimension[3] = initialDrawY + bitmapFont.GetHeight();
                                nLArrowDimension[4] = tmpX;
                                nLArrowDimension[5] = initialDrawY + bitmapFont.GetHeight() + 9;
                                DrawArrow(g, tmpX, initialDrawY + bitmapFont.GetHeight() + bitmapFont.GetHeight() / 3, ARROW_LEFT, 9, Color.White);
							}
							DrawHighlightedString(g, sb.ToString(), tmpX, initialDrawY + bitmapFont.GetHeight(), GlobalConstants.TOP | GlobalConstants.LEFT, nCurrentMenuItem == j);
							tmpX += bitmapFont.StringWidth(sb.ToString()) - 2;
							if (nCurrentMenuItem == j)
							{
								nRArrowDimension[0] = tmpX + 9;
                                nRArrowDimension[1] = initialDrawY + bitmapFont.GetHeight() + 3;
                                nRArrowDimension[2] = tmpX;
                                nRArrowDimension[3] = initialDrawY + bitmapFont.GetHeight();
                                nRArrowDimension[4] = tmpX;
                                nRArrowDimension[5] = initialDrawY + bitmapFont.GetHeight() + 9;
                                DrawArrow(g, tmpX, initialDrawY + bitmapFont.GetHeight() + bitmapFont.GetHeight() / 3, ARROW_RIGHT, 9, Color.White);
							}

						}
					}
                initialDrawY += nMenuScrollDistance;
			}
            nSEndY = initialDrawY;
            
			// After a results-box draw the widths are final and no longer rewritten.
			if (nMenuType != (int)CurrentMenuScrollState.MENUSCROLLSTATE_SCROLLBOXES && nMenuType != (int)CurrentMenuScrollState.MENUSCROLLSTATE_BOTTOMBOXES) bArrayFilled = true;
			if (bScrollMenu)
			{
                // The scroll arrows appear only when items are hidden above or below the window.
                if (nMenuScrollStartIndex > 0) DrawArrow(g, nMenuDX + nMenuWidth / 2, nMenuDY, ARROW_UP, 9, Color.White);
                if (nMenuScrollStartIndex + nMenuScrollLength < nCurrentMenuLength - 1) DrawArrow(g, nMenuDX + nMenuWidth / 2, nMenuDY + nMenuHeight - 9, ARROW_DOWN, 9, Color.White);
            }
			g.PopClip();
		}

		void CalculateBoxWidth()
		{
			maxTitleBoxWidth = 0;
			// Widest label among the current items plus 8; measuring needs nMenu filled first.
			for (int i = 0; i < nCurrentMenuLength; i++) if (bitmapFont.StringWidth(FileManager.szString[nMenu[i]]) > maxTitleBoxWidth) maxTitleBoxWidth = bitmapFont.StringWidth(FileManager.szString[nMenu[i]]);
			maxTitleBoxWidth += 8;
		}

		void DisplayConfirmDialog(int confirmState) 
		{
			SetMenu((int)CurrentMenuState.MENUSTATE_MAINMENU, (int)MenuStates.MENU_ALL);
			sb = sb.Remove(0, sb.Length);
			// Any question opens with the first option selected; its text is laid out for the
			// display width minus 16 and four lines.
			nConfirmState = confirmState;
			bIsDialogActive = true;
			nDialogSelectionIndex = 0;
			// A fixed markup prefix goes before the lower-cased confirmation text.
			sb.Append("<ac><cffffff>").Append(GlobalConstants.CONFIRMSTRINGS.ToLower());
			TInit(sb.ToString(), bitmapFont, nDBWidth - 16, bitmapFont.GetHeight() * 4);
            bQueueRedrawAll = true;
		}
	
		void ActivateConfirmDialog()
		{
            // Handle "yes"
			if (nDialogSelectionIndex == 0) ChangeState(nConfirmState, true);
            // Handle exit-from-splashscreen "no"
			else if (bExitFromSplash) {
                // Reached when the dialog was answered from the splash with a key, because
                // RunState sets bExitFromSplash first. The soft-key path in state 6 does not set
                // it and takes the next branch instead.
                SetMenu((int)CurrentMenuState.MENUSTATE_SPLASHSCREEN, (int)MenuStates.MENU_ALL);
                bExitFromSplash = false;
            } else if (nCurrentState == 6) {
                SetMenu((int)CurrentMenuState.MENUSTATE_CONFIG, (int)MenuStates.MENU_ALL);
                SetMenu((int)CurrentMenuState.MENUSTATE_SPLASHSCREEN, 2);
            }
          
            // The dialog always closes here and the whole screen is redrawn.
            bIsDialogActive = false;
            bQueueRedrawAll = true;
		}

		void DrawConfirmDialog(GameGraphics g)
		{
            // Dialog height is the text height + 2 plus two and a half lines, centred vertically.
            // For example, text 48 and font 12 give 80, and dy 108 in a 296 px area.
            int dh = totalHeight + 2 + bitmapFont.GetHeight() * 2 + bitmapFont.GetHeight() / 2; int dy = (nDBHeight - dh) / 2;
            int dx = 8;
            // In landscape the dialog narrows by |width − height| and is indented by half of that.
            if (!DDR.bPotrait)
            { 
                dh += 2; // Extra padding to show the regular bottom border properly
                nW = nDBWidth - Math.Abs(GetWidth() - GetHeight()); dx = Math.Abs(GetWidth() - GetHeight()) / 2;
            }
            // Up to top part of bubble render
            if (bRedrawAll)
			{
				g.SetColor(Color.Black);
				g.FillRect(dx, dy, nW, dh);
				g.SetColor(156, 194, 25);
				g.DrawRect(dx, dy, nW, dh);
				Render(g, dx, dy + 1);
			}
            // The two option lines start below the text; with the example above they start at y
            // 164.
            dy += totalHeight + 2 + bitmapFont.GetHeight() / 2;
			if (bRedrawAll || bRedrawMenu)
			{
				if (bRedrawMenu)
				{
					// Clear the options area
					g.SetColor(Color.Black);
                    // Partial redraws clear only the options area before both lines are drawn
                    // again with the current highlight.
                    g.FillRect(dx + 1, dy, nW - 2, bitmapFont.GetHeight() * 2);
				}
				string szYes = FileManager.szString[32].ToLower();
                string szNo = FileManager.szString[33].ToLower();
				int sx = nDBWidth / 2 - bitmapFont.StringWidth(szYes)/2;
				nStartXConfirmation = sx;
                nStartYConfirmation = dy;
                nWidthConfirmation[0] = bitmapFont.StringWidth(szYes);
                nWidthConfirmation[1] = bitmapFont.StringWidth(szNo);
                DrawHighlightedString(g, szYes, sx, dy, GlobalConstants.TOP | GlobalConstants.LEFT, nDialogSelectionIndex == 0);
                sx = nDBWidth / 2 - bitmapFont.StringWidth(szNo) / 2;
                dy += bitmapFont.GetHeight();
                DrawHighlightedString(g, szNo, sx, dy, GlobalConstants.TOP | GlobalConstants.LEFT, nDialogSelectionIndex == 1);
			}
		}

        // Multi-usage pointer
        public static System.Text.StringBuilder sb = new System.Text.StringBuilder();

        // Set when the confirmation dialog was opened from the splash screen
        public static bool bExitFromSplash = false;
    }
}
