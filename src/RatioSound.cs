using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace RatioMod
{
    /// <summary>
    /// Plays WAV files through Windows' MCI, which plays a file by path at its own volume from inside
    /// the game. Each sound is opened under its key as the MCI alias.
    /// </summary>
    public static class RatioSound
    {
        private static readonly HashSet<string> _openKeys = new HashSet<string>();

        /// <summary>
        /// Opens the file under the key, closing the key first if it is open. The volume runs from 0
        /// to 100. The key counts as open only when MCI accepted the file.
        /// </summary>
        public static void Open(string key, string path, int volume)
        {
            if (_openKeys.Remove(key))
            {
                mciSendString("close " + key, null, 0, IntPtr.Zero);
            }

            // The mpegvideo device is the one that takes a volume.
            if (mciSendString("open \"" + path + "\" type mpegvideo alias " + key, null, 0, IntPtr.Zero) != 0)
            {
                return;
            }

            _openKeys.Add(key);
            mciSendString("setaudio " + key + " volume to " + volume * 10, null, 0, IntPtr.Zero);
        }

        /// <summary>
        /// Restarts the key's sound from the beginning. A key that is not open does nothing.
        /// </summary>
        public static void Play(string key)
        {
            if (!_openKeys.Contains(key))
            {
                return;
            }

            mciSendString("play " + key + " from 0", null, 0, IntPtr.Zero);
        }

        public static bool IsOpen(string key)
        {
            return _openKeys.Contains(key);
        }

        public static void Close()
        {
            foreach (string key in _openKeys)
            {
                mciSendString("close " + key, null, 0, IntPtr.Zero);
            }

            _openKeys.Clear();
        }

        [DllImport("winmm.dll", CharSet = CharSet.Unicode, EntryPoint = "mciSendStringW")]
        private static extern int mciSendString(string command, StringBuilder returnValue, int returnLength, IntPtr callback);
    }
}
