// Stand-in of DevExpress's XtraUserControl (DevExpress.XtraEditors), which cannot be had here: a plain UserControl.
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    public class XtraUserControl : UserControl
    {
    }
}
