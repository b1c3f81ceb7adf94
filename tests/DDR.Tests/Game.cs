using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DDR.Tests
{
	/*
	 * The game as DDR.Main joins it: a DDR form and its GameEngine, stepped frame by frame
	 * through the engine's own frame routine (gameTimer_Tick), keys and clicks given to the
	 * form as Windows Forms gives them.
	 */
	public class Game : IDisposable
	{
		/// <summary>
		/// Static is included so Field also finds static fields; for those, GetValue and SetValue
		/// ignore the object passed, so Get and Set work on StateEngine's statics through Engine.
		/// </summary>
		private const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

		public DDR Form;
		public GameEngine Engine;

		public static string SettingsFile = GlobalConstants.APP_PATH + "/res/Settings.txt";

		public Game() : this(false) { }

		public Game(bool bKeepSettings)
		{
			// Each Game starts from the default settings unless bKeepSettings asks to read what an
			// earlier Game or WriteSettings left; File.Delete does nothing when the file is
			// absent.
			if (!bKeepSettings) File.Delete(SettingsFile);
			// These statics outlive a Game and an earlier test may have left them set; because
			// they are shared, tests also run one at a time.
			StateEngine.bIsInitialised = false;
			StateEngine.bIsRunning = true;
			GameEngine.bExitFromSplash = false;
			DDR.ddr = Form = new DDR();
			DDR.theGameEngine = Engine = new GameEngine(Form);
			// Marks a key as pressed just now, so the key-delay pause cannot start during the
			// first frames.
			Form.lastPressedTime = StateEngine.CurrentTimeMillis();
			Engine.gameTimer = new Timer();
			Form.Show();
			Application.DoEvents();
		}

		public int State { get { return Engine.nCurrentState; } }

		// One pass of the game loop
		public void Frame()
		{
			// The tick handler is found by name, with a null sender; DoEvents then lets the form
			// handle what the frame queued.
			Engine.GetType().GetMethod("gameTimer_Tick", ANY).Invoke(Engine, new object[] { null, EventArgs.Empty });
			Application.DoEvents();
		}

		// Runs frames until bDone holds, at most nMaxFrames
		public void RunUntil(Func<bool> bDone, int nMaxFrames = 400)
		{
			// The check comes before each frame, so a condition already true costs no frame, and
			// at most nMaxFrames frames run before the assert fails.
			for (int nCount = 0; !bDone(); nCount++)
			{
				Assert.True(nCount < nMaxFrames, "timed out in state " + State);
				Frame();
			}
		}

		public void RunTo(int nState, int nMaxFrames = 400)
		{
			// The state must also have no change pending (nNextState -1), so a state about to be
			// left does not count as reached.
			RunUntil(() => State == nState && Engine.nNextState == -1, nMaxFrames);
		}

		public void Frames(int nCount)
		{
			for (int i = 0; i < nCount; i++) Frame();
		}

		// Keys as the form gets them, then a frame
		public void Key(params Keys[] keys)
		{
			foreach (Keys key in keys)
				Form.GetType().GetMethod("OnKeyDown", ANY).Invoke(Form, new object[] { new KeyEventArgs(key) });
			Frame();
		}

		public void Click(int x, int y)
		{
			Form.GetType().GetMethod("OnMouseDown", ANY).Invoke(Form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
			Frame();
		}

		public void Deactivate()
		{
			Form.GetType().GetMethod("OnDeactivate", ANY).Invoke(Form, new object[] { EventArgs.Empty });
		}

		// From the start to the splash screen, then the main menu
		public void ToMainMenu()
		{
			RunTo(6);
			Key(Keys.Enter);
			RunTo(8);
		}

		// The main menu item at nItem, selected with Enter
		public void Choose(int nItem)
		{
			while (StateEngine.nCurrentMenuItem != nItem) Key(Keys.Down);
			Key(Keys.Enter);
		}

		private FieldInfo Field(string szName)
		{
			FieldInfo field = typeof(GameEngine).GetField(szName, ANY);
			// GameEngine's fields are looked up first; a name found in neither gives null here and
			// a NullReferenceException in Get or Set.
			return field != null ? field : typeof(StateEngine).GetField(szName, ANY);
		}

		public T Get<T>(string szName)
		{
			return (T)Field(szName).GetValue(Engine);
		}

		public void Set(string szName, object value)
		{
			Field(szName).SetValue(Engine, value);
		}

		// A static field of the sound player (an internal class of DDR)
		public static object Sound(string szName)
		{
			return typeof(GameEngine).Assembly.GetType("DDR.SoundPlayer").GetField(szName, ANY).GetValue(null);
		}

		[DllImport("libc")]
		private static extern int dup(int nFd);

		[DllImport("libc")]
		private static extern int dup2(int nFd, int nFd2);

		// What the native stand-ins print to standard error while action runs
		public static string NativeOutput(Action action)
		{
			string szFile = Path.GetTempFileName();
			// Standard error is saved so it can be restored; native code writes to descriptor 2
			// directly, which Console.SetError would not catch.
			int nSaved = dup(2);
			// Descriptor 2 becomes a copy of the file's descriptor, so it still writes to the file
			// after the stream is closed.
			using (FileStream stream = new FileStream(szFile, FileMode.Create))
				dup2((int)stream.SafeFileHandle.DangerousGetHandle(), 2);
			try
			{
				action();
			}
			finally
			{
				// Restored even when action throws.
				dup2(nSaved, 2);
			}
			return File.ReadAllText(szFile);
		}

		[DllImport("libc")]
		private static extern int readlink(string szPath, byte[] buffer, int nSize);

		// Whether this process holds the file open
		public static bool IsOpen(string szFile)
		{
			byte[] buffer = new byte[4096];
			for (int nFd = 0; nFd < 1024; nFd++)
			{
				// readlink writes no terminating zero, so only nLength bytes are decoded;
				// descriptors not open give -1 and are skipped.
				int nLength = readlink("/proc/self/fd/" + nFd, buffer, buffer.Length);
				if (nLength > 0 && System.Text.Encoding.UTF8.GetString(buffer, 0, nLength) == Path.GetFullPath(szFile)) return true;
			}
			return false;
		}

		// Settings.txt as the game saves it: the default volume and one byte set
		public static void WriteSettings(int nOffset, int nValue)
		{
			// Every byte but the two set here stays zero.
			byte[] settings = new byte[54];
			settings[(int)SaveBufferOffsets.FILE_SETTINGS_VOLUME] = 8;
			settings[nOffset] = (byte)nValue;
			File.WriteAllBytes(SettingsFile, settings);
		}

		public byte Setting(SaveBufferOffsets offset)
		{
			return Get<byte[]>("resData")[(int)offset];
		}

		// Pixels of the back buffer, in a band of rows, that bMatch holds for
		public int Pixels(int y, int h, Func<Color, bool> bMatch)
		{
			Bitmap bmp = (Bitmap)Form.GetType().GetField("BackBuffer", ANY).GetValue(Form);
			int nCount = 0;
			// Rows y to y + h - 1 must lie within the back buffer.
			for (int j = y; j < y + h; j++)
				for (int i = 0; i < bmp.Width; i++)
					if (bMatch(bmp.GetPixel(i, j))) nCount++;
			return nCount;
		}

		// Pixels of the back buffer that are not black, in a band of rows
		public int LitPixels(int y, int h)
		{
			return Pixels(y, h, c => c.ToArgb() != Color.Black.ToArgb());
		}

		public void Dispose()
		{
			StateEngine.bIsRunning = false;
			Form.Dispose();
			Application.DoEvents();
		}
	}
}
