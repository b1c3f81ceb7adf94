using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;




namespace DDR
{
    internal sealed class SafeNativeMethods
    {
        public SafeNativeMethods()
        {
        }

        [DllImport("aygshell.dll")]
        internal static extern uint SndPlaySync(String file, uint flags);

        [DllImport("aygshell.dll")]
        internal static extern uint SndOpen(String file, ref IntPtr phSound);

        [DllImport("aygshell.dll")]
        internal static extern uint SndPlayAsync(IntPtr hSound, uint flags);

        [DllImport("aygshell.dll")]
        internal static extern uint SndClose(IntPtr hSound);

        [DllImport("aygshell.dll")]
        internal static extern uint SndStop(int SoundScope, IntPtr hSound);
    }

    public sealed class SoundManager
    {
        public enum HResultValues : uint
        {
            /// <summary>
            /// S_OK
            /// </summary>
            Ok = 0x00000000,

            /// <summary>
            /// E_NOTIMPL
            /// </summary>
            NotImplemented = 0x80004001,

            /// <summary>
            /// E_FAIL
            /// </summary>
            Fail = 0x80004005,

            /// <summary>
            /// E_INVALIDARG
            /// </summary>
            InvalidArgument = 0x80070057,

            /// <summary>
            /// E_DEVICE_NOTCONNECTED
            /// </summary>
            DeviceNotConnected = 0x80040c8f,
        }

        private enum Flags
        {
            /// <summary>
            /// play synchronously (default) 
            /// </summary>
            SND_SYNC = 0x0000,

            /// <summary>
            /// play asynchronously 
            /// </summary>
            SND_ASYNC = 0x0001,

            /// <summary>
            /// silence (!default) if sound not found 
            /// </summary>
            SND_NODEFAULT = 0x0002,

            /// <summary>
            /// pszSound points to a memory file 
            /// </summary>
            SND_MEMORY = 0x0004,

            /// <summary>
            /// loop the sound until next sndPlaySound 
            /// </summary>
            SND_LOOP = 0x0008,

            /// <summary>
            /// don't stop any currently playing sound 
            /// </summary>
            SND_NOSTOP = 0x0010,

            /// <summary>
            /// don't wait if the driver is busy 
            /// </summary>
            SND_NOWAIT = 0x2000,

            /// <summary>
            /// name is a registry alias 
            /// </summary>
            SND_ALIAS = 0x00010000,

            /// <summary>
            /// alias is a pre d ID 
            /// </summary>
            SND_ALIAS_ID = 0x00110000,

            /// <summary>
            /// name is file name 
            /// </summary>
            SND_FILENAME = 0x00020000,

            /// <summary>
            /// name is resource name or atom
            /// </summary>
            SND_RESOURCE = 0x00040004,
        }

        // Default Constructor
        public SoundManager()
        {
        }

        IntPtr sndHandle;

        uint result = (uint)HResultValues.Ok;
        uint resultSndClose = (uint)HResultValues.Fail;
        uint resultSndStop = (uint)HResultValues.Fail;
        bool soundPlaying;
        const int SND_SCOPE_PROCESS = 0x0000001;
        static object synObject = new object();

        public void Play(string file, bool bLoop)
        {
            lock (synObject)
            {
                try
                {
                    if (soundPlaying)
                        Stop();
                    result = SafeNativeMethods.SndOpen(file, ref sndHandle);
                    result = SafeNativeMethods.SndPlayAsync(sndHandle, (uint)(bLoop ? Flags.SND_ASYNC | Flags.SND_LOOP : Flags.SND_ASYNC));
                    System.Threading.Thread.Sleep(10);
                    soundPlaying = true;


                }
                catch (Exception ex)
                {
                }
                finally
                {
                }
            }
        }

        public void PlaySync(string file)
        {
           
            result = SafeNativeMethods.SndPlaySync(file, 0);
        }

        public uint Stop()
        {
            lock (synObject)
            {
                try
                {
                    resultSndClose = (uint)HResultValues.Fail;
                    resultSndStop = (uint)HResultValues.Fail;
                    if (soundPlaying == true)
                    {
                        
                        resultSndClose  = SafeNativeMethods.SndClose(sndHandle);
                        resultSndStop = SafeNativeMethods.SndStop(SND_SCOPE_PROCESS, IntPtr.Zero);
                        soundPlaying = false;
                    }
                }
                catch
                {
                }
                return resultSndStop;
            }
        }
    }
}
