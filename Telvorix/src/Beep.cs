using System;
using System.Linq;
using System.Media;
using System.IO;

namespace Telvorix {
    public class Beep {

        public static int volume = 100;

        /// <summary>
        /// Extra milliseconds added to every tone after the 10% stretch.
        /// </summary>
        public static int duration = 0;

        public static void Play(BeepData data) {
            BeepBeep(volume, data.Frequency, data.Duration);
        }

        public static void Play(double frequency, double duration) {
            BeepBeep(volume, frequency, duration);
        }
        private static void BeepBeep(double Amplitude, double Frequency, double Duration) {
            // Duration is in milliseconds. For 100 ms this gives 110 ms, then 4851 samples at 44.1
            // per ms, then 19404 data bytes.
            Duration += Duration * 0.1;
            Duration += duration;
            // convert user-friendly Amplitude (0-100) to workable format
            double workableAmplitude = (Amplitude * Math.Pow(2, 15) / 1000) - 1;
            // multiply by frequency to change from Hz to radians
            Double Theta = Frequency * (2 * Math.PI / 44100d);
            // 44100 = frequency for CD audio
            // how many samples will there be?
            int NSamples = (int)(441 * Duration / 10);
            // each sample is 4 bytes
            int NBytes = NSamples * 4;
            // add 44 bytes for the header
            int[] WAVHEADER = new int[] {
                                             0x46464952,                 // "RIFF", BE
                                             36 + NBytes,                // File size
                                             0x45564157,                 // "WAVE", BE
                                             0x20746D66,                 // "fmt ", BE
                                             16,                         // Size of fmt info
                                             0x00020001,                 // PCM (1), stereo (2 channels)

                                             44100,                      // Sample rate
                                             44100 * 4,                  // Avg. bytes/sec
                                             0x00100004,                 // Block align (4 bytes), 16 bits per sample
                                             0x61746164,                 // "data", BE
                                             0                           // Data length
                                         };
            // Index 10 is the data-length field.
            WAVHEADER[10] = NBytes;
            using(MemoryStream ms = new MemoryStream(44 + NBytes))
            using(var writer = new BinaryWriter(ms)) {
                for(int i = 0; i < WAVHEADER.Length; i++)
                    writer.Write(WAVHEADER[i]);

                for(int i = 0; i < NSamples; i++) {
                    // At volume 100 the peak is about 3276. A volume above 1000 pushes the peak
                    // past 32767, and Convert.ToInt16 then throws OverflowException.
                    short sample = Convert.ToInt16(workableAmplitude * Math.Sin(Theta * i));
                    // Written twice, once for the left channel and once for the right, which makes
                    // the 4 bytes per sample.
                    writer.Write(sample);
                    writer.Write(sample);
                }
                writer.Flush();
                // Rewind so SoundPlayer reads from the RIFF header.
                ms.Seek(0, SeekOrigin.Begin);
                using(var player = new SoundPlayer(ms)) {

                    // Blocks the calling thread until the tone ends, which keeps the notes in
                    // order.
                    player.PlaySync();

                }

            }
            System.Threading.Thread.Sleep(20);
        }
    }
}
