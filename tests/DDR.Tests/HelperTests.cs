using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace DDR.Tests
{
	/*
	 * The helpers the game draws, plays and reads its files with.
	 */
	public class HelperTests
	{
		/// <summary>
		/// Only statics: SoundPlayer's methods are invoked with a null target.
		/// </summary>
		private const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;

		// A static method of the sound player (an internal class of DDR)
		private static object CallSound(string szName, params object[] args)
		{
			return typeof(GameEngine).Assembly.GetType("DDR.SoundPlayer").GetMethod(szName, ANY).Invoke(null, args);
		}

		private static int LeftmostLit(Bitmap bmp)
		{
			for (int i = 0; i < bmp.Width; i++)
				for (int j = 0; j < bmp.Height; j++)
					if (bmp.GetPixel(i, j).ToArgb() != Color.Black.ToArgb()) return i;
			return -1;
		}

		private static BitmapFont LoadFont()
		{
			BitmapFont font = new BitmapFont();
			font.LoadFontImage(GlobalConstants.APP_PATH + "/res/font.png");
			font.LoadFontData("font.dat");
			return font;
		}

		// Runs action on a thread of its own: false if it has not ended in 10 s, as when an error dialog waits for OK
		private static bool EndsWithoutWaiting(Action action)
		{
			Thread thread = new Thread(() => action());
			// A background thread, so one still waiting after Join times out does not keep the
			// test process alive.
			thread.IsBackground = true;
			thread.Start();
			return thread.Join(10000);
		}

		[Fact]
		public void GraphicsDrawTranslatedAndAnchoredAndFontShadowsFallBehindTheText()
		{
			using (Bitmap bmp = new Bitmap(40, 40))
			using (Bitmap img = new Bitmap(4, 4))
			using (Graphics gr = Graphics.FromImage(bmp))
			{
				using (Graphics gi = Graphics.FromImage(img)) gi.Clear(Color.Red);
				gr.Clear(Color.Black);
				GameGraphics g = new GameGraphics();
				g.SetGraphics(gr, 0, 0, 40, 40);
				g.Translate(5, 7);
				g.DrawImage(img, 10, 10, 0, 0, 4, 4, false);
				// (10, 10) translated by (5, 7) lands at (15, 17); the pixel up and left of it
				// stays black.
				Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(15, 17).ToArgb());
				Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(14, 16).ToArgb());

				// the bottom right corner at (30, 30), translated
				g.DrawRegion(img, 0, 0, 4, 4, 0, 30, 30, GlobalConstants.BOTTOM | GlobalConstants.RIGHT);
				// Anchored bottom right at (30, 30), the 4 by 4 image covers 26 to 29 each way,
				// translated to x 31 to 34 and y 33 to 36: (31, 33) is its top left and (35, 37)
				// lies just past it.
				Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(31, 33).ToArgb());
				Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(35, 37).ToArgb());

				BitmapFont font = LoadFont();
				// Translation undone, so the text is measured in untranslated coordinates.
				g.Translate(-5, -7);
				gr.Clear(Color.Black);
				font.DrawString(g, "l", 10, 10, GlobalConstants.TOP | GlobalConstants.LEFT, false);
				int nPlain = LeftmostLit(bmp);
				gr.Clear(Color.Black);
				font.SetFontShadowOffset(3, 0);
				font.DrawString(g, "l", 10, 10, GlobalConstants.TOP | GlobalConstants.LEFT, false);
				// A shadow 3 pixels to the right leaves the leftmost lit column where the plain
				// text had it.
				Assert.Equal(nPlain, LeftmostLit(bmp));
			}
		}

		[Fact]
		public void FontsMeasureAndAnchorOnlyTheCharactersTheyDraw()
		{
			BitmapFont font = LoadFont();
			// Loading must not leave the image file open.
			Assert.False(Game.IsOpen(GlobalConstants.APP_PATH + "/res/font.png"));

			// '$' is not in the font; a code above 255 is read by its low byte, as the drawing reads it
			Assert.Equal(0, font.StringWidth("$"));
			int nWidth = -1;
			// 0x161 reads as its low byte 0x61, that is 'a'; run apart so a dialog waiting for OK
			// fails the test instead of hanging it.
			Assert.True(EndsWithoutWaiting(() => nWidth = font.CharWidth('\u0161')));
			Assert.Equal(font.CharWidth('a'), nWidth);

			// the second character alone, its right end at 30
			using (Bitmap bmp = new Bitmap(40, 20))
			using (Graphics gr = Graphics.FromImage(bmp))
			{
				gr.Clear(Color.Black);
				GameGraphics g = new GameGraphics();
				g.SetGraphics(gr, 0, 0, 40, 20);
				font.DrawSubstring(g, "ll", 1, 1, 30, 5, GlobalConstants.TOP | GlobalConstants.RIGHT, false);
				Assert.True(LeftmostLit(bmp) >= 30 - font.CharWidth('l'));
			}

			GameFont systemFont = new GameFont();
			systemFont.LoadFontData("", 10f, FontStyle.Regular);
			Assert.True(systemFont.SubstringWidth("llll", 0, 1) < systemFont.StringWidth("llll"));
		}

		[Fact]
		public void BitmapTextIsCachedOffScreenAndPastTheCacheSize()
		{
			using (Bitmap bmp = new Bitmap(40, 20))
			using (Graphics gr = Graphics.FromImage(bmp))
			{
				GameGraphics g = new GameGraphics();
				g.SetGraphics(gr, 0, 0, 40, 20);
				BitmapFont font = LoadFont();
				// the game caches its texts by drawing them above the screen
				font.DrawStringBitmap(g, "ready", 0, -100, Color.White, Color.White, Color.Gray, 1, GlobalConstants.TOP | GlobalConstants.LEFT);
				Assert.True(font.IsStringCached("ready"));
				// NUMCACHED + 1 more strings, so the cache has to take new strings past its count.
				for (int i = 0; i <= GlobalConstants.NUMCACHED; i++)
					font.DrawStringBitmap(g, "score " + i, 0, 0, Color.White, Color.White, Color.Gray, 1, GlobalConstants.TOP | GlobalConstants.LEFT);
				Assert.True(font.IsStringCached("score " + GlobalConstants.NUMCACHED));
			}
		}

		[Fact]
		public void SoundUnmutesAtItsVolumeAndClosesASoundItReplaces()
		{
			CallSound("S_SystemInit", new string[] { "song01.mp3" }, new byte[1]);
			CallSound("S_PlayMusic", 0, true);
			CallSound("S_UpdateSound");
			CallSound("S_Mute", true);
			CallSound("S_UpdateSound");
			CallSound("S_Mute", false);
			CallSound("S_UpdateSound");
			object[] args = { IntPtr.Zero, 0 };
			// Invoke writes out and ref results back into the args array, so the volume is read
			// from args[1].
			CallSound("waveOutGetVolume", args);
			// unchecked, as the product may overflow an int.
			Assert.Equal(unchecked(75 * GlobalConstants.SOUND_UNIT), (int)args[1]);
			CallSound("S_SystemStopMusic");

			SoundManager sound = new SoundManager();
			string szOutput = Game.NativeOutput(() =>
			{
				sound.Play("a.mp3", false);
				sound.Play("b.mp3", false);
				sound.Stop();
			});
			// Playing b must close a before b is opened.
			Assert.Matches("SndOpen a.mp3\n(.*\n)*aygshell: SndClose\n(.*\n)*aygshell: SndOpen b.mp3", szOutput);
		}

		[Fact]
		public void MusicAndLanguageFilesAreReadWholeAndClosed()
		{
			string szFile = GlobalConstants.APP_PATH + "/res/test.mus";
			byte[] data = new byte[40000];
			// A nonzero last byte, so a read that stops short fails the comparison.
			data[data.Length - 1] = 7;
			File.WriteAllBytes(szFile, data);
			byte[] read = FileManager.ReadMusicFile("test.mus");
			Assert.False(Game.IsOpen(szFile));
			Assert.Equal(data, read);

			// the second language's strings
			File.WriteAllText(GlobalConstants.APP_PATH + "/res/l2.txt", "second\n");
			try
			{
				FileManager.LoadLang(1);
				Assert.Equal("second", FileManager.szString[0]);
			}
			finally
			{
				// Language 0 is restored for the tests that follow.
				FileManager.LoadLang(0);
			}
		}

		[Fact]
		public void ArchiveHeadersReadEveryByteValue()
		{
			// two files: 0x80 bytes at 0, then 0x90 bytes of 0xAB at 0x80
			byte[] wad = new byte[4 + 16 + 0x110];
			// The count, big-endian in bytes 0 to 3, is 2; each entry then takes 8 bytes, start
			// then length: file 1 starts at 0x80 (byte 15) with length 0x90 (byte 19). Data begins
			// at byte 20, and 0x80 + 0x90 = 0x110 bytes follow.
			wad[3] = 2;
			wad[11] = 0x80;
			wad[15] = 0x80;
			wad[19] = 0x90;
			// 0x80, 0x90 and 0xAB have the top bit set, so a read that treated them as signed
			// bytes would go negative.
			for (int i = 20 + 0x80; i < wad.Length; i++) wad[i] = 0xAB;
			File.WriteAllBytes(GlobalConstants.APP_PATH + "/res/test.wad", wad);

			FileManager.OpenWad("test.wad");
			FileManager.GetFilePosition(1);
			FileManager.CloseWad();
			// Read after CloseWad: the position set by GetFilePosition must survive the close.
			Assert.Equal(0x80, FileManager.nWadFileStart);
			Assert.Equal(0x90, FileManager.nWadFileLength);

			using (StreamReader reader = FileManager.ReadFromWad("test.wad", 1))
				Assert.Equal(0xAB, reader.Read());
		}
	}
}
