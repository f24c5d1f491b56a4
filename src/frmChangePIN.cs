/*
 * Asks for the token / smartcard PIN, and for a new PIN when the caller leaves the new-PIN row
 * visible. OK and Cancel set the DialogResult that the caller reads; the caller hides the rows it
 * does not need.
 */
using System.Windows.Forms;

namespace BridaZo.Browser.Extension
{
    public partial class frmChangePIN : Form
    {
        public frmChangePIN()
        {
            InitializeComponent();
        }
    }
}
