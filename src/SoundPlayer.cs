/*
 * Queues music and volume requests in static command fields and carries them out when
 * S_UpdateSound runs, so calls such as S_PlayMusic only record what is wanted. S_SystemInit
 * supplies the table of file names that music indices select from. Each update first checks the
 * current track and then handles at most one pending sound command. The music command is handled
 * only when no sound command is pending. Playback goes through the SoundManager held in
 * sndManager, which is set to null whenever music is stopped. The waveOut calls set the device
 * level to S_curVolumeLevel times GlobalConstants.SOUND_UNIT.
 */
using System;
using System.Runtime.InteropServices;

namespace DDR
{
    class SoundPlayer
    {
        /// <summary>
        /// The time the last track started, taken from StateEngine.CurrentTimeMillis. It is zeroed
        /// when a new play is queued.
        /// </summary>
        public static long S_nPlayEventTime = 0;
        /// <summary>
        /// Sound commands (mute, unmute, volume, reset) and music commands use separate slots. A
        /// pending sound command postpones the music command.
        /// </summary>
        public static int  S_nSoundCommand = S_Command.NONE;
        public static int S_nMusicCommand = S_Command.NONE;
        /// <summary>
        /// Index into S_szFiles of the track waiting to play. A value of -1 means none.
        /// </summary>
        public static int S_nQueuedMusic;
        public static bool S_bQueuedLoopMusic = false;
        /// <summary>
        /// Index of the track most recently selected. Unmute and volume restore use it to resume,
        /// and -1 means none.
        /// </summary>
        public static int S_nMusic;
        public static bool S_bLoopMusic = false;
        public static bool S_isMuted = false;
        public static bool S_isPlaying = false;
        public static bool S_isStopped = false;
        static bool S_isPaused = false;
        static int S_nTotalSoundBytes;
        static uint S_nSoundBytesPlayed;
        /// <summary>
        /// The volume level. A level of 0 stops music, and the waveOut value is this level times
        /// SOUND_UNIT.
        /// </summary>
        public static int S_curVolumeLevel;
        /// <summary>
        /// The previous level, kept so S_SystemSetVolume can tell when the volume crosses zero.
        /// </summary>
        public static int S_oldVolumeLevel;
        public static string []S_szFiles;
        public static byte []S_nEncoding;
        static string[] S_szEncodingName = { "audio/midi", "audio/x-wav", "audio/mpeg" };
        public static string szCurrentSound = string.Empty;
        class S_Command
        {
            public const int NONE = 0, PLAY_MUSIC = 2, STOP_MUSIC = 6, SET_VOLUME = 5, MUTE = 8, UNMUTE = 9, RESET_SOUND = 10;
        }

        [DllImport("coredll", SetLastError = true)]
        internal static extern int waveOutSetVolume(System.IntPtr device, int volume);

        [DllImport("coredll", SetLastError = true)]
        internal static extern int waveOutGetVolume(System.IntPtr device, ref int volume);

        public static SoundManager sndManager = null;
        public static void S_SystemFree()
        {
            S_ResetVariables();
        }
        /// <summary>
        /// Leaves S_isMuted and the volume levels untouched, so those survive S_SystemFree and a
        /// reset.
        /// </summary>
        static void S_ResetVariables()
        {
            S_nMusicCommand = S_Command.NONE;
            S_nSoundCommand = S_Command.NONE;
            S_nQueuedMusic = -1;
            S_bQueuedLoopMusic = false;
            S_nMusic = -1;
            S_bLoopMusic = false;
            S_isPlaying = false;
            S_isStopped = false;
            S_isPaused = false;
        }
        public static void S_PlayMusic(int nMusic, bool bLoopMusic)
        {
            // Only queues the request. Nothing plays until the next S_UpdateSound.
            S_nPlayEventTime = 0;
            S_nMusicCommand = S_Command.PLAY_MUSIC;

            S_nQueuedMusic = nMusic;
            S_bQueuedLoopMusic = bLoopMusic;
        }

        public static void S_StopMusic()
        {
            S_nMusicCommand = S_Command.STOP_MUSIC;
            S_nQueuedMusic = -1;
        }

        public static void S_Mute(bool bMute)
        {
            // A command is queued only when the state would change, so muting twice queues nothing
            // the second time.
            if (S_isMuted != bMute)
                S_nSoundCommand = (bMute ? S_Command.MUTE : S_Command.UNMUTE);
        }

        public static void S_SetVolumeLevel(int volumeLevel)
        {
            S_nSoundCommand = S_Command.SET_VOLUME;
            // The old level is saved before it is overwritten. If the level goes 50, then 0, then
            // 30 before an update, the old level is 0 and the new is 30, so the update treats it
            // as turning sound back on.
            S_oldVolumeLevel = S_curVolumeLevel;
            S_curVolumeLevel = volumeLevel;
        }

        public static void S_ResetSound()
        {
            S_nSoundCommand = S_Command.RESET_SOUND;
        }
        public static void S_UpdateSound()
        {
            if (S_isPlaying)
            {
                if (sndManager != null)
                {
                    szCurrentSound = S_szFiles[S_nMusic];
                    if (S_nSoundBytesPlayed > S_nTotalSoundBytes)
                    {
                        S_isPlaying = false;
                        sndManager.Stop();
                        sndManager = null;
                    }
                }
            }
            // Only one sound command is handled per update. The music command waits until an
            // update with no sound command pending.
            if (S_nSoundCommand == S_Command.MUTE)
            {
                S_SystemMute(true);
                S_nSoundCommand = S_Command.NONE;
            }
            else if (S_nSoundCommand == S_Command.UNMUTE)
            {
                S_SystemMute(false);
                S_nSoundCommand = S_Command.NONE;
            }
            else if (S_nSoundCommand == S_Command.SET_VOLUME)
            {
                S_SystemSetVolume();
                S_nSoundCommand = S_Command.NONE;
            }
            else if (S_nSoundCommand == S_Command.RESET_SOUND)
            {
                S_SystemStopMusic();
                S_ResetVariables();
                S_nSoundCommand = S_Command.NONE;
            }
            else
            {
                switch (S_nMusicCommand)
                {

                    case S_Command.PLAY_MUSIC:
                        if (sndManager == null)
                        {
                            S_SystemPlayMusic( true);
                            S_isPlaying = true;
                        }
                        else
                        {
                            // Asking again for the same looping track that is already playing is
                            // ignored.
                            if (S_isPlaying && S_nQueuedMusic == S_nMusic
                                    && S_bLoopMusic)
                            {
                                break;
                            }
                            else
                            {
                                // Stops the current track and returns without clearing the
                                // command. The next update then sees sndManager as null and starts
                                // the queued track, so a switch takes two updates.
                                S_SystemStopMusic();
                                return;
                            }
                        }
                        break;

                    case S_Command.STOP_MUSIC:
                        S_SystemStopMusic();
                        S_isPlaying = false;

                        break;
                }
                // The command is consumed here, even if PLAY_MUSIC only found a request it
                // ignored.
                S_nMusicCommand = S_Command.NONE;
                S_nQueuedMusic = -1;
            }
        }

        public static void S_SystemInit(string []szFiles, byte[]nEncoding)
        {
            S_ResetVariables();

            S_szFiles = szFiles;
            S_nEncoding = nEncoding;

            S_curVolumeLevel = 75;
        }

        static void S_SystemPlayMusic( bool bplayQueuedMusic)
        {
            S_isStopped = false;
            try
            {
                // With false, the call resumes S_nMusic and S_bLoopMusic as they are. Unmute and
                // volume restore use this.
                if (bplayQueuedMusic)
                {
                    S_nMusic = S_nQueuedMusic;
                    S_bLoopMusic = S_bQueuedLoopMusic;
                }
                // When muted or at volume 0, the track is still selected but not started, so
                // sndManager stays null.
                if (!S_isMuted && S_curVolumeLevel > 0  )
                {
                    // Sets the device volume before starting playback. For example, level 75 sends
                    // 75 times SOUND_UNIT.
                    waveOutSetVolume(System.IntPtr.Zero, S_curVolumeLevel * GlobalConstants.SOUND_UNIT);
                    sndManager = new SoundManager();
                    if (S_bLoopMusic)
                        sndManager.Play(GlobalConstants.APP_PATH + "/res/" + S_szFiles[S_nMusic], true);
                    else
                        sndManager.Play(GlobalConstants.APP_PATH + "/res/" + S_szFiles[S_nMusic], false);


                   S_nPlayEventTime = StateEngine.CurrentTimeMillis();
                }


            }
            catch (Exception ex)
            {
                // Any exception while starting playback shows an error and closes the application.
                // DoEvents lets the message be handled before Exit.
                ErrorHandler.DisplayErrorMsg(ErrorHandler.EErrCode.errInstanceNotCreated);
                System.Windows.Forms.Application.DoEvents();
                System.Windows.Forms.Application.Exit();


            }
        }
        public static void S_SystemStopMusic()
        {
            // Marked stopped even when no manager exists.
            S_isStopped = true;
            if (sndManager != null)
            {
                sndManager.Stop();
                sndManager = null;
            }
        }
        static void S_SystemMute(bool bMute)
        {
            S_isMuted = bMute;
            // Muting stops playback. Unmuting starts the last selected track again through
            // S_SystemPlayMusic.
            if (bMute)
                S_SystemStopMusic();
            else if (S_nMusic != -1)
                S_SystemPlayMusic(false);

            // Sets the device to 0 when muting, or back to the current level when unmuting.
            waveOutSetVolume(System.IntPtr.Zero, bMute ? 0 : S_curVolumeLevel * GlobalConstants.SOUND_UNIT);
        }
        static void S_SystemSetVolume()
        {

            // Volume falling to zero stops music, and rising from zero restarts the last track.
            // Otherwise only the device volume changes: going from 50 to 80 just sets 80 times
            // SOUND_UNIT, while a level above 100 changes nothing.
            if (S_curVolumeLevel == 0 && S_oldVolumeLevel > 0)
                S_SystemStopMusic();
            else if (S_curVolumeLevel > 0 && S_oldVolumeLevel == 0)
            {
                if (S_nMusic != -1)
                    S_SystemPlayMusic(false);
            }
            else if (S_curVolumeLevel <= 100)
                waveOutSetVolume(System.IntPtr.Zero, S_curVolumeLevel * GlobalConstants.SOUND_UNIT);

        }

    }
}
