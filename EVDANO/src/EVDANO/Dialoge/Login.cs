/*
 * Shows a login form that lists users in a combo box, compares the encrypted form of the typed
 * password with the stored one and, on success, publishes the chosen user to the shared EltaRio
 * object and hands control to a caller-supplied delegate. The constructor fills and preselects the
 * list, which triggers the selection handler that enables or disables password entry depending on
 * whether the user already has a password. OK or Return runs the check, and Beenden or Escape
 * closes with Abort. The new-password button opens Passworteingabe, whose OK result also completes
 * the login.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using EVDANO.FrameworkBase;

namespace EVDANO.Dialoge
{
	/// <summary>
	/// Login dialog for selecting a user and entering the password.
	/// </summary>
	public class Login : System.Windows.Forms.Form
	{
		private TextBox tbPasswort;
		private ComboBox cmbBenutzer;
		private Label lbBenutzer;
		private Label lbPasswort;
		private Button btPassworteingabe;
		private Button btEnde;
		private Button btOK;
		private Label lbInfo;

        /// <summary>
        /// Session object whose Benutzer is set to the chosen user in OpenHauptDialog.
        /// </summary>
        private EltaRio m_oEltaRio;

        /// <summary>
        /// Called from Login_Activated every time the form is activated; may stay null.
        /// </summary>
        private OnActivatedDo m_oOnActivated;
        public OnActivatedDo OnActivatedDelegate
        {
            get { return m_oOnActivated; }
            set { m_oOnActivated = value; }
        }

        /// <summary>
        /// Called after a successful login to open the main dialog; a false return ends the
        /// application.
        /// </summary>
        private OpenMainDialog m_oOpenMainDialog;
        public OpenMainDialog OpenMainDialogDelegate
        {
            get { return m_oOpenMainDialog; }
            set { m_oOpenMainDialog = value; }
        }

        
        #region Windows Forms Designer generated code
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if ( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}
		private void InitializeComponent()
		{
			this.tbPasswort = new System.Windows.Forms.TextBox();
			this.cmbBenutzer = new System.Windows.Forms.ComboBox();
			this.lbBenutzer = new System.Windows.Forms.Label();
			this.lbPasswort = new System.Windows.Forms.Label();
			this.btPassworteingabe = new System.Windows.Forms.Button();
			this.btEnde = new System.Windows.Forms.Button();
			this.btOK = new System.Windows.Forms.Button();
			this.lbInfo = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// tbPasswort
			// 
            this.tbPasswort.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.tbPasswort.Location = new System.Drawing.Point(67, 63);
			this.tbPasswort.Name = "tbPasswort";
			this.tbPasswort.PasswordChar = '*';
			this.tbPasswort.Size = new System.Drawing.Size(187, 20);
			this.tbPasswort.TabIndex = 3;
			// 
			// cmbBenutzer
			// 
            this.cmbBenutzer.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.cmbBenutzer.FormattingEnabled = true;
			this.cmbBenutzer.Location = new System.Drawing.Point(67, 31);
			this.cmbBenutzer.Name = "cmbBenutzer";
			this.cmbBenutzer.Size = new System.Drawing.Size(187, 21);
			this.cmbBenutzer.TabIndex = 2;
			this.cmbBenutzer.SelectedIndexChanged += new System.EventHandler(this.cmbBenutzer_SelectedIndexChanged);
			// 
			// lbBenutzer
			// 
			this.lbBenutzer.AutoSize = true;
			this.lbBenutzer.Location = new System.Drawing.Point(12, 34);
			this.lbBenutzer.Name = "lbBenutzer";
			this.lbBenutzer.Size = new System.Drawing.Size(49, 13);
			this.lbBenutzer.TabIndex = 4;
			this.lbBenutzer.Text = "Benutzer";
			// 
			// lbPasswort
			// 
			this.lbPasswort.AutoSize = true;
			this.lbPasswort.Location = new System.Drawing.Point(12, 66);
			this.lbPasswort.Name = "lbPasswort";
			this.lbPasswort.Size = new System.Drawing.Size(50, 13);
			this.lbPasswort.TabIndex = 5;
			this.lbPasswort.Text = "Passwort";
			// 
			// btPassworteingabe
			// 
            this.btPassworteingabe.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
			this.btPassworteingabe.Location = new System.Drawing.Point(15, 168);
			this.btPassworteingabe.Name = "btPassworteingabe";
			this.btPassworteingabe.Size = new System.Drawing.Size(127, 23);
			this.btPassworteingabe.TabIndex = 6;
			this.btPassworteingabe.Text = "Passwort neu anlegen";
			this.btPassworteingabe.UseVisualStyleBackColor = true;
			this.btPassworteingabe.Click += new System.EventHandler(this.btPassworteingabe_Click);
			// 
			// btEnde
			// 
            this.btEnde.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btEnde.Location = new System.Drawing.Point(189, 168);
			this.btEnde.Name = "btEnde";
			this.btEnde.Size = new System.Drawing.Size(65, 23);
			this.btEnde.TabIndex = 7;
			this.btEnde.Text = "Beenden";
			this.btEnde.UseVisualStyleBackColor = true;
			this.btEnde.Click += new System.EventHandler(this.btEnde_Click);
			// 
			// btOK
			// 
            this.btOK.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
			| System.Windows.Forms.AnchorStyles.Right)));
			this.btOK.Location = new System.Drawing.Point(148, 168);
			this.btOK.Name = "btOK";
			this.btOK.Size = new System.Drawing.Size(35, 23);
			this.btOK.TabIndex = 8;
			this.btOK.Text = "OK";
			this.btOK.UseVisualStyleBackColor = true;
			this.btOK.Click += new System.EventHandler(this.btOK_Click);
            // 
            // lbInfo
            // 
            this.lbInfo.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lbInfo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lbInfo.Location = new System.Drawing.Point(15, 100);
            this.lbInfo.Name = "lbInfo";
            this.lbInfo.Size = new System.Drawing.Size(239, 46);
            this.lbInfo.TabIndex = 9;
            this.lbInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // Login
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(287, 212);
            this.Controls.Add(this.lbInfo);
            this.Controls.Add(this.btOK);
            this.Controls.Add(this.btEnde);
            this.Controls.Add(this.btPassworteingabe);
            this.Controls.Add(this.lbPasswort);
            this.Controls.Add(this.lbBenutzer);
            this.Controls.Add(this.tbPasswort);
            this.Controls.Add(this.cmbBenutzer);
            this.KeyPreview = true;
            this.Name = "Login";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Login";
            this.Activated += new System.EventHandler(this.Login_Activated);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.Login_KeyDown);
            this.ResumeLayout(false);
            this.PerformLayout();

		}
		#endregion
		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// Stays -1 until a login succeeds; callers read it through BenutzerID.
		/// </summary>
		private int m_nBenutzerID = -1;

        /// <summary>
        /// Holds the label's colour from before it was turned red, so the other branch of
        /// cmbBenutzer_SelectedIndexChanged can restore it.
        /// </summary>
        private Color m_oLabelInfoNormalColor;
        /// <summary>
        /// Kept so the Passworteingabe dialog opened from this form gets the same button style.
        /// </summary>
        private System.Windows.Forms.FlatStyle m_eFlatStyle;

        public Login(EltaRio oEltaRio, CollectionBase clUsers, int nSelectedUserId, OnActivatedDo oOnActivated, OpenMainDialog oOpenMainDialog)
        {
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            m_oEltaRio = oEltaRio;          
            m_oOnActivated = oOnActivated;
            m_oOpenMainDialog = oOpenMainDialog;

            if (clUsers != null)
            {
                int selectedIndex = 0;
                int i = 0;
                // Every entry must be an IBenutzer, or the cast in the foreach throws. If no entry
                // matches nSelectedUserId, the first user is preselected; with several matches the
                // last one wins.
                foreach (VelreTro.FrameworkBase.IBenutzer oIBenutzer in clUsers)
                {
                    cmbBenutzer.Items.Add(oIBenutzer); // IBenutzer MUST overwrite the ToString method!

                    if (oIBenutzer.BenutzerId == nSelectedUserId)
                        selectedIndex = i;

                    i++; 
                }

                // Setting SelectedIndex raises SelectedIndexChanged, which sets the info text and
                // enables or disables the password box for the preselected user.
                if (cmbBenutzer.Items.Count > 0)
                    cmbBenutzer.SelectedIndex = selectedIndex;
            }

            // Abort is the default result, so any close that does not go through OpenHauptDialog
            // reports Abort to the caller.
            DialogResult = DialogResult.Abort;
		}

		private void btEnde_Click(object sender, System.EventArgs e)
		{
			Close();

			DialogResult = DialogResult.Abort;
		}

		private void btOK_Click(object sender, System.EventArgs e)
		{
            // With no user selected, OK and Return do nothing.
            if (cmbBenutzer.SelectedIndex < 0)
                return;            

            // The stored Passwort holds the encrypted value written by Passworteingabe, so the
            // typed text is encrypted the same way before comparing.
            if (AktiverBenutzer.Passwort == CryptedPasswort(tbPasswort.Text)) 
			{
				OpenHauptDialog();
			}
			else
			{
				MessageBox.Show("falsches Passwort", "");
			}
		}

		private void OpenHauptDialog()
		{
			DialogResult = DialogResult.OK;
            m_nBenutzerID = AktiverBenutzer.BenutzerId;

            // The form is only hidden, not closed, while the main dialog runs.
            this.Visible = false;

            m_oEltaRio.Benutzer = AktiverBenutzer;

            if (m_oOpenMainDialog != null)
            {
                // With no delegate set, the form simply stays hidden.
                if (!m_oOpenMainDialog.Invoke())
                {
                    Application.Exit();
                }
            }
		}

		private void cmbBenutzer_SelectedIndexChanged(object sender, System.EventArgs e)
		{
            // An empty stored password blocks normal login and points the user to 'Passwort neu
            // anlegen'. A null Passwort is not equal to the empty string and takes the else
            // branch.
            if (AktiverBenutzer.Passwort == "")
            {
                lbInfo.Text = "Für Sie ist in der Datenbank noch kein Passwort hinterlegt." + Environment.NewLine + "Bitte wählen Sie 'Passwort neu anlegen'";
                // The colour is captured only while it is not red, so selecting two password-less
                // users in a row does not overwrite the saved colour with red.
                if (lbInfo.ForeColor != Color.Red)
                    m_oLabelInfoNormalColor = lbInfo.ForeColor;
                lbInfo.ForeColor = Color.Red;
                tbPasswort.Enabled = false;
                btOK.Enabled = false;
            }
            else
            {
                lbInfo.Text = "Zum Einloggen Prüfer auswählen und Passwort eingeben" + Environment.NewLine + "oder zum Verlassen 'Beenden' drücken.";
                btOK.Enabled = true;
                lbInfo.ForeColor = m_oLabelInfoNormalColor;
                tbPasswort.Enabled = true;
            }
		}

		/// <summary>
		/// A new password may be set when the user has none yet, or when the typed password matches
		/// the current one; a successful Passworteingabe then logs in directly.
		/// </summary>
		private void btPassworteingabe_Click(object sender, System.EventArgs e)
		{
            if (AktiverBenutzer == null)
            {
                MessageBox.Show(this, "bitte wählen Sie zuerst einen Benutzer aus.", "");
            }
            else if (AktiverBenutzer.Passwort != "" && AktiverBenutzer.Passwort != null && AktiverBenutzer.Passwort != CryptedPasswort(tbPasswort.Text))
            {
                MessageBox.Show(this, "bitte geben Sie zuerst das richtige Passwort ein", "");
            }
            else
            {
                Passworteingabe passEntry = new Passworteingabe(AktiverBenutzer);
                passEntry.BackColor = this.BackColor;
                passEntry.SetButtonStyle(m_eFlatStyle);
                if (passEntry.ShowDialog() == DialogResult.OK)
                    OpenHauptDialog();
            }
		}

        private VelreTro.FrameworkBase.IBenutzer AktiverBenutzer
        {
            get { return cmbBenutzer.SelectedItem as VelreTro.FrameworkBase.IBenutzer; }
        }

        private string CryptedPasswort(string sPW)
        {
            // Must stay identical to the call in Passworteingabe.btOK_Click, otherwise newly set
            // passwords never match at login.
            return Utilities.GetCryptedString(15, sPW);
        }

		public int BenutzerID
		{
			get { return m_nBenutzerID; }
		}

        private void Login_Activated(object sender, EventArgs e)
        {
            if (m_oOnActivated != null)
            {
                m_oOnActivated.Invoke(sender, e);
            }
        }

        public delegate void OnActivatedDo(object sender, EventArgs e);

        /// <summary>
        /// KeyPreview is set in InitializeComponent, so these keys reach the form even while a
        /// child control has focus.
        /// </summary>
        private void Login_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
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

        /// <summary>
        /// Also stores the style so the Passworteingabe dialog opened later can be given the same
        /// look.
        /// </summary>
        public void SetButtonStyle(FlatStyle eFlatStyle)
        {
            m_eFlatStyle = eFlatStyle;

            btEnde.FlatStyle = eFlatStyle;
            btOK.FlatStyle = eFlatStyle;
            btPassworteingabe.FlatStyle = eFlatStyle;
        }

        public delegate bool OpenMainDialog();
    }
}
