using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Telvorix.Tests {
    public class GameTests {
        /// <summary>
        /// A misspelt field name returns null from GetField and fails with an exception rather than
        /// a clean assertion.
        /// </summary>
        static T Field<T>(ViewWindow w, string name) =>
            (T)typeof(ViewWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w);

        /// <summary>
        /// Handlers get the window as sender and EventArgs.Empty, matching the (object, EventArgs)
        /// signature of a tick handler.
        /// </summary>
        static void Call(ViewWindow w, string handler) =>
            typeof(ViewWindow).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w, new object[] { w, EventArgs.Empty });

        static void Key(ViewWindow w, Keys key) =>
            typeof(ViewWindow).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(w, new object[] { new KeyEventArgs(key) });

        /// <summary>Puts an entity of the given type right on the ghost and lets the updater tick once.</summary>
        static void HitBy(ViewWindow w, EntityType type) {
            Panel ghost = Field<Panel>(w, "ghost");
            // Equal size and location make the bounds overlap completely. The type decides what
            // the hit does.
            Panel entity = new Panel { Size = ghost.Size, Location = ghost.Location, Tag = new EntityData(type, 0) };
            Field<Panel>(w, "viewport").Controls.Add(entity);
            Call(w, "UpdateEntities");
            // The entity is gone after the tick, which shows the updater treated it as a hit.
            Assert.DoesNotContain(entity, Field<Panel>(w, "viewport").Controls.Cast<Control>());
        }

        [Fact]
        public void EnterRaisesAShieldThatEndsOnTheProtectionTimer() {
            using (ViewWindow w = new ViewWindow()) {
                Timer protection = Field<Timer>(w, "protection_timer");
                Assert.False(protection.Enabled);
                Key(w, Keys.Return);
                Assert.True(w.is_protected);
                // Enter spends one of five locks, leaving 4, and starts the protection timer.
                Assert.Equal(4, w.locks);
                Assert.True(protection.Enabled);
                Key(w, Keys.Return); // refused while a shield is up
                Assert.Equal(4, w.locks);
                // The tick both ends the shield and stops its timer.
                Call(w, "OnProtectionTimerTick");
                Assert.False(w.is_protected);
                Assert.False(protection.Enabled);
            }
        }

        [Fact]
        public void HitCostsHalfAHeartAndAShieldedHitGivesHalfBackUpToFive() {
            using (ViewWindow w = new ViewWindow()) {
                HitBy(w, EntityType.Like);
                // Lives start at 5.0 and a hit takes 0.5, giving 4.5. With the shield up, a hit
                // adds 0.5, back to 5.0. The shield is still up for the next hit, which stays
                // capped at 5.0.
                Assert.Equal(4.5, w.lives);
                w.UseLock();
                HitBy(w, EntityType.Favorite);
                Assert.Equal(5.0, w.lives);
                HitBy(w, EntityType.Follower);
                Assert.Equal(5.0, w.lives);
            }
        }

        [Fact]
        public void PadlockGivesALockBackUpToFive() {
            using (ViewWindow w = new ViewWindow()) {
                HitBy(w, EntityType.Lock);
                // At 5 locks a padlock keeps the count at 5, and from 3 it gives 4. Padlocks never
                // change lives.
                Assert.Equal(5, w.locks);
                w.locks = 3;
                HitBy(w, EntityType.Lock);
                Assert.Equal(4, w.locks);
                Assert.Equal(5.0, w.lives);
            }
        }

        [Fact]
        public void SpawnsTurnToPadlocksOnlyWhenNoLockIsLeft() {
            using (ViewWindow w = new ViewWindow()) {
                Panel viewport = Field<Panel>(w, "viewport");
                // Without an update tick the spawned panels stay in the viewport, so the ten can
                // be read back.
                for (int i = 0; i < 10; i++) Call(w, "SpawnEntity");
                EntityType[] withLocks = viewport.Controls.Cast<Control>().Select(c => c.Tag).OfType<EntityData>().Select(d => d.type).ToArray();
                Assert.Equal(10, withLocks.Length);
                Assert.DoesNotContain(EntityType.Lock, withLocks);

                w.locks = 0;
                for (int i = 0; i < 10; i++) Call(w, "SpawnEntity");
                // Skip(10) passes over the first batch, which is still present. Every new spawn
                // must be a Lock or a Like, with at least one Lock.
                EntityType[] without = viewport.Controls.Cast<Control>().Select(c => c.Tag).OfType<EntityData>().Skip(10).Select(d => d.type).ToArray();
                Assert.All(without, t => Assert.True(t == EntityType.Lock || t == EntityType.Like));
                Assert.Contains(EntityType.Lock, without);
            }
        }

        [Fact]
        public void LivesReachingZeroEndTheGameAndStopTheTimers() {
            using (ViewWindow w = new ViewWindow()) {
                w.lives = 0.5;
                // 0.5 minus 0.5 leaves 0 lives, which must end the game, clear the viewport and
                // stop all three timers.
                HitBy(w, EntityType.Plus10);
                Assert.True(w.game_over);
                Assert.Empty(Field<Panel>(w, "viewport").Controls);
                Assert.False(Field<Timer>(w, "entity_spawner").Enabled);
                Assert.False(Field<Timer>(w, "entity_updater_timer").Enabled);
                Assert.False(Field<Timer>(w, "protection_timer").Enabled);
            }
            // Beep's static settings are reset after the window is disposed. The song test
            // computes the note length from Beep.duration, so it relies on that 0.
            Beep.volume = 100;
            Beep.duration = 0;
        }

        [Fact]
        public void WasdMovesEightPixelsAndStopsAtTheEdges() {
            using (ViewWindow w = new ViewWindow()) {
                Panel ghost = Field<Panel>(w, "ghost");
                Panel viewport = Field<Panel>(w, "viewport");
                // Each key moves the ghost 8 px: D and S take (40,40) to (48,48), and A and W move
                // it back.
                ghost.Location = new System.Drawing.Point(40, 40);
                Key(w, Keys.D); Key(w, Keys.S);
                Assert.Equal(new System.Drawing.Point(48, 48), ghost.Location);
                Key(w, Keys.A); Key(w, Keys.W);
                Assert.Equal(new System.Drawing.Point(40, 40), ghost.Location);

                // At the edges the ghost stays put: no x or y below 0, and none beyond the
                // viewport size minus the ghost size.
                ghost.Location = new System.Drawing.Point(0, 0);
                Key(w, Keys.A); Key(w, Keys.W);
                Assert.Equal(new System.Drawing.Point(0, 0), ghost.Location);
                ghost.Location = new System.Drawing.Point(viewport.Width - ghost.Width, viewport.Height - ghost.Height);
                Key(w, Keys.D); Key(w, Keys.S);
                Assert.Equal(new System.Drawing.Point(viewport.Width - ghost.Width, viewport.Height - ghost.Height), ghost.Location);
            }
        }

        [Fact]
        public void PlaySongRecordsTheNotesFrequencies() {
            // The sound stand-in (stubs/asound.conf, set by the README's command) appends every tone here.
            const string raw = "/tmp/telvorix-sound.raw";
            File.Delete(raw);
            // The song has two notes, expected at 440 Hz and 523.3 Hz. It must finish within 30
            // seconds.
            Assert.True(Task.Run(() => Tones.PlaySong("A-4-4,C-5-4")).Wait(TimeSpan.FromSeconds(30)));
            // 441/10 is 44.1 samples per ms, which is 44100 Hz. A note lasts a quarter of
            // WholeNoteMs, times 1.1, plus Beep.duration. For example, a 550 ms span gives 441 ×
            // 550 / 10 = 24255 samples.
            int perNote = (int)(441 * (Tones.WholeNoteMs / 4 * 1.1 + Beep.duration) / 10);
            // Mono's player closes its sound device only when it is finalized, and only then does
            // that tone reach the file, so the tones arrive in the order they are finalized.
            GC.Collect();
            // Waiting for finalizers makes both tones reach the file before it is read.
            GC.WaitForPendingFinalizers();
            // 7/4 of a note's samples reaches the end of the second window: perNote × 5/4 +
            // perNote/2 = 1.75 × perNote.
            short[] left = Samples(raw, 7 * perNote / 4);
            // The middle half of each note, clear of where one tone ends and the next begins.
            double[] heard = { Frequency(left, perNote / 4, perNote / 2), Frequency(left, perNote * 5 / 4, perNote / 2) };
            // The order in the file follows finalization, not the song, so the two pitches are
            // sorted before comparing.
            Array.Sort(heard);
            // Precision 0 rounds both values to whole numbers, so 523.3 is checked as 523.
            Assert.Equal(440.0, heard[0], 0);
            Assert.Equal(523.3, heard[1], 0);
        }

        static short[] Samples(string path, int wanted) {
            // The loop waits up to 50 × 100 ms = 5 s for at least wanted × 4 bytes, at four bytes
            // per frame.
            for (int i = 0; i < 50 && (!File.Exists(path) || new FileInfo(path).Length < wanted * 4); i++)
                System.Threading.Thread.Sleep(100);
            byte[] bytes = File.ReadAllBytes(path);
            // It takes the first 16-bit sample of each 4-byte frame, so only the left channel is
            // kept.
            return Enumerable.Range(0, bytes.Length / 4).Select(i => BitConverter.ToInt16(bytes, i * 4)).ToArray();
        }

        static double Frequency(short[] s, int start, int count) {
            // Upward zero crossings are counted after the first one. The frequency is the whole
            // periods between the first and last crossing, times 44100, divided by the samples
            // between them. For example, 100 periods over 10023 samples give 440 Hz.
            int first = -1, last = -1, rises = 0;
            for (int i = start + 1; i < start + count; i++)
                if (s[i - 1] < 0 && s[i] >= 0) {
                    if (first < 0) first = i; else rises++;
                    last = i;
                }
            return rises * 44100.0 / (last - first);
        }
    }
}
