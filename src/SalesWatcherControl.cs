/*
 * Empty DevExpress user control that runs only its designer initialisation.
 */
using DevExpress.XtraEditors;

namespace Brarovo.Integration.RKeeper
{
    public partial class SalesWatcherControl : XtraUserControl
    {
        public SalesWatcherControl()
        {
            InitializeComponent();
        }
    }
}
