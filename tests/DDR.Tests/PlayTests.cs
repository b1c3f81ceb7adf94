/*
 * Plays short charts that the tests write to res/test.asi, with the first song reference pointed
 * at that file. The reference is swapped in the constructor and restored in Dispose, which xUnit
 * runs around each test. Play walks from the main menu to state 22, the play; Hit, Hold and
 * RunPast then time keys and frames against currentTime and the clock since startTime. Grade
 * counts are read by name through Counts. By the tests' use, index 0 or 1 is a hit, 3 boo, 4 miss,
 * 5 a freeze held OK and 6 one let go, NG.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace DDR.Tests
{
	/*
	 * Game play on short charts of the tests' own, put in place of the first song.
	 */
	public class PlayTests : IDisposable
	{
		/// <summary>
		/// Chart record types; WriteChart writes type 1 only for the closing record it adds.
		/// </summary>
		private const int TAP = 0, FREEZE = 2, FREEZE_END = 3;
		private const int LEFT = 1, DOWN = 2, UP = 3, RIGHT = 4;
		/// <summary>
		/// Indexed by lane number 1-4, so entry 0 is unused.
		/// </summary>
		private static Keys[] LANEKEYS = { Keys.None, Keys.Left, Keys.Down, Keys.Up, Keys.Right };
		/// <summary>
		/// Taken when the instance is made, before the constructor overwrites the entry.
		/// </summary>
		private string szFirstSong = GlobalConstants.ASIFILEREFS[0];

		public PlayTests()
		{
			GlobalConstants.ASIFILEREFS[0] = "test.asi";
		}

		public void Dispose()
		{
			GlobalConstants.ASIFILEREFS[0] = szFirstSong;
		}

		// Writes the chart: scroll time 1 s, records of { time in ms, type, lane 1-4, lowest difficulty }, the end 0.5 s after the last
		private static void WriteChart(int[,] records)
		{
			int nCount = records.GetLength(0);
			// 99 header bytes, 4 per record and 4 for the closing record: two records give 111
			// bytes.
			byte[] data = new byte[99 + 4 * nCount + 4];
			System.Text.Encoding.ASCII.GetBytes("test steps".PadRight(30)).CopyTo(data, 1);
			data[32] = 100;
			// The loop runs one step past the records to add the closing record 500 ms after the
			// last one, so it needs at least one record.
			for (int i = 0; i <= nCount; i++)
			{
				int nTime = i < nCount ? records[i, 0] : records[nCount - 1, 0] + 500;
				// Times are kept in 10 ms units, high byte first: 1500 ms is 150, bytes 0 and 150,
				// and 3000 ms is 300, bytes 1 and 44.
				data[99 + 4 * i] = (byte)(nTime / 10 >> 8);
				data[99 + 4 * i + 1] = (byte)(nTime / 10);
				data[99 + 4 * i + 2] = (byte)(i < nCount ? records[i, 1] : 1);
				// Low bits hold the lane, plus 4 for a freeze end, and the high nibble holds the
				// lowest difficulty: a RIGHT freeze end at level 0 gives 8, a DOWN tap at level 1
				// gives 2 | 16 = 18.
				data[99 + 4 * i + 3] = (byte)(i < nCount ? (records[i, 2] + (records[i, 1] == FREEZE_END ? 4 : 0)) | records[i, 3] << 4 : 0);
			}
			File.WriteAllBytes(GlobalConstants.APP_PATH + "/res/test.asi", data);
		}

		// From the start to game play at a difficulty
		private static void Play(Game game, int nLevel)
		{
			game.ToMainMenu();
			game.Choose(0);
			game.RunTo(9);
			// In state 9 the item numbered nLevel picks the difficulty.
			game.Choose(nLevel);
			game.RunTo(22, 200);
		}

		// Presses the lanes' keys when the song is at nTime (the frame that reads them starts then)
		private static void Hit(Game game, int nTime, params int[] lanes)
		{
			// Frames run until 250 ms before the time, then the thread spins on the clock so the
			// keys go in at nTime and not a frame early.
			game.RunUntil(() => game.Get<int>("currentTime") >= nTime - 250);
			while (StateEngine.CurrentTimeMillis() - game.Get<long>("startTime") < nTime) System.Threading.Thread.Sleep(1);
			game.Key(Array.ConvertAll(lanes, nLane => LANEKEYS[nLane]));
		}

		// Presses the lane's key every frame, as a held key repeats, until the song is at nTime
		private static void Hold(Game game, int nLane, int nTime)
		{
			while (game.State == 22 && game.Get<int>("currentTime") < nTime) game.Key(LANEKEYS[nLane]);
		}

		private static void RunPast(Game game, int nTime)
		{
			// Also stops when play ends, so a finished song cannot hold the wait.
			game.RunUntil(() => game.State != 22 || game.Get<int>("currentTime") >= nTime);
		}

		private static int[] Counts(Game game)
		{
			return game.Get<int[]>("nPopn_rsCou");
		}

		[Fact]
		public void ArrowsRiseAndAreGradedByTheirKeys()
		{
			WriteChart(new int[,] { { 1500, TAP, LEFT, 0 }, { 2000, TAP, RIGHT, 0 } });
			using (Game game = new Game())
			{
				// the song is asked to loop (SND_ASYNC | SND_LOOP)
				Assert.Contains("SndPlayAsync flags 9", Game.NativeOutput(() => Play(game, 0)));
				Assert.Equal(0, (int)Game.Sound("S_nMusic"));
				// The game keeps lanes 0-based, so the first arrow is in place once its lane reads
				// LEFT - 1.
				game.RunUntil(() => game.Get<int[,]>("asi")[0, 2] == LEFT - 1);
				Hit(game, 1500, LEFT);
				Assert.Equal(1, Counts(game)[0] + Counts(game)[1]);
				Assert.Equal(1, game.Get<int>("nPopn_cbCnt"));
				Assert.True(game.Get<int>("ddr_point") > 0);

				RunPast(game, 2400);
				// The RIGHT arrow at 2000 ms goes unpressed, so by 2400 it is a miss and the combo
				// is 0.
				Assert.Equal(1, Counts(game)[4]);
				Assert.Equal(0, game.Get<int>("nPopn_cbCnt"));
				Assert.Equal(12, game.Get<int[]>("nPopn_mtVal")[1]);
			}
		}

		[Fact]
		public void AClearShowsResultsSavesTheHighScoreAndOffersARetry()
		{
			WriteChart(new int[,] { { 1500, TAP, LEFT, 0 }, { 1800, TAP, UP, 0 }, { 2100, TAP, DOWN, 0 } });
			using (Game game = new Game())
			{
				Play(game, 0);
				// Taken during play so they can be checked once the game's buffers are freed.
				Region[] regions = { game.Get<Region>("reg"), game.Get<Region>("regclip") };
				Hit(game, 1500, LEFT);
				int nScore = game.Get<int>("ddr_point");
				game.RunTo(25);
				// the play area's clip regions are freed with the game's buffers
				using (Bitmap bmp = new Bitmap(1, 1))
				using (Graphics gr = Graphics.FromImage(bmp))
					foreach (Region region in regions) Assert.Throws<ArgumentException>(() => region.GetBounds(gr));
				Assert.Equal(1, game.Get<int>("nPopn_gameResult"));
				game.RunTo(29, 100);
				// The 1800 and 2100 ms arrows go unhit and count as the two misses.
				Assert.Equal(new int[] { 1, 0, 0, 0, 2, 0, 0 }, Counts(game));
				// Enter is pressed after frame 85 of the results; it retries, and the retry with
				// no hits leaves the first play's high score in place.
				game.RunUntil(() => game.Get<int>("nFrameCount") > 85);
				game.Key(Keys.Enter);
				game.RunTo(22, 200);

				game.RunTo(29, 200);
				game.RunUntil(() => game.Get<int>("nFrameCount") > 85);
				game.Key(Keys.Left);
				game.Key(Keys.Enter);
				game.RunTo(8);
				game.Choose(1);
				game.RunTo(10);
				Assert.Equal(nScore, game.Get<int>("nMusicHighScore"));
			}
			// The low byte of song 0's score record is non-zero once the game is disposed.
			Assert.Equal(1, File.ReadAllBytes(Game.SettingsFile)[(int)SaveBufferOffsets.FILE_SETTINGS_SCORE + 3] > 0 ? 1 : 0);
		}

		[Fact]
		public void AnEmptyGaugeFailsTheSong()
		{
			int[,] records = new int[14, 4];
			for (int i = 0; i < 14; i++)
			{
				// Fourteen unhit taps 100 ms apart, lanes cycling 1 to 4, empty the gauge: state
				// 23 with result 0, then 25, 24 and 8.
				records[i, 0] = 1000 + 100 * i;
				records[i, 1] = TAP;
				records[i, 2] = 1 + i % 4;
			}
			WriteChart(records);
			using (Game game = new Game())
			{
				Play(game, 0);
				game.RunTo(23, 100);
				Assert.Equal(0, game.Get<int>("nPopn_gameResult"));
				game.RunTo(25);
				game.RunTo(24);
				game.RunTo(8);
			}
		}

		[Fact]
		public void ARankOfAOrBetterLeadsToTheCredits()
		{
			WriteChart(new int[,] { { 1500, TAP, LEFT, 0 }, { 2000, TAP, RIGHT, 0 } });
			using (Game game = new Game())
			{
				Play(game, 0);
				Hit(game, 1500, LEFT);
				Hit(game, 2000, RIGHT);
				game.RunTo(29, 200);
				// Both arrows hit gives result 3; state 30 follows 29 and F2 leaves it for the
				// main menu.
				Assert.Equal(3, game.Get<int>("nPopn_gameResult"));
				game.RunTo(30, 200);
				game.Frames(3);
				game.Key(Keys.F2);
				game.RunTo(8);
			}
		}

		[Fact]
		public void PauseReplaysTheGradesThenGivesBackTheKeys()
		{
			WriteChart(new int[,] { { 1500, TAP, LEFT, 0 }, { 2500, TAP, RIGHT, 0 }, { 3500, TAP, UP, 0 } });
			using (Game game = new Game())
			{
				Play(game, 0);
				Hit(game, 1500, LEFT);
				game.Key(Keys.F1);
				// F1 pauses into state 14; its items 1 and 2 open states 11 and 12, and each comes
				// back to 14.
				game.RunTo(14);

				// settings and key config from the pause menu come back to it
				game.Choose(1);
				game.RunTo(11);
				game.Choose(3);
				game.RunTo(14);
				game.Choose(2);
				game.RunTo(12);
				game.Key(Keys.F2);
				game.RunTo(14);

				Image background = game.Get<Image>("gameBackground");
				game.Choose(0);
				// Item 0 resumes: the counts reset and the earlier grades are replayed by song
				// time, so by 1700 ms the hit is back and replay has ended.
				game.RunTo(22);
				// the replay makes the play screen's background anew and frees the last
				Assert.Throws<ArgumentException>(() => background.Width);
				Assert.True(game.Engine.bIsReplayingGame);
				Assert.Equal(0, Counts(game)[0] + Counts(game)[1]);
				RunPast(game, 1700);
				Assert.Equal(1, Counts(game)[0] + Counts(game)[1]);
				Assert.False(game.Engine.bIsReplayingGame);
				Hit(game, 2500, RIGHT);
				// The combo from the replayed hit carries on, so the 2500 ms hit makes it 2.
				Assert.Equal(2, game.Get<int>("nPopn_cbCnt"));

				game.Key(Keys.F1);
				game.RunTo(14);
				game.Choose(3);
				// Item 3 asks for confirmation, and Enter on it leads to the main menu.
				Assert.True(game.Engine.bIsDialogActive);
				game.Key(Keys.Enter);
				game.RunTo(8, 100);
			}
		}

		// Pixels in the colour of the arrow or its flash frame
		private static int ArrowPixels(Game game)
		{
			// Reads the form's private BackBuffer by reflection and samples every second pixel
			// each way, so about a quarter of the matching pixels are counted.
			Bitmap bmp = (Bitmap)game.Form.GetType().GetField("BackBuffer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(game.Form);
			int nCount = 0;
			for (int y = 0; y < bmp.Height; y += 2)
				for (int x = 0; x < bmp.Width; x += 2)
				{
					Color c = bmp.GetPixel(x, y);
					if ((c.R == 220 && c.G == 60 && c.B == 200) || (c.R == 250 && c.G == 130 && c.B == 230)) nCount++;
				}
			return nCount;
		}

		[Fact]
		public void TheArrowSettingChoosesWhereArrowsShow()
		{
			WriteChart(new int[,] { { 1800, TAP, LEFT, 0 }, { 1800, TAP, RIGHT, 0 } });
			foreach (int nSetting in new int[] { 0, 3 })
			{
				// The arrow setting sits at the offset named FILE_SETTINGS_DIFF and picks its row
				// of ARROWAREA; 500 ms before the arrows are due, setting 0 shows arrow pixels and
				// setting 3 none.
				Game.WriteSettings((int)SaveBufferOffsets.FILE_SETTINGS_DIFF, nSetting);
				using (Game game = new Game(true))
				{
					Play(game, 0);
					Assert.Equal(GlobalConstants.ARROWAREA[nSetting, 0], game.Get<int>("nArrowDrawAreaUP"));
					Assert.Equal(GlobalConstants.ARROWAREA[nSetting, 1], game.Get<int>("nArrowDrawAreaDOWN"));
					RunPast(game, 1300);
					if (nSetting == 0) Assert.True(ArrowPixels(game) > 0); else Assert.Equal(0, ArrowPixels(game));
				}
			}
		}

		[Fact]
		public void EachDifficultyPlaysItsOwnArrows()
		{
			// Level 0 loads the left tap and the freeze's head and end, 3, and each higher level
			// adds one tap.
			WriteChart(new int[,] { { 1100, TAP, LEFT, 0 }, { 1200, TAP, DOWN, 1 }, { 1300, TAP, UP, 2 }, { 1400, FREEZE, RIGHT, 0 }, { 1700, FREEZE_END, RIGHT, 0 } });
			for (int nLevel = 0; nLevel < 3; nLevel++)
			{
				using (Game game = new Game())
				{
					Play(game, nLevel);
					game.RunUntil(() => !game.Get<bool>("stepFlg"));
					// taps of the difficulty and below, and the freeze arrow's head and end
					Assert.Equal(nLevel + 3, game.Get<int>("nIdx"));
				}
			}
		}

		[Fact]
		public void AMissVibratesOnlyWhenVibrationIsOn()
		{
			WriteChart(new int[,] { { 1200, TAP, LEFT, 0 } });
			foreach (int nVibration in new int[] { 1, 0 })
			{
				// Vibration sits at the offset named FILE_SETTINGS_CONFIRM; standard error is
				// captured and restored in finally, so a failed assert cannot leave it redirected.
				Game.WriteSettings((int)SaveBufferOffsets.FILE_SETTINGS_CONFIRM, nVibration);
				StringWriter error = new StringWriter();
				TextWriter oldError = Console.Error;
				Console.SetError(error);
				try
				{
					using (Game game = new Game(true))
					{
						Play(game, 0);
						RunPast(game, 1800);
						Assert.Equal(1, Counts(game)[4]);
					}
				}
				finally
				{
					Console.SetError(oldError);
				}
				Assert.Equal(nVibration == 1, error.ToString().Contains("vibration on"));
			}
		}

		[Fact]
		public void AFreezeArrowHeldToItsEndIsOkAndLetGoIsNg()
		{
			// Left's freeze runs 1500-3000 ms and right's 2000-3500; left is pressed every frame,
			// right only at its start.
			WriteChart(new int[,] { { 1500, FREEZE, LEFT, 0 }, { 2000, FREEZE, RIGHT, 0 }, { 3000, FREEZE_END, LEFT, 0 }, { 3500, FREEZE_END, RIGHT, 0 } });
			using (Game game = new Game())
			{
				Play(game, 0);
				Hit(game, 1500, LEFT);
				Hold(game, LEFT, 1800);
				Hit(game, 2000, LEFT, RIGHT);
				// the left key is held, the right one let go
				Hold(game, LEFT, 2900);
				// Right, let go long before its end, is NG by 2900, while left's OK waits for its
				// end at 3000.
				Assert.Equal(1, Counts(game)[6]);
				Assert.Equal(0, Counts(game)[5]);
				Hold(game, LEFT, 3100);
				Assert.Equal(1, Counts(game)[5]);
			}
		}

		[Fact]
		public void AKeyFarFromTheArrowIsBooAndBreaksTheCombo()
		{
			WriteChart(new int[,] { { 1500, TAP, LEFT, 0 }, { 2500, TAP, LEFT, 0 } });
			using (Game game = new Game())
			{
				Play(game, 0);
				Hit(game, 1500, LEFT);
				// This press comes 350 ms before the 2500 ms arrow; it grades boo and breaks the
				// combo of 1.
				Hit(game, 2150, LEFT);
				Assert.Equal(1, Counts(game)[3]);
				Assert.Equal(0, game.Get<int>("nPopn_cbCnt"));
			}
		}
	}
}
