using System;
using System.Collections.Generic;

namespace Telvorix {
    /// <summary>
    /// Turns a tune written as "letter-octave-value" notes (such as "C-5-16") into tones and plays
    /// them one after the other through Beep.
    /// </summary>
    public static class Tones {

        /// <summary>
        /// Length of a whole note in milliseconds; a note value of 16 lasts a sixteenth of it.
        /// </summary>
        public const double WholeNoteMs = 1600;

        private static readonly Dictionary<char, int> Semitones = new Dictionary<char, int> {
            { 'C', -9 }, { 'D', -7 }, { 'E', -5 }, { 'F', -4 }, { 'G', -2 }, { 'A', 0 }, { 'B', 2 },
        };

        /// <summary>
        /// Equal temperament around A-4 = 440 Hz.
        /// </summary>
        public static BeepData ToBeep(string note) {
            string[] parts = note.Trim().Split('-');
            int octave = int.Parse(parts[1]);
            int steps = Semitones[char.ToUpperInvariant(parts[0][0])] + (octave - 4) * 12;
            return new BeepData {
                Frequency = 440.0 * Math.Pow(2, steps / 12.0),
                Duration = WholeNoteMs / int.Parse(parts[2]),
            };
        }

        public static void PlaySong(string notes) {
            foreach (string note in notes.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                Beep.Play(ToBeep(note));
        }
    }
}
