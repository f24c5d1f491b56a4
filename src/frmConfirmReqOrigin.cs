/*
 * Asks the user whether a requesting site may use smartcard keys. The designer maps Deny to
 * Cancel, Allow Once to OK and Always Allow to Yes, so the caller reads the choice from the
 * returned DialogResult. On load the form shrinks to show only the button strip and binds the list
 * to the shared Program.LoadedUserSettings.AllowedSites. Manage Sites expands the form to show
 * that list, where Delete removes sites, saves the settings and rebinds.
 */
using System;
using System.Windows.Forms;

namespace BridaZo.Browser.Extension
{
    public partial class frmConfirmReqOrigin : Form
    {
        public frmConfirmReqOrigin()
        {
            InitializeComponent();            
        }

        private void frmConfirmReqOrigin_Load(object sender, EventArgs e)
        {
            // 195 cuts the form off just below the button row, so the allowed-sites panel starts
            // out hidden.
            this.Height = 195;
            // If the settings were never loaded, the null-conditional leaves DataSource null and
            // the list is empty.
            lbAlwaysAllowedSites.DataSource = Program.LoadedUserSettings?.AllowedSites;
            lbAlwaysAllowedSites.DisplayMember = "Origin";
            lbAlwaysAllowedSites.ValueMember = "Origin";
        }

        private void btnManageSites_Click(object sender, EventArgs e)
        {                        
            // A height over 200 means the panel is showing, so the button acts as a toggle:
            // collapse to 195, otherwise expand to 560 to reveal the panel.
            if (Height > 200)
            {
                Height = 195;
                return;
            }
            Height = 560;
            lbAlwaysAllowedSites.Focus();
        }

        private void frmConfirmReqOrigin_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape)
            {
                Close();
            }
        }

        private void lbAlwaysAllowedSites_KeyUp(object sender, KeyEventArgs e)
        {
            try
            {
                if (e.KeyCode == Keys.Delete)
                {
                    if (MessageBox.Show("Are you sure you want to delete selected sites form Allowed Sites List", "BridaZo - Confirm Delete", MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        foreach (var siteIdx in lbAlwaysAllowedSites.SelectedIndices)
                        {
                            string siteToRemove = ((AllowedSitesItem)lbAlwaysAllowedSites.Items[(int)siteIdx]).Origin;
                            // Removes every entry with that origin, so duplicate origins go
                            // together.
                            Program.LoadedUserSettings.AllowedSites.RemoveAll(p => p.Origin == siteToRemove);
                        }
                        Program.WriteUserSettings();
                        // Clearing DataSource first makes the list box re-read the list; assigning
                        // the same list again alone would not refresh it.
                        lbAlwaysAllowedSites.DataSource = null;
                        lbAlwaysAllowedSites.DataSource = Program.LoadedUserSettings.AllowedSites;
                        lbAlwaysAllowedSites.DisplayMember = "Origin";
                        lbAlwaysAllowedSites.ValueMember = "Origin";
                    }
                }
                else if (e.Modifiers == Keys.Control && e.KeyCode == Keys.A)
                {
                    for (int itemIdx = 0; itemIdx < lbAlwaysAllowedSites.Items.Count; itemIdx ++)
                    {
                        lbAlwaysAllowedSites.SetSelected(itemIdx, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and shown to the user, and the dialog stays open.
                Tools.WriteLog("Exception Msg: " + ex.Message);
                Tools.WriteLog("Exception Stack: " + Tools.GetStackTrace(ex));
                MessageBox.Show("Allowed Sites List could not be saved: " + ex.Message, "BridaZo - Confirm Delete");
            }
        }
    }
}
