/*
 * Runs a dodging game in the form: WASD moves the ghost panel inside the viewport, and Enter
 * spends a lock to shield it. Three designer timers drive play: SpawnEntity adds a 24x24 falling
 * panel every 1500 ms, UpdateEntities moves the panels every 5 ms and resolves hits on the ghost,
 * and OnProtectionTimerTick drops the shield. These methods share the counters locks, lives and
 * is_protected, and after each change UpdateLocks or UpdateLives redraws the side panel. When
 * lives reaches zero, GameOver clears the viewport and stops the timers, and the next key press
 * offers a restart or exit.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Telvorix
{
	public partial class ViewWindow : Form
	{
		/// <summary>
		/// Spare locks, kept between 0 and 5: UseLock takes one only when the count is above 0, and
		/// a Lock pickup adds one only when it is below 5.
		/// </summary>
		public int locks = 5;
		/// <summary>
		/// Hearts in half steps down from 5.0; UpdateLives matches exact multiples of 0.5, which
		/// every change in this class keeps, and ends the game at 0 or below.
		/// </summary>
		public double lives = 5.0f;
		/// <summary>
		/// True while shielded; UseLock sets it and the protection timer's next tick clears it.
		/// </summary>
		public bool is_protected = false;
		public bool game_over = false;
		public double karma = 10.0f;
		public int score = 0;
		public int points = 0;
		/// <summary>
		/// Makes the black pixels of the ghost bitmap transparent so the grid background shows
		/// around it.
		/// </summary>
		public void SetSprites()
		{
			((System.Drawing.Bitmap)(ghost.BackgroundImage)).MakeTransparent(System.Drawing.Color.Black);
		}
		/// <summary>
		/// InitializeComponent must run first, since the other calls use the controls it creates;
		/// UpdateLocks also turns off the protection timer the designer leaves enabled, because
		/// is_protected starts false.
		/// </summary>
		public ViewWindow()
		{
			InitializeComponent();
			SetSprites();
			UpdateLives();
			UpdateLocks();
		}

		/// <summary>
		/// Spends a lock for a shield; with no locks, or while already shielded, it only plays the
		/// two low refusal beeps. UpdateLocks then switches the protection timer on from off, so
		/// the shield lasts until its next tick, about 5000 ms.
		/// </summary>
		public void UseLock()
		{
			if (locks > 0 && !is_protected)
			{
				locks--;
				is_protected = true;
				Console.Beep(700, 75);
				Console.Beep(800, 100);
				UpdateLocks();
			}
			else
			{
				Console.Beep(400, 75);
				Console.Beep(300, 100);
			}
		}
		/// <summary>
		/// Chooses each heart sprite from an exact lives value; for example 2.5 draws heart1 and
		/// heart2 full, heart3 half and the last two empty.
		/// </summary>
		public void UpdateLives()
		{
			if (lives == 5.0f)
			{
				heart1.BackgroundImage = Properties.Resources.heart;
				heart2.BackgroundImage = Properties.Resources.heart;
				heart3.BackgroundImage = Properties.Resources.heart;
				heart4.BackgroundImage = Properties.Resources.heart;
				heart5.BackgroundImage = Properties.Resources.heart;
				return;
			}
			if (lives == 4.5f)
			{
				heart1.BackgroundImage = Properties.Resources.heart;
				heart2.BackgroundImage = Properties.Resources.heart;
				heart3.BackgroundImage = Properties.Resources.heart;
				heart4.BackgroundImage = Properties.Resources.heart;
				heart5.BackgroundImage = Properties.Resources.halfheart;
				return;
			}
			if (lives == 4.0f)
			{
				heart1.BackgroundImage = Properties.Resources.heart;
				heart2.BackgroundImage = Properties.Resources.heart;
				heart3.BackgroundImage = Properties.Resources.heart;
				heart4.BackgroundImage = Properties.Resources.heart;
				heart5.BackgroundImage = Properties.Resources.noheart;
				return;
			}
			if (lives == 3.5f)
			{
				heart1.BackgroundImage = Properties.Resources.heart;
				heart2.BackgroundImage = Properties.Resources.heart;
				heart3.BackgroundImage = Properties.Resources.heart;
				heart4.BackgroundImage = Properties.Resources.halfheart;
				heart5.BackgroundImage = Properties.Resources.noheart;
				return;
			}
			if (lives == 3.0f)
			{
				heart1.BackgroundImage = Properties.Resources.heart;
				heart2.BackgroundImage = Properties.Resources.heart;
				heart3.BackgroundImage = Properties.Resources.heart;
				heart4.BackgroundImage = Properties.Resources.noheart;
				heart5.BackgroundImage = Properties.Resources.noheart;
				return;
			}
			if (lives == 2.5f)
			{
				heart1.BackgroundImage = Properties.Resources.heart;
				heart2.BackgroundImage = Properties.Resources.heart;
				heart3.BackgroundImage = Properties.Resources.halfheart;
				heart4.BackgroundImage = Properties.Resources.noheart;
				heart5.BackgroundImage = Properties.Resources.noheart;
				return;
			}
			if (lives == 2.0f)
			{
				heart1.BackgroundImage = Properties.Resources.heart;
				heart2.BackgroundImage = Properties.Resources.heart;
				heart3.BackgroundImage = Properties.Resources.noheart;
				heart4.BackgroundImage = Properties.Resources.noheart;
				heart5.BackgroundImage = Properties.Resources.noheart;
				return;
			}
			if (lives == 1.5f)
			{
				heart1.BackgroundImage = Properties.Resources.heart;
				heart2.BackgroundImage = Properties.Resources.halfheart;
				heart3.BackgroundImage = Properties.Resources.noheart;
				heart4.BackgroundImage = Properties.Resources.noheart;
				heart5.BackgroundImage = Properties.Resources.noheart;
				return;
			}
			if (lives == 1.0f)
			{
				heart1.BackgroundImage = Properties.Resources.heart;
				heart2.BackgroundImage = Properties.Resources.noheart;
				heart3.BackgroundImage = Properties.Resources.noheart;
				heart4.BackgroundImage = Properties.Resources.noheart;
				heart5.BackgroundImage = Properties.Resources.noheart;
				return;
			}
			if (lives == 0.5f)
			{
				heart1.BackgroundImage = Properties.Resources.halfheart;
				heart2.BackgroundImage = Properties.Resources.noheart;
				heart3.BackgroundImage = Properties.Resources.noheart;
				heart4.BackgroundImage = Properties.Resources.noheart;
				heart5.BackgroundImage = Properties.Resources.noheart;
				return;
			}
			// Running out of lives draws all five hearts empty before GameOver takes over.
			if (lives <= 0.0f)
			{
				heart1.BackgroundImage = Properties.Resources.noheart;
				heart2.BackgroundImage = Properties.Resources.noheart;
				heart3.BackgroundImage = Properties.Resources.noheart;
				heart4.BackgroundImage = Properties.Resources.noheart;
				heart5.BackgroundImage = Properties.Resources.noheart;
				GameOver();
				return;
			}
		}
		/// <summary>
		/// Removal iterates over an ArrayList copy, because removing from viewport.Controls while
		/// enumerating it directly would break the loop; the ghost is removed too. Stopping all
		/// three timers freezes spawning, movement and shield expiry, and game_over makes the next
		/// key press show the restart dialog.
		/// </summary>
		public void GameOver()
		{
			Beep.volume = 45;
			Beep.duration += 50;
			game_over = true;
			foreach (Control control in new System.Collections.ArrayList(viewport.Controls))
			{
				viewport.Controls.Remove(control);
			}
			Console.Beep(600, 300);
			Console.Beep(500, 400);
			Console.Beep(400, 500);
			Console.Beep(300, 600);
			viewport.BackgroundImage = Properties.Resources.gameover;
			entity_spawner.Enabled = false;
			protection_timer.Enabled = false;
			entity_updater_timer.Enabled = false;
		}
		/// <summary>
		/// Lights lock slot n when locks is at least n, so 3 locks light lock1 to lock3 and leave
		/// lock4 and lock5 empty; it then sets the ghost sprite and the protection timer to match
		/// is_protected.
		/// </summary>
		public void UpdateLocks()
		{
			if (locks >= 1)
				lock1.BackgroundImage = Properties.Resources._lock;
			else
				lock1.BackgroundImage = Properties.Resources.nolock;

			if (locks >= 2)
				lock2.BackgroundImage = Properties.Resources._lock;
			else
				lock2.BackgroundImage = Properties.Resources.nolock;

			if (locks >= 3)
				lock3.BackgroundImage = Properties.Resources._lock;
			else
				lock3.BackgroundImage = Properties.Resources.nolock;


			if (locks >= 4)
				lock4.BackgroundImage = Properties.Resources._lock;
			else
				lock4.BackgroundImage = Properties.Resources.nolock;

			if (locks >= 5)
				lock5.BackgroundImage = Properties.Resources._lock;
			else
				lock5.BackgroundImage = Properties.Resources.nolock;

			if (is_protected)
			{
				ghost.BackgroundImage = Properties.Resources.ghost_protected;
				protection_timer.Enabled = true;
			}
			else
			{
				ghost.BackgroundImage = Properties.Resources.ghost;
				protection_timer.Enabled = false;
			}
			((System.Drawing.Bitmap)(ghost.BackgroundImage)).MakeTransparent(System.Drawing.Color.Black);
		}
		/// <summary>
		/// Each key moves the ghost one 8-pixel step when it is not already past an edge; the test
		/// is made before the step, so the ghost starting at Left 6 reaches Left -2 after one A
		/// press.
		/// </summary>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			if (!game_over)
				switch (e.KeyCode)
				{
					case Keys.W: // up
						if (ghost.Top > 0)
							ghost.Top -= 8;
						break;

					case Keys.A: // left
						if (ghost.Left > 0)
							ghost.Left -= 8;
						break;

					case Keys.S: // down
						if (ghost.Top < viewport.Height - ghost.Height)
							ghost.Top += 8;
						break;

					case Keys.D: // right
						if (ghost.Left < viewport.Width - ghost.Width)
							ghost.Left += 8;
						break;

					case Keys.Return: // lock
						UseLock();
						break;
				}
			else
			{
				// After game over any key opens this dialog; Yes restarts the application and No
				// ends the UI thread.
				DialogResult result = MessageBox.Show(this, "¡Has muerto de un infarto a causa de una sobrecarga de notificaciones!\n\n¿Quieres jugar otra vez?", "Nooo!", MessageBoxButtons.YesNo);
				if (result == DialogResult.Yes)
				{
					Application.Restart();
				}
				else
					Application.ExitThread();

			}
		}
		/// <summary>
		/// Only turns the shield off; UpdateLocks then disables this timer until UseLock enables it
		/// again.
		/// </summary>
		void OnProtectionTimerTick(object sender, EventArgs e)
		{
			if (is_protected)
			{
				is_protected = false;
				UpdateLocks();
			}
		}
		/// <summary>
		/// Casts the random value straight to an EntityType, so the range of App.GetRandom decides
		/// which kinds can appear.
		/// </summary>
		EntityType GetRandomEntityType()
		{
			return (EntityType)App.GetRandom(0, 5);
		}
		void SpawnEntity(object sender, EventArgs e)
		{
			Size size = new Size(24, 24);
			// New entities start at the top edge, since 24 minus the 24-pixel height is 0, at a
			// random column up to the viewport width minus 24.
			Point location = new Point(App.GetRandom(0, viewport.Width - size.Width), 24 - size.Height);
			Panel entity = new Panel();
			EntityType type = EntityType.Like;

			// With spare locks the kind is random; with none, a GetRandom(0, 16) result above 0
			// makes it a Lock, and otherwise it stays Like.
			if (locks > 0)
				type = GetRandomEntityType();
			else
			{
				if (App.GetRandom(0, 16) > 0)
					type = EntityType.Lock;
			}

			// UpdateEntities reads this data back from the panel's Tag; the flag is true when
			// GetRandom(0, 3) returns 0.
			EntityData data = new EntityData(type, (uint)(App.GetRandom(5, 10)), App.GetRandom(0, 3) == 0);

			entity.Size = size;
			entity.Location = location;
			entity.BackgroundImage = Entity.GetSprite(type);
			entity.BackColor = System.Drawing.Color.Transparent;
			entity.Tag = data;
			entity.BackgroundImageLayout = ImageLayout.Center;
			((System.Drawing.Bitmap)(entity.BackgroundImage)).MakeTransparent(System.Drawing.Color.Black);

			viewport.Controls.Add(entity);
		}

		void UpdateEntities(object sender, EventArgs e)
		{
			// Removals go through a copy, as in GameOver, so an entity that leaves does not make the
			// next one miss its tick; once the game is over the rest of the copy is left alone.
			foreach (Panel entity in new System.Collections.ArrayList(viewport.Controls))
			{
				// The ghost is skipped by name; the 1-pixel divider panel has no EntityData in its
				// Tag, so its cast throws and the empty catch passes over it.
				if (entity.Name != "ghost" && !game_over)
				{
					try
					{
						// An entity moves down by its stepSize each tick until its top reaches the
						// viewport height, and then it is removed and disposed.
						if (entity.Top < viewport.Height)
							entity.Top += (int)((EntityData)(entity.Tag)).stepSize;
						else
						{
							viewport.Controls.Remove(entity); // Remove when it reaches the last pixels at bottom
							entity.Dispose();
						}

						if (((EntityData)(entity.Tag)).followGhost)
							entity.Left = ghost.Left;

						// On contact the entity is removed first, so it counts once; for example,
						// ten hits without a shield take lives from 5.0 to 0 and end the game.
						if (entity.Bounds.IntersectsWith(ghost.Bounds))
						{
							viewport.Controls.Remove(entity);

							// A Lock pickup adds a lock only below the cap of 5, and otherwise it
							// vanishes with no effect.
							if (((EntityData)(entity.Tag)).type == EntityType.Lock)
							{
								if (locks < 5)
								{
									locks++;
									UpdateLocks();
								}
							}
							else
							{
								if (!is_protected)
								{
									Console.Beep(600, 25);
									Console.Beep(500, 50);
									lives -= 0.5f;
								}
								else
								{
									// A hit while shielded gives half a heart back instead of
									// removing half, up to five hearts.
									if (lives < 5.0f)
										lives += 0.5f;
									Console.Beep(800, 25);
									Console.Beep(900, 50);
								}
							}
							// UpdateLives runs after every hit, including a Lock pickup, and can
							// call GameOver in the middle of the loop.
							UpdateLives();
							entity.Dispose();
						}
					}
					catch
					{
					}

				}
			}
		}

	}
}
