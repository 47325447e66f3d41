/*
 * Lets a user set a new password. Both entries must match and have at least five characters; the
 * text is then encrypted, stored on the passed IBenutzer and saved, and the dialog closes with OK.
 * Any other way out leaves the result at Abort, which Login treats as no login.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using EVDANO.FrameworkBase;

namespace EVDANO.Dialoge
{
	/// <summary>
	/// Dialog for entering a new password.
	/// </summary>
	public class Passworteingabe : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lbPasswort;
		private System.Windows.Forms.TextBox tbPasswort;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.TextBox tbPasswortWiederholung;
		private System.Windows.Forms.Label lbInfo;
		private System.Windows.Forms.Button btOK;
		private System.Windows.Forms.Button btEnde;	

		/// <summary>
		/// User whose Passwort is overwritten and saved on a valid entry.
		/// </summary>
		private VelreTro.FrameworkBase.IBenutzer m_oIBenutzer;
        private System.Windows.Forms.FlatStyle m_eFlatStyle;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Forms Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            this.lbPasswort = new System.Windows.Forms.Label();
            this.tbPasswort = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.tbPasswortWiederholung = new System.Windows.Forms.TextBox();
            this.lbInfo = new System.Windows.Forms.Label();
            this.btOK = new System.Windows.Forms.Button();
            this.btEnde = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbPasswort
            // 
            this.lbPasswort.AutoSize = true;
            this.lbPasswort.Location = new System.Drawing.Point(87, 32);
            this.lbPasswort.Name = "lbPasswort";
            this.lbPasswort.Size = new System.Drawing.Size(50, 13);
            this.lbPasswort.TabIndex = 7;
            this.lbPasswort.Text = "Passwort";
            this.lbPasswort.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tbPasswort
            // 
            this.tbPasswort.Location = new System.Drawing.Point(143, 29);
            this.tbPasswort.Name = "tbPasswort";
            this.tbPasswort.PasswordChar = '*';
            this.tbPasswort.Size = new System.Drawing.Size(146, 20);
            this.tbPasswort.TabIndex = 6;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(24, 55);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(110, 13);
            this.label1.TabIndex = 9;
            this.label1.Text = "Passwort wiederholen";
            this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // tbPasswortWiederholung
            // 
            this.tbPasswortWiederholung.Location = new System.Drawing.Point(143, 52);
            this.tbPasswortWiederholung.Name = "tbPasswortWiederholung";
            this.tbPasswortWiederholung.PasswordChar = '*';
            this.tbPasswortWiederholung.Size = new System.Drawing.Size(146, 20);
            this.tbPasswortWiederholung.TabIndex = 8;
            // 
            // lbInfo
            // 
            this.lbInfo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbInfo.Location = new System.Drawing.Point(27, 86);
            this.lbInfo.Name = "lbInfo";
            this.lbInfo.Size = new System.Drawing.Size(262, 46);
            this.lbInfo.TabIndex = 10;
            this.lbInfo.Text = "Das Passwort muss mindestens 5 Zeichen haben.";
            this.lbInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // btOK
            // 
            this.btOK.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btOK.Location = new System.Drawing.Point(102, 147);
            this.btOK.Name = "btOK";
            this.btOK.Size = new System.Drawing.Size(35, 23);
            this.btOK.TabIndex = 12;
            this.btOK.Text = "OK";
            this.btOK.UseVisualStyleBackColor = true;
            this.btOK.Click += new System.EventHandler(this.btOK_Click);
            // 
            // btEnde
            // 
            this.btEnde.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.btEnde.Location = new System.Drawing.Point(143, 147);
            this.btEnde.Name = "btEnde";
            this.btEnde.Size = new System.Drawing.Size(71, 23);
            this.btEnde.TabIndex = 11;
            this.btEnde.Text = "Abbrechen";
            this.btEnde.UseVisualStyleBackColor = true;
            this.btEnde.Click += new System.EventHandler(this.btEnde_Click);
            // 
            // Passworteingabe
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(318, 185);
            this.Controls.Add(this.btOK);
            this.Controls.Add(this.btEnde);
            this.Controls.Add(this.lbInfo);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.tbPasswortWiederholung);
            this.Controls.Add(this.lbPasswort);
            this.Controls.Add(this.tbPasswort);
            this.KeyPreview = true;
            this.Name = "Passworteingabe";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Passworteingabe";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Passworteingabe_KeyDown);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
		private System.ComponentModel.IContainer components = null;
		public Passworteingabe(VelreTro.FrameworkBase.IBenutzer oBenutzer)
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			m_oIBenutzer = oBenutzer;

			// Abort is the default result, so Abbrechen, Escape or closing the window reports no
			// change.
			DialogResult = DialogResult.Abort;
		}

		private void btEnde_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Checks run in order, mismatch first and then length. For example, "abcd" typed twice
		/// passes the first check and fails the second. With a null user nothing happens and the
		/// dialog stays open.
		/// </summary>
		private void btOK_Click(object sender, System.EventArgs e)
		{
			if(tbPasswort.Text != tbPasswortWiederholung.Text)
			{
				MessageBox.Show(this, "eingegebene Passwörter sind nicht gleich");
			}
			else if(tbPasswort.Text.Length < 5)
			{
				MessageBox.Show(this, "das ausgewählte Passwort muss mindestens 5 Zeichen haben");
			}
			else if(m_oIBenutzer != null)
			{
                // Uses the same call and argument as Login.CryptedPasswort, so the stored value
                // matches at login.
                m_oIBenutzer.Passwort = Utilities.GetCryptedString(15, tbPasswort.Text);

                m_oIBenutzer.Save();
                
                DialogResult = DialogResult.OK;
				
				Close();
			}
		}

        /// <summary>
        /// KeyPreview is set, so Return and Escape work from either text box.
        /// </summary>
        private void Passworteingabe_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                btOK_Click(sender, e);
            }
            else if (e.KeyCode == Keys.Escape)
            {
                btEnde_Click(sender, e);
            }
        }

        public void SetButtonStyle(FlatStyle eFlatStyle)
        {
            m_eFlatStyle = eFlatStyle;

            btEnde.FlatStyle = eFlatStyle;
            btOK.FlatStyle = eFlatStyle;          
        }


   }
}
