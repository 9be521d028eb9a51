using System;

namespace Telvorix
{
	public partial class ViewWindow : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Panel info;
		private System.Windows.Forms.Panel viewport;
		private System.Windows.Forms.Panel panel4;
		private System.Windows.Forms.Panel panel5;
		private System.Windows.Forms.Panel heart1;
		private System.Windows.Forms.Panel heart5;
		private System.Windows.Forms.Panel heart4;
		private System.Windows.Forms.Panel heart3;
		private System.Windows.Forms.Panel heart2;
		private System.Windows.Forms.Panel panel6;
		private System.Windows.Forms.Panel panel7;
		private System.Windows.Forms.Panel panel8;
		private System.Windows.Forms.Panel lock5;
		private System.Windows.Forms.Panel lock4;
		private System.Windows.Forms.Panel lock3;
		private System.Windows.Forms.Panel lock2;
		private System.Windows.Forms.Panel lock1;
		private System.Windows.Forms.Panel panel14;
		private System.Windows.Forms.Panel panel15;
		private System.Windows.Forms.Panel ghost;
		private System.Windows.Forms.Timer protection_timer;
		private System.Windows.Forms.Timer entity_spawner;
		private System.Windows.Forms.Timer entity_updater_timer;
		private System.ComponentModel.IContainer components = null;
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ViewWindow));
			this.info = new System.Windows.Forms.Panel();
			this.panel4 = new System.Windows.Forms.Panel();
			this.panel5 = new System.Windows.Forms.Panel();
			this.panel7 = new System.Windows.Forms.Panel();
			this.panel8 = new System.Windows.Forms.Panel();
			this.protection_timer = new System.Windows.Forms.Timer(this.components);
			this.entity_spawner = new System.Windows.Forms.Timer(this.components);
			this.viewport = new System.Windows.Forms.Panel();
			this.ghost = new System.Windows.Forms.Panel();
			this.panel15 = new System.Windows.Forms.Panel();
			this.lock5 = new System.Windows.Forms.Panel();
			this.lock4 = new System.Windows.Forms.Panel();
			this.lock3 = new System.Windows.Forms.Panel();
			this.lock2 = new System.Windows.Forms.Panel();
			this.lock1 = new System.Windows.Forms.Panel();
			this.panel14 = new System.Windows.Forms.Panel();
			this.heart5 = new System.Windows.Forms.Panel();
			this.heart4 = new System.Windows.Forms.Panel();
			this.heart3 = new System.Windows.Forms.Panel();
			this.heart2 = new System.Windows.Forms.Panel();
			this.heart1 = new System.Windows.Forms.Panel();
			this.panel6 = new System.Windows.Forms.Panel();
			this.entity_updater_timer = new System.Windows.Forms.Timer(this.components);
			this.info.SuspendLayout();
			this.panel4.SuspendLayout();
			this.panel5.SuspendLayout();
			this.panel7.SuspendLayout();
			this.panel8.SuspendLayout();
			this.viewport.SuspendLayout();
			this.SuspendLayout();
			//
			// info
			//
			this.info.Controls.Add(this.panel7);
			this.info.Controls.Add(this.panel4);
			this.info.Dock = System.Windows.Forms.DockStyle.Left;
			this.info.Location = new System.Drawing.Point(0, 0);
			this.info.Name = "info";
			this.info.Size = new System.Drawing.Size(128, 381);
			this.info.TabIndex = 0;
			//
			// panel4
			//
			this.panel4.Controls.Add(this.panel5);
			this.panel4.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel4.Location = new System.Drawing.Point(0, 0);
			this.panel4.Name = "panel4";
			this.panel4.Size = new System.Drawing.Size(128, 32);
			this.panel4.TabIndex = 1;
			//
			// panel5
			//
			this.panel5.Controls.Add(this.heart5);
			this.panel5.Controls.Add(this.heart4);
			this.panel5.Controls.Add(this.heart3);
			this.panel5.Controls.Add(this.heart2);
			this.panel5.Controls.Add(this.heart1);
			this.panel5.Controls.Add(this.panel6);
			this.panel5.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel5.Location = new System.Drawing.Point(0, 16);
			this.panel5.Name = "panel5";
			this.panel5.Size = new System.Drawing.Size(128, 16);
			this.panel5.TabIndex = 0;
			//
			// panel7
			//
			this.panel7.Controls.Add(this.panel8);
			this.panel7.Dock = System.Windows.Forms.DockStyle.Top;
			this.panel7.Location = new System.Drawing.Point(0, 32);
			this.panel7.Name = "panel7";
			this.panel7.Size = new System.Drawing.Size(128, 32);
			this.panel7.TabIndex = 2;
			//
			// panel8
			//
			this.panel8.Controls.Add(this.lock5);
			this.panel8.Controls.Add(this.lock4);
			this.panel8.Controls.Add(this.lock3);
			this.panel8.Controls.Add(this.lock2);
			this.panel8.Controls.Add(this.lock1);
			this.panel8.Controls.Add(this.panel14);
			this.panel8.Dock = System.Windows.Forms.DockStyle.Bottom;
			this.panel8.Location = new System.Drawing.Point(0, 16);
			this.panel8.Name = "panel8";
			this.panel8.Size = new System.Drawing.Size(128, 16);
			this.panel8.TabIndex = 0;
			//
			// protection_timer
			//
			this.protection_timer.Enabled = true;
			this.protection_timer.Interval = 5000;
			this.protection_timer.Tick += new System.EventHandler(this.OnProtectionTimerTick);
			//
			// entity_spawner
			//
			this.entity_spawner.Enabled = true;
			this.entity_spawner.Interval = 1500;
			this.entity_spawner.Tick += new System.EventHandler(this.SpawnEntity);
			//
			// viewport
			//
			this.viewport.BackgroundImage = global::Telvorix.Properties.Resources.grid;
			this.viewport.Controls.Add(this.ghost);
			this.viewport.Controls.Add(this.panel15);
			this.viewport.Dock = System.Windows.Forms.DockStyle.Fill;
			this.viewport.Location = new System.Drawing.Point(128, 0);
			this.viewport.Name = "viewport";
			this.viewport.Size = new System.Drawing.Size(416, 381);
			this.viewport.TabIndex = 1;
			//
			// ghost
			//
			this.ghost.BackColor = System.Drawing.Color.Transparent;
			this.ghost.BackgroundImage = global::Telvorix.Properties.Resources.ghost;
			this.ghost.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.ghost.Location = new System.Drawing.Point(6, 357);
			this.ghost.MaximumSize = new System.Drawing.Size(24, 24);
			this.ghost.MinimumSize = new System.Drawing.Size(24, 24);
			this.ghost.Name = "ghost";
			this.ghost.Size = new System.Drawing.Size(24, 24);
			this.ghost.TabIndex = 1;
			//
			// panel15
			//
			this.panel15.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
			this.panel15.Dock = System.Windows.Forms.DockStyle.Left;
			this.panel15.Location = new System.Drawing.Point(0, 0);
			this.panel15.Name = "panel15";
			this.panel15.Size = new System.Drawing.Size(1, 381);
			this.panel15.TabIndex = 0;
			//
			// lock5
			//
			this.lock5.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("lock5.BackgroundImage")));
			this.lock5.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.lock5.Dock = System.Windows.Forms.DockStyle.Left;
			this.lock5.Location = new System.Drawing.Point(108, 0);
			this.lock5.Name = "lock5";
			this.lock5.Size = new System.Drawing.Size(11, 16);
			this.lock5.TabIndex = 4;
			//
			// lock4
			//
			this.lock4.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("lock4.BackgroundImage")));
			this.lock4.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.lock4.Dock = System.Windows.Forms.DockStyle.Left;
			this.lock4.Location = new System.Drawing.Point(97, 0);
			this.lock4.Name = "lock4";
			this.lock4.Size = new System.Drawing.Size(11, 16);
			this.lock4.TabIndex = 3;
			//
			// lock3
			//
			this.lock3.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("lock3.BackgroundImage")));
			this.lock3.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.lock3.Dock = System.Windows.Forms.DockStyle.Left;
			this.lock3.Location = new System.Drawing.Point(86, 0);
			this.lock3.Name = "lock3";
			this.lock3.Size = new System.Drawing.Size(11, 16);
			this.lock3.TabIndex = 2;
			//
			// lock2
			//
			this.lock2.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("lock2.BackgroundImage")));
			this.lock2.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.lock2.Dock = System.Windows.Forms.DockStyle.Left;
			this.lock2.Location = new System.Drawing.Point(75, 0);
			this.lock2.Name = "lock2";
			this.lock2.Size = new System.Drawing.Size(11, 16);
			this.lock2.TabIndex = 1;
			//
			// lock1
			//
			this.lock1.BackgroundImage = global::Telvorix.Properties.Resources.nolock;
			this.lock1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.lock1.Dock = System.Windows.Forms.DockStyle.Left;
			this.lock1.Location = new System.Drawing.Point(64, 0);
			this.lock1.Name = "lock1";
			this.lock1.Size = new System.Drawing.Size(11, 16);
			this.lock1.TabIndex = 0;
			//
			// panel14
			//
			this.panel14.BackgroundImage = global::Telvorix.Properties.Resources.locks;
			this.panel14.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.panel14.Dock = System.Windows.Forms.DockStyle.Left;
			this.panel14.Location = new System.Drawing.Point(0, 0);
			this.panel14.Name = "panel14";
			this.panel14.Size = new System.Drawing.Size(64, 16);
			this.panel14.TabIndex = 5;
			//
			// heart5
			//
			this.heart5.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("heart5.BackgroundImage")));
			this.heart5.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.heart5.Dock = System.Windows.Forms.DockStyle.Left;
			this.heart5.Location = new System.Drawing.Point(108, 0);
			this.heart5.Name = "heart5";
			this.heart5.Size = new System.Drawing.Size(11, 16);
			this.heart5.TabIndex = 4;
			//
			// heart4
			//
			this.heart4.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("heart4.BackgroundImage")));
			this.heart4.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.heart4.Dock = System.Windows.Forms.DockStyle.Left;
			this.heart4.Location = new System.Drawing.Point(97, 0);
			this.heart4.Name = "heart4";
			this.heart4.Size = new System.Drawing.Size(11, 16);
			this.heart4.TabIndex = 3;
			//
			// heart3
			//
			this.heart3.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("heart3.BackgroundImage")));
			this.heart3.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.heart3.Dock = System.Windows.Forms.DockStyle.Left;
			this.heart3.Location = new System.Drawing.Point(86, 0);
			this.heart3.Name = "heart3";
			this.heart3.Size = new System.Drawing.Size(11, 16);
			this.heart3.TabIndex = 2;
			//
			// heart2
			//
			this.heart2.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("heart2.BackgroundImage")));
			this.heart2.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.heart2.Dock = System.Windows.Forms.DockStyle.Left;
			this.heart2.Location = new System.Drawing.Point(75, 0);
			this.heart2.Name = "heart2";
			this.heart2.Size = new System.Drawing.Size(11, 16);
			this.heart2.TabIndex = 1;
			//
			// heart1
			//
			this.heart1.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("heart1.BackgroundImage")));
			this.heart1.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.heart1.Dock = System.Windows.Forms.DockStyle.Left;
			this.heart1.Location = new System.Drawing.Point(64, 0);
			this.heart1.Name = "heart1";
			this.heart1.Size = new System.Drawing.Size(11, 16);
			this.heart1.TabIndex = 0;
			//
			// panel6
			//
			this.panel6.BackgroundImage = global::Telvorix.Properties.Resources.lives;
			this.panel6.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
			this.panel6.Dock = System.Windows.Forms.DockStyle.Left;
			this.panel6.Location = new System.Drawing.Point(0, 0);
			this.panel6.Name = "panel6";
			this.panel6.Size = new System.Drawing.Size(64, 16);
			this.panel6.TabIndex = 5;
			//
			// entity_updater_timer
			//
			this.entity_updater_timer.Enabled = true;
			this.entity_updater_timer.Interval = 5;
			this.entity_updater_timer.Tick += new System.EventHandler(this.UpdateEntities);
			//
			// ViewWindow
			//
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackColor = System.Drawing.Color.Black;
			this.ClientSize = new System.Drawing.Size(544, 381);
			this.Controls.Add(this.viewport);
			this.Controls.Add(this.info);
			this.KeyPreview = true;
			this.MaximizeBox = false;
			this.MaximumSize = new System.Drawing.Size(560, 420);
			this.MinimumSize = new System.Drawing.Size(560, 420);
			this.Name = "ViewWindow";
			this.ShowIcon = false;
			this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Telvorix";
			this.info.ResumeLayout(false);
			this.panel4.ResumeLayout(false);
			this.panel5.ResumeLayout(false);
			this.panel7.ResumeLayout(false);
			this.panel8.ResumeLayout(false);
			this.viewport.ResumeLayout(false);
			this.ResumeLayout(false);
		}
	}
}
