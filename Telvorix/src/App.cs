/*
 * Plays a fixed cycle of tunes on a background worker while the main thread runs the window. Main
 * hooks an endless loop onto musicWorker, starts it, then blocks in Application.Run. The loop asks
 * GetSong for the note array matching the shared counter song. It joins that array into one comma
 * list for Tones.PlaySong, which plays it note by note, and then advances the counter. Each note
 * string has the form letter-octave-value, for example C-5-16.
 */
using Telvorix.Properties;

using System;
using System.CodeDom;
using System.ComponentModel;
using System.Windows.Forms;
using System.Media;

namespace Telvorix {
    public static class App {

        /// <summary>
        /// Hosts the endless music loop so that Main can go on to Application.Run; the loop never
        /// returns, so it could not share the main thread with the window.
        /// </summary>
        public static BackgroundWorker musicWorker = new BackgroundWorker();

        /// <summary>
        /// Tune counter read by GetSong and raised by one after each tune in the worker loop;
        /// values 0 to 4 pick fixed arrays and every other value picks nananono, so from the sixth
        /// tune on the same array repeats.
        /// </summary>
        public static int song = 0;

        public static string[] neninona = new string[] { "C-5-16", "C-5-16", "C-5-16", "C-5-16", "C-5-16", "C-5-16", "C-5-16", "C-5-16",
            "B-4-4", "B-4-4", "B-4-8", "C-5-16", "C-5-16", "C-5-16", "C-5-16", "C-5-16", "C-5-16", "C-5-16", "C-5-16",
        "D-5-4", "D-5-4", "D-5-8", "D-5-16", "D-5-16", "D-5-16", "D-5-16", "D-5-16", "D-5-16", "D-5-16", "D-5-16",
        "C-5-4", "C-5-4", "C-5-8", "D-5-16", "D-5-16", "D-5-16", "D-5-16", "D-5-16", "D-5-16", "D-5-16", "D-5-16",
        "E-5-4", "E-5-4", "E-5-8",};
        /// <summary>
        /// 96 notes of value 32, so through Tones each asks for 1600 / 32 = 50 ms; Beep stretches
        /// that by 10 percent and pauses 20 ms, so one pass takes about 96 × 75 = 7.2 s while
        /// Beep.duration stays 0.
        /// </summary>
        public static string[] FastRunNotes = new string[] {
            "C-5-32", "D-5-32", "E-5-32", "C-5-32", "D-5-32", "E-5-32", "C-5-32", "D-5-32", "E-5-32", "C-5-32", "D-5-32", "E-5-32",
            "B-4-32", "C-5-32", "D-5-32", "B-4-32", "C-5-32", "D-5-32", "B-4-32", "C-5-32", "D-5-32", "B-4-32", "C-5-32", "D-5-32",
            "C-5-32", "D-5-32", "E-5-32", "C-5-32", "D-5-32", "E-5-32", "C-5-32", "D-5-32", "E-5-32", "C-5-32", "D-5-32", "E-5-32",
            "B-4-32", "C-5-32", "D-5-32", "B-4-32", "C-5-32", "D-5-32", "B-4-32", "C-5-32", "D-5-32", "B-4-32", "C-5-32", "D-5-32",
            "C-5-32", "D-5-32", "E-5-32", "C-5-32", "D-5-32", "E-5-32", "C-5-32", "D-5-32", "E-5-32", "C-5-32", "D-5-32", "E-5-32",
            "B-4-32", "C-5-32", "D-5-32", "B-4-32", "C-5-32", "D-5-32", "B-4-32", "C-5-32", "D-5-32", "B-4-32", "C-5-32", "D-5-32",
            "C-5-32", "D-5-32", "E-5-32", "C-5-32", "D-5-32", "E-5-32", "C-5-32", "D-5-32", "E-5-32", "C-5-32", "D-5-32", "E-5-32",
            "B-4-32", "C-5-32", "D-5-32", "B-4-32", "C-5-32", "D-5-32", "B-4-32", "C-5-32", "D-5-32", "B-4-32", "C-5-32", "D-5-32",
        };
        /// <summary>
        /// 128 sixteenth notes in four blocks of 32; C-5-16 traces through Tones as 3 semitones
        /// above A-4, giving 440 × 2^(3/12) ≈ 523 Hz for 1600 / 16 = 100 ms.
        /// </summary>
        public static string[] nananino = new string[] {
            "C-5-16", "D-5-16", "C-5-16", "D-5-16", "C-5-16", "D-5-16", "C-5-16", "D-5-16",
            "C-5-16", "D-5-16", "C-5-16", "D-5-16", "C-5-16", "D-5-16", "C-5-16", "D-5-16",
            "B-4-16", "D-5-16", "B-4-16", "D-5-16", "B-4-16", "D-5-16", "B-4-16", "D-5-16",
            "B-4-16", "D-5-16", "B-4-16", "D-5-16", "B-4-16", "D-5-16", "B-4-16", "D-5-16",

            "C-5-16", "D-5-16", "C-5-16", "D-5-16", "C-5-16", "D-5-16", "C-5-16", "D-5-16",
            "C-5-16", "D-5-16", "C-5-16", "D-5-16", "C-5-16", "D-5-16", "C-5-16", "D-5-16",
            "B-4-16", "D-5-16", "B-4-16", "D-5-16", "B-4-16", "D-5-16", "B-4-16", "D-5-16",
            "B-4-16", "D-5-16", "B-4-16", "D-5-16", "B-4-16", "D-5-16", "B-4-16", "D-5-16",

            "C-5-16", "E-5-16", "C-5-16", "E-5-16", "C-5-16", "E-5-16", "C-5-16", "E-5-16",
            "C-5-16", "E-5-16", "C-5-16", "E-5-16", "C-5-16", "E-5-16", "C-5-16", "E-5-16",
            "B-4-16", "E-5-16", "B-4-16", "E-5-16", "B-4-16", "E-5-16", "B-4-16", "E-5-16",
            "B-4-16", "E-5-16", "B-4-16", "E-5-16", "B-4-16", "E-5-16", "B-4-16", "E-5-16",

            "C-5-16", "E-5-16", "C-5-16", "E-5-16", "C-5-16", "E-5-16", "C-5-16", "E-5-16",
            "C-5-16", "E-5-16", "C-5-16", "E-5-16", "C-5-16", "E-5-16", "C-5-16", "E-5-16",
            "F-4-16", "F-5-16", "B-4-16", "F-5-16", "B-4-16", "F-5-16", "B-4-16", "F-5-16",
            "B-4-16", "F-5-16", "B-4-16", "F-5-16", "B-4-16", "F-5-16", "B-4-16", "F-5-16",
        };
        /// <summary>
        /// 96 sixteenth notes in six rows of 16, alternating pairs of C-5 with pairs of B-4 or D-5;
        /// GetSong also returns this array for any counter value without its own case.
        /// </summary>
        public static string[] nananono = new string[] { "C-5-16", "C-5-16", "B-4-16", "B-4-16", "C-5-16", "C-5-16", "B-4-16", "B-4-16", "C-5-16", "C-5-16", "B-4-16", "B-4-16", "C-5-16", "C-5-16", "B-4-16", "B-4-16",
        "C-5-16", "C-5-16", "D-5-16", "D-5-16", "C-5-16", "C-5-16", "D-5-16", "D-5-16", "C-5-16", "C-5-16", "D-5-16", "D-5-16", "C-5-16", "C-5-16", "D-5-16", "D-5-16",
        "C-5-16", "C-5-16", "B-4-16", "B-4-16", "C-5-16", "C-5-16", "B-4-16", "B-4-16", "C-5-16", "C-5-16", "B-4-16", "B-4-16", "C-5-16", "C-5-16", "B-4-16", "B-4-16",
        "C-5-16", "C-5-16", "D-5-16", "D-5-16", "C-5-16", "C-5-16", "D-5-16", "D-5-16", "C-5-16", "C-5-16", "D-5-16", "D-5-16", "C-5-16", "C-5-16", "D-5-16", "D-5-16",
        "C-5-16", "C-5-16", "B-4-16", "B-4-16", "C-5-16", "C-5-16", "B-4-16", "B-4-16", "C-5-16", "C-5-16", "B-4-16", "B-4-16", "C-5-16", "C-5-16", "B-4-16", "B-4-16",
        "C-5-16", "C-5-16", "D-5-16", "D-5-16", "C-5-16", "C-5-16", "D-5-16", "D-5-16", "C-5-16", "C-5-16", "D-5-16", "D-5-16", "C-5-16", "C-5-16", "D-5-16", "D-5-16",};

        /// <summary>
        /// Returns a value in [min, max), so the defaults give 0 to 254; each call seeds a fresh
        /// Random from the clock's Ticks, truncated to int by the cast.
        /// </summary>
        public static int GetRandom(int min = 0, int max = 255)
            => new Random((int)DateTime.Now.Ticks).Next(min, max);

        public static String[] GetSong(int song) {
            switch(song) {

                case 0:
                    return nananino;
                case 1:
                    return FastRunNotes;
                case 2:
                    return nananono;
                case 3:
                    return FastRunNotes;
                case 4:
                    return nananino;
            }
            return nananono;
        }
        [STAThread]
        public static void Main(string[] args) {
            musicWorker.DoWork += (object sender, DoWorkEventArgs eventArgs) => {
                while(true) {
                    // PlaySong takes one string and splits it back on commas, dropping empty
                    // entries, so the join is what carries the array into it; the call returns
                    // only after the whole tune has played.
                    Tones.PlaySong(string.Join(",", GetSong(song)));
                    song++;
                }
            };
            musicWorker.RunWorkerAsync();
            // Blocks on the STA main thread until the window closes, while the worker started
            // above keeps playing alongside it.
            Application.Run(new ViewWindow());
        }

    }
}
