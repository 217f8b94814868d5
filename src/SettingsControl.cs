/*
 * Declares an empty settings panel built on the DevExpress user control.
 */
using DevExpress.XtraEditors;

namespace Brarovo.Integration.RKeeper
{
    public class SettingsControl : XtraUserControl
    {
    }
}
