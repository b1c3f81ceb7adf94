/*
 * Drives the game through its menus, each test in a Game of its own. Tests press keys, click and
 * run frames until a numbered state is reached, then check the engine's fields and StateEngine's
 * statics. The states seen here run from 0 through 6 to 8, whose items lead to 9 to 13, and keys
 * lead back to 8. Tests that need stored settings build the Game with true, and the settings file
 * is checked after a Game is disposed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DDR.Tests
{
	public class MenuTests
	{
		[Fact]
		public void StartShowsLogoLoadingAndSplash()
		{
			using (Game game = new Game())
			{
				// One more frame is drawn in state 1 before lit pixels are counted, so the count
				// sees that state's drawing.
				game.RunTo(1);
				game.Frame();
				Assert.True(game.LitPixels(0, 100) > 0);
				game.RunTo(6);
				Assert.Equal("Exit", game.Engine.drawSoftKeys[1]);
				// the prompt under the title, in the recoloured bitmap font
				Assert.True(game.LitPixels(132, 11) > 0);
			}
		}

		[Fact]
		public void MainMenuMovesWithWrapAroundAndSelects()
		{
			using (Game game = new Game())
			{
				game.ToMainMenu();
				game.Key(Keys.Up);
				// Up from item 0 wraps to 5, so the main menu holds six items, 0 to 5, and Down
				// from 5 wraps back to 0.
				Assert.Equal(5, StateEngine.nCurrentMenuItem);
				game.Key(Keys.Down);
				Assert.Equal(0, StateEngine.nCurrentMenuItem);
				// The digit keys move too: 8 steps down like Down (0 to 1), and 2 steps up like Up
				// (1 to 0).
				game.Key(Keys.D8);
				Assert.Equal(1, StateEngine.nCurrentMenuItem);
				game.Key(Keys.D2);
				Assert.Equal(0, StateEngine.nCurrentMenuItem);

				// D5 selects item 0 and leads to state 9, whose item 3 returns to 8; F1 on state 8
				// reaches 9 as well.
				game.Key(Keys.D5);
				game.RunTo(9);
				game.Choose(3);
				game.RunTo(8);
				game.Key(Keys.F1);
				game.RunTo(9);
				game.Choose(3);
				game.RunTo(8);

				// a click on the third item opens the settings
				GameEngine engine = game.Engine;
				// The point is the middle of the third row: rows start at nSStartY and lie
				// nMenuScrollDistance apart, so a start of 100 and a distance of 20 give y 150,
				// inside row 2's span of 140 to 160.
				game.Click(engine.nMenuDX + engine.nMenuWidth / 2, engine.nSStartY + 2 * engine.nMenuScrollDistance + engine.nMenuScrollDistance / 2);
				game.RunTo(11);
			}
		}

		[Fact]
		public void ExitAsksYesOrNo()
		{
			using (Game game = new Game())
			{
				game.RunTo(6);
				// F2 in state 6 raises a dialog; Down then Enter takes its second answer, which
				// closes it and keeps state 6.
				game.Key(Keys.F2);
				Assert.True(game.Engine.bIsDialogActive);
				game.Key(Keys.Down);
				game.Key(Keys.Enter);
				Assert.False(game.Engine.bIsDialogActive);
				Assert.Equal(6, game.State);
				Assert.Equal("Exit", game.Engine.drawSoftKeys[1]);

				game.Key(Keys.Enter);
				game.RunTo(8);
				game.Choose(5);
				Assert.True(game.Engine.bIsDialogActive);
				game.Key(Keys.D8);
				game.Key(Keys.D5);
				// After the 8 and 5 keys the state is still 8; the two Enter presses and two
				// frames after them clear StateEngine.bIsRunning.
				Assert.Equal(8, game.State);
				game.Key(Keys.Enter);
				game.Key(Keys.Enter);
				game.Frames(2);
				Assert.False(StateEngine.bIsRunning);
			}
		}

		[Fact]
		public void TheConfirmMenuShowsTheAnswerChosenAndYesGoesOn()
		{
			using (Game game = new Game())
			{
				game.RunTo(6);
				// State -8 shows the confirm menu, which starts on No in StateEngine.sb; Left
				// switches it to Yes.
				game.Engine.ChangeState(-8);
				game.RunTo(-8);
				Assert.Equal("< No >", StateEngine.sb.ToString());
				game.Key(Keys.Left);
				Assert.Equal("< Yes >", StateEngine.sb.ToString());
				// yes goes to the state to confirm, here the first (0, the logo) on a cleared stack
				game.Key(Keys.Enter);
				game.Frame();
				Assert.Equal(0, game.State);
			}
		}

		[Fact]
		public void SettingsChangeAndAreReadBackAtTheNextStart()
		{
			using (Game game = new Game())
			{
				game.ToMainMenu();
				// the background's tiles each drawn whole across the screen: a tile of two colours shows both
				Bitmap tile = new Bitmap(16, 16);
				using (Graphics gt = Graphics.FromImage(tile))
				{
					gt.Clear(Color.Red);
					gt.FillRectangle(Brushes.Blue, 0, 8, 16, 8);
				}
				game.Set("back", tile);
				game.Choose(2);
				game.RunTo(11);
				Assert.True(game.Pixels(0, game.Get<int>("nCanvasHeight"), c => c.ToArgb() == Color.Blue.ToArgb()) >= 8 * game.Get<int>("nCanvasWidth"));
				for (int i = 1; i <= 4; i++)
				{
					// Each Enter steps the difficulty and wraps after 3: the presses give 1, 2, 3,
					// then 0.
					game.Key(Keys.Enter);
					Assert.Equal(i % 4, game.Setting(SaveBufferOffsets.FILE_SETTINGS_DIFF));
				}
				game.Key(Keys.Down);
				game.Key(Keys.Left);
				// Left on the volume row gives setting 7 and sound level 87; two presses of Right
				// then bring the sound level to 0.
				Assert.Equal(7, game.Setting(SaveBufferOffsets.FILE_SETTINGS_VOLUME));
				Assert.Equal(87, (int)Game.Sound("S_curVolumeLevel"));
				game.Key(Keys.Right);
				game.Key(Keys.Right);
				Assert.Equal(0, (int)Game.Sound("S_curVolumeLevel"));
				game.Key(Keys.Down);
				game.Key(Keys.Enter);
				Assert.Equal(0, game.Setting(SaveBufferOffsets.FILE_SETTINGS_CONFIRM));
				// Up twice returns to the difficulty row, where Right takes it from 0 to 1, the
				// value read back after the restart.
				game.Key(Keys.Up);
				game.Key(Keys.Up);
				game.Key(Keys.Right);
			}
			Assert.True(File.Exists(Game.SettingsFile));
			using (Game game = new Game(true))
			{
				game.ToMainMenu();
				Assert.Equal(1, game.Setting(SaveBufferOffsets.FILE_SETTINGS_DIFF));
				Assert.Equal(0, game.Setting(SaveBufferOffsets.FILE_SETTINGS_VOLUME));
				Assert.Equal(0, game.Setting(SaveBufferOffsets.FILE_SETTINGS_CONFIRM));
			}
		}

		[Fact]
		public void ScoreRankingCyclesSongsWithTheirHighScoresAndBackgrounds()
		{
			// Scores take 4 bytes per song from FILE_SETTINGS_SCORE; a 1 in byte 2 of song 10's
			// record reads back as 256.
			Game.WriteSettings((int)SaveBufferOffsets.FILE_SETTINGS_SCORE + 10 * 4 + 2, 1);
			using (Game game = new Game(true))
			{
				game.ToMainMenu();
				game.Choose(1);
				game.RunTo(10);
				Assert.Equal("starlight drive", game.Get<System.Text.StringBuilder>("musicName").ToString());
				// Left from song 0 wraps to song 10 and Right returns to 0, so eleven songs are
				// cycled.
				game.Key(Keys.Left);
				Assert.Equal(10, game.Setting(SaveBufferOffsets.FILE_SETTINGS_MUSIC));
				Assert.Equal("last train home", game.Get<System.Text.StringBuilder>("musicName").ToString());
				Assert.Equal(256, game.Get<int>("nMusicHighScore"));
				game.Key(Keys.Right);
				Assert.Equal(0, game.Setting(SaveBufferOffsets.FILE_SETTINGS_MUSIC));
				Assert.Equal(0, game.Get<int>("nMusicHighScore"));

				game.Key(Keys.Down);
				game.Key(Keys.Right);
				// Right takes the background from 0 to 1, and two more presses wrap it to 0, so
				// there are three.
				Assert.Equal(1, game.Setting(SaveBufferOffsets.FILE_SETTINGS_BG));
				game.Key(Keys.Right);
				game.Key(Keys.Right);
				Assert.Equal(0, game.Setting(SaveBufferOffsets.FILE_SETTINGS_BG));
			}
		}

		[Fact]
		public void KeyConfigAndAboutScrollAndGoBack()
		{
			using (Game game = new Game())
			{
				game.ToMainMenu();
				game.Choose(3);
				game.RunTo(12);
				Assert.Equal("Back", game.Engine.drawSoftKeys[1]);
				game.Key(Keys.F2);
				game.RunTo(8);

				game.Choose(4);
				game.RunTo(13);
				game.Key(Keys.Down);
				// Down and the 2 key move linePos by one each way.
				Assert.Equal(1, game.Get<int>("linePos"));
				game.Frames(2);
				game.Key(Keys.D2);
				Assert.Equal(0, game.Get<int>("linePos"));
				game.Key(Keys.F2);
				game.RunTo(8);
			}
		}

		[Fact]
		public void GameMenuOffersTheDifficultiesUnderTheSongsName()
		{
			using (Game game = new Game())
			{
				game.ToMainMenu();
				game.Choose(0);
				game.RunTo(9);
				// The game menu holds four entries, and its scroll counter falls from frame to
				// frame.
				Assert.Equal(new int[] { 68, 69, 70, 46 }, new ArraySegment<int>(StateEngine.nMenu, 0, StateEngine.nCurrentMenuLength));
				int nScroll = game.Get<int>("nScrollDrawCounter");
				game.Frame();
				Assert.True(game.Get<int>("nScrollDrawCounter") < nScroll);
				game.Choose(3);
				game.RunTo(8);
			}
		}

		[Fact]
		public void LosingFocusPausesUntilBack()
		{
			using (Game game = new Game())
			{
				game.ToMainMenu();
				game.Deactivate();
				game.RunTo(7);
				Assert.Equal("Back", game.Engine.drawSoftKeys[1]);
				game.Key(Keys.F2);
				game.RunTo(8);
			}
		}

		[Fact]
		public void GameLoopPausesAfterTheKeyDelay()
		{
			using (Game game = new Game())
			{
				game.ToMainMenu();
				// With the last key press KEY_DELAY_TIME in the past, the loop that StartGame
				// starts reaches state 7 without waiting; each wait pumps messages and gives up
				// after 5 s.
				game.Form.lastPressedTime = StateEngine.CurrentTimeMillis() - GlobalConstants.KEY_DELAY_TIME;
				game.Engine.StartGame();
				long nEnd = StateEngine.CurrentTimeMillis() + 5000;
				while (game.State != 7 && StateEngine.CurrentTimeMillis() < nEnd)
				{
					Application.DoEvents();
					Thread.Sleep(10);
				}
				Assert.Equal(7, game.State);
				// the loop ends and exits through the form, which must keep its messages going
				StateEngine.bIsRunning = false;
				Thread gameThread = game.Get<Thread>("gameThread");
				while (gameThread.IsAlive && StateEngine.CurrentTimeMillis() < nEnd + 5000)
				{
					Application.DoEvents();
					Thread.Sleep(10);
				}
				Assert.False(gameThread.IsAlive);
			}
		}
	}
}
